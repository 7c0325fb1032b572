using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using ObvaZo.Mobile.CxPool;
using ObvaZo.Mobile.CxSync;
using ObvaZo.Mobile.CxSync.Properties;
using Xunit;

namespace CxTests
{
	/// <summary>The gateway stand-in on a free port; it offers one .cab from partner CABS.</summary>
	public sealed class GatewayFixture : IDisposable
	{
		public readonly int Port = Env.FreePort();
		public readonly byte[] Cab = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
		readonly Process gateway;

		public GatewayFixture()
		{
			Env.Init();
			string dir = Path.Combine(Env.Home, "gateway-" + Port);
			Directory.CreateDirectory(Path.Combine(dir, "cabs"));
			File.WriteAllBytes(Path.Combine(dir, "cabs", "HASPRuntime.cab"), Cab);
			gateway = Env.Mono(Env.RepoFile("stubs/CxSyncGateway/bin/CxSyncGateway.exe"),
				string.Format("--port {0} --data \"{1}\" --cabs \"{1}/cabs\" --cab-partner CABS --cab-password pw", Port, dir), Env.Home);
			Env.WaitFor(() =>
			{
				try { new TcpClient("127.0.0.1", Port).Close(); return true; }
				catch (SocketException) { return false; }
			}, 30);
		}

		public void Dispose()
		{
			gateway.Kill();
		}
	}

	public class SyncTests : IClassFixture<GatewayFixture>, IDisposable
	{
		readonly GatewayFixture gateway;
		readonly Dialogs dialogs = new Dialogs();

		public void Dispose()
		{
			dialogs.Dispose();
		}

		public SyncTests(GatewayFixture gateway)
		{
			this.gateway = gateway;
		}

		/// <summary>A partner as the program joins it: its database, the window's Load, its settings.</summary>
		MainForm Partner(string me, string partner, string password, string setup = null)
		{
			Env.UseDatabase("Sync" + me);
			if (setup != null)
				CxSqlCe.ExecSQL(setup);
			MainForm form = new MainForm();
			IntPtr handle = form.Handle;
			Env.Call(form, "MainForm_Load", null, EventArgs.Empty);
			MandatConfigData data = form.backgroundJob.mandatConfigData;
			data.Mandat = "M1";
			data.Password = password;
			data.MyPartnerID = me;
			data.ToPartnerID = partner;
			data.Url = "127.0.0.1";
			data.Port = gateway.Port;
			data.SaveData();
			return form;
		}

		void Sync(MainForm form, bool askedByRegistry = false, int dialogCount = 0)
		{
			Label progress = (Label)form.Controls.Find("labelProgress", true)[0];
			progress.Text = string.Empty;
			if (askedByRegistry)
				ObvaZo.Mobile.CxPool.CxSync.Synchronize();
			else
				form.backgroundJob.SynchronizeNow();
			Env.WaitFor(() => progress.Text == Resources.Finished || form.backgroundJob.SyncStatus == BackgroundJob.ESyncStatus.Failed || dialogs.Texts.Count > dialogCount);
			Env.WaitFor(() => form.backgroundJob.SyncStatus != BackgroundJob.ESyncStatus.Pending);
			Assert.True(dialogCount == dialogs.Texts.Count, string.Join("\n", dialogs.Texts));
		}

		static void Stop(MainForm form)
		{
			form.backgroundJob.Stop();
			form.Dispose();
		}

		const string Orders = "CREATE TABLE Orders (lID int NOT NULL PRIMARY KEY, strName nvarchar(50), strCxSyncPartner nvarchar(20))";

