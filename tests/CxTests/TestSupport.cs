/*
 * Helpers shared by the tests, which the assembly attribute runs one at a time. Env.Init must run
 * before the library is first used: it empties the HOME folder once and loads the configuration.
 * UseDatabase points the library at another database file by setting its private static fields
 * through reflection. Dialogs polls the open forms from a timer thread. It answers message boxes,
 * closes error forms that show text and hands the topmost unrecognized modal form to Handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ObvaZo.Mobile.CxPool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CxTests
{
	/// <summary>
	/// The test run's HOME (test.runsettings) holds its registry, device folders and databases and is
	/// emptied before the library's first use; CxAppConfig.Init reads CxTests.dll.config as a program
	/// reads its own.
	/// </summary>
	public static class Env
	{
		public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
		public static readonly string BinDir = Path.GetDirectoryName(typeof(Env).Assembly.Location);
		/// <summary>
		/// Makes Init run only once per process, which relies on the tests running serially.
		/// </summary>
		static bool ready;

		public static void Init()
		{
			if (ready) return;
			// Refuses to wipe any folder not named cxtests-home; only subfolders are deleted,
			// top-level files stay.
			Assert.Equal("cxtests-home", Path.GetFileName(Home));
			Directory.CreateDirectory(Home);
			foreach (string dir in Directory.GetDirectories(Home))
				Directory.Delete(dir, true);
			Assert.True(CxAppConfig.Init());
			ready = true;
		}

		public static string RepoFile(string relative)
		{
			string dir = BinDir;
			// Walks up parent folders until the solution file is found; at the root
			// GetDirectoryName gives null and Path.Combine throws.
			while (!File.Exists(Path.Combine(dir, "ObvaZo.Mobile.slnx")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir, relative);
		}

		/// <summary>Switches the library to another database file, made from the schema on first use.</summary>
		public static void UseDatabase(string name)
		{
			string path = Path.Combine(Home, "Application Data", "ObvaZo", name + ".sdf");
			Type t = typeof(CxSqlCe);
			// CreateDB and the schema script run only for a missing file, so an existing database
			// keeps its rows.
			if (!File.Exists(path))
			{
				t.GetMethod("CreateDB", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path });
				CxSqlCe.ExecScriptFromStream(t.Assembly.GetManifestResourceStream("ObvaZo.Mobile.CxPool.SQL.Schema.sql"));
			}
			// Both statics are set so that later library calls use this file.
			t.GetField("connectionString", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "Data Source=" + path);
			t.GetField("fullFileDBPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, path);
		}

		public static object Scalar(string sql)
		{
			object o;
			Assert.True(CxSqlCe.DBLookup(sql, "CxSystem", "", out o), sql);
			return o;
		}

		public static object Call(object target, string method, params object[] args)
		{
			// Looks the method up by name alone, so an overloaded name throws
			// AmbiguousMatchException.
			return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
		}

		public static void WaitFor(Func<bool> condition, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			// Pumps the message loop so clicks queued with BeginInvoke can run; with the defaults
			// this polls about 1200 times before failing.
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a port; Stop releases it, so another process could
			// take it first.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static Process Mono(string exe, string args, string home)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
			psi.EnvironmentVariables["HOME"] = home;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			Process p = Process.Start(psi);
			// Reading stdout asynchronously keeps the child from blocking on a full pipe.
			p.OutputDataReceived += (s, e) => { };
			p.BeginOutputReadLine();
			return p;
		}
	}

	/// <summary>
	/// Answers the modal dialogs that open meanwhile (on any thread): records their text, presses the
	/// button that Answer picks (Yes by default) or closes them.
	/// </summary>
	public sealed class Dialogs : IDisposable
	{
		public readonly List<string> Texts = new List<string>();
		public Func<string, DialogResult> Answer = text => DialogResult.Yes;
		public Func<Form, bool> Handle = form => false;
		/// <summary>
		/// The timer fires every 200 ms while a dialog closes, so each form is handled at most
		/// once.
		/// </summary>
		readonly HashSet<Form> seen = new HashSet<Form>();
		readonly System.Threading.Timer timer;

		public Dialogs()
		{
			timer = new System.Threading.Timer(Tick, null, 200, 200);
		}

		void Tick(object state)
		{
			Form[] forms;
			// OpenForms may change while this timer thread reads it; that tick is skipped.
			try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
			catch (InvalidOperationException) { return; }
			foreach (Form form in forms)
			{
				if (!form.IsHandleCreated || !form.Visible || seen.Contains(form))
					continue;
				FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null)
				{
					seen.Add(form);
					string msg = (string)text.GetValue(form);
					lock (Texts) Texts.Add(msg);
					DialogResult answer = Answer(msg);
					Button[] buttons = (Button[])form.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
					// Ampersands are stripped so "&Yes" matches DialogResult.Yes; without a match,
					// the first button is pressed.
					Button button = buttons.FirstOrDefault(b => b != null && b.Text.Replace("&", "") == answer.ToString()) ?? buttons.First(b => b != null);
					// Queues the click on the form's own thread.
					form.BeginInvoke(new MethodInvoker(button.PerformClick));
				}
				else if (form is ErrorForm && form.Controls.Find("textError", true)[0].Text != string.Empty)
				{
					seen.Add(form);
					lock (Texts) Texts.Add(form.Controls.Find("textError", true)[0].Text);
					form.BeginInvoke(new MethodInvoker(form.Close));
				}
				else if (form.Modal && forms[forms.Length - 1] == form && Handle(form))
				{
					seen.Add(form);
				}
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