		[Fact]
		public void ExportImport_FullFileThenDeltaReachThePartner()
		{
			MainForm a = Partner("A1", "B1", "pw", Orders);
			CxSqlCe.ExecSQL("INSERT Orders (lID, strName, strCxSyncPartner) VALUES (1, N'one', N'x')");
			CxSqlCe.ExecSQL("INSERT Orders (lID, strName, strCxSyncPartner) VALUES (2, N'two', N'x')");
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("Orders", "1.0", System.Data.SqlServerCe.TrackingOptions.All, 1, false);
			Sync(a, true);
			Assert.Equal(BackgroundJob.ESyncStatus.Ready, a.backgroundJob.SyncStatus);
			Assert.Equal(1L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport WHERE strTableName = N'Orders')"));
			GatewayClient client = new GatewayClient(a.backgroundJob.mandatConfigData);
			Assert.True(client.CheckConnection());
			Assert.InRange(client.GatewayUTCTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
			Stop(a);

			MainForm b = Partner("B1", "A1", "pw", Orders);
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Orders", "1.0", 1);
			Sync(b);
			Assert.Equal("one|A1,two|A1", Env.Scalar("(SELECT group_concat(strName || '|' || strCxSyncPartner) FROM Orders)"));
			Stop(b);

			a = Partner("A1", "B1", "pw");
			CxSqlCe.ExecSQL("UPDATE Orders SET strName = N'uno' WHERE lID = 1");
			CxSqlCe.ExecSQL("INSERT Orders (lID, strName) VALUES (3, N'three')");
			Sync(a);
			Assert.Equal(2L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport WHERE strTableName = N'Orders')"));
			Stop(a);

			b = Partner("B1", "A1", "pw");
			Sync(b);
			Assert.Equal("uno,two,three", Env.Scalar("(SELECT group_concat(strName) FROM Orders)"));
			Assert.Equal(2L, Env.Scalar("(SELECT llFileIndex FROM CxSyncImport WHERE strTableName = N'Orders')"));
			Stop(b);
		}

		[Fact]
		public void Acknowledgements_CleanTheExportedRowsOfAnAutoCleanupTable()
		{
			const string scans = "CREATE TABLE Scans (guidID uniqueidentifier NOT NULL PRIMARY KEY, strCode nvarchar(50))";
			MainForm a = Partner("A2", "B2", "pw", scans);
			CxSqlCe.ExecSQL("INSERT Scans (guidID, strCode) VALUES (newid(), N'4711')");
			CxSqlCe.ExecSQL("INSERT Scans (guidID, strCode) VALUES (newid(), N'4712')");
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("Scans", "1.0", System.Data.SqlServerCe.TrackingOptions.Insert, 1, true);
			Sync(a);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM CxSyncPendingAck)"));
			Stop(a);

			MainForm b = Partner("B2", "A2", "pw", scans);
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Scans", "1.0", 1);
			Sync(b);
			Assert.Equal(2, Env.Scalar("(SELECT COUNT(*) FROM Scans)"));
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxAck_s WHERE strTableName = N'Scans' AND llFileIndex = 1)"));
			// the next sync sends the acknowledgement and cleans it here
			Sync(b);
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM syncCxAck_s)"));
			Stop(b);

			a = Partner("A2", "B2", "pw");
			CxSqlCe.ExecSQL("INSERT syncCxDataLogger (guidID, lType, strMessage, dtTimestamp) VALUES (newid(), 1, N'old', dateadd(day, -20, getdate()))");
			Sync(a);
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM Scans)"));
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM CxSyncPendingAck)"));
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM syncCxAck_t)"));
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE strMessage = N'old')"));
			Stop(a);
		}

		[Fact]
		public void WrongPassword_StopsTheSyncWithoutImport()
		{
			MainForm a = Partner("A3", "B3", "pw", Orders);
			CxSqlCe.ExecSQL("INSERT Orders (lID, strName) VALUES (1, N'one')");
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("Orders", "1.0", System.Data.SqlServerCe.TrackingOptions.All, 1, false);
			Sync(a);
			Stop(a);

			{
				MainForm b = Partner("B3", "A3", "wrong", Orders);
				ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Orders", "1.0", 1);
				Sync(b, false, 1);
				Assert.Equal(BackgroundJob.ESyncStatus.Failed, b.backgroundJob.SyncStatus);
				Assert.StartsWith(Resources.BadPassword, Assert.Single(dialogs.Texts));
				Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM Orders)"));
				Stop(b);
			}
		}

		[Fact]
		public void CabFiles_AreDownloadedInstalledAndLogged()
		{
			foreach (string helper in new[] { Globals.CABINSTALLER, Globals.CABUNINSTALLER })
				using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("ObvaZo.Mobile.CxSync.Installer." + helper))
				using (FileStream f = File.Create(Path.Combine(CxAppConfig.AppPath, helper)))
					s.CopyTo(f);
			MainForm a = Partner("A4", "CABS", "pw");
			Sync(a);
			string cab = Path.Combine(Env.Home, "Application Data", "ObvaZo", "Cab", "HASPRuntime.cab");
			Assert.Equal(gateway.Cab, File.ReadAllBytes(cab));
			Assert.Equal(BackgroundJob.ESyncStatus.InstallPending, a.backgroundJob.SyncStatus);
			Assert.True(a.Controls.Find("buttonInstall", true)[0].Enabled);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE strMessage LIKE N'%HASPRuntime.cab'' downloaded.')"));

			Env.Call(a, "OnInstall", null, EventArgs.Empty);
			Env.WaitFor(() => !File.Exists(cab), 30);
			Sync(a);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE strMessage LIKE N'%HASPRuntime.cab'' installed on %')"));
			Assert.Equal(BackgroundJob.ESyncStatus.Ready, a.backgroundJob.SyncStatus);
			Assert.False(File.Exists(cab));
			Stop(a);
		}
	}
}
