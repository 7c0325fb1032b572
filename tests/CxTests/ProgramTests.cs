/*
 * Tests the sync program's window and helpers against a per-test SQL CE database. One test starts
 * the real executable in its own process and polls the database file it creates. The other tests
 * drive a MainForm in-process: they call its private handlers by name through Env.Call, read and
 * write controls by name, and check the stored rows with Env.Scalar and CxSqlCe after each handler
 * returns. The last test builds a change-tracked table and walks TableHelper's full-or-delta
 * decision through its change-count and age thresholds.
 */
using System;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ObvaZo.Mobile.CxPool;
using ObvaZo.Mobile.CxSync;
using ObvaZo.Mobile.CxSync.Properties;
using Xunit;

namespace CxTests
{
	public class ProgramTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test starts with Env.Init and with
		/// the "CxProgram" database selected.
		/// </summary>
		public ProgramTests()
		{
			Env.Init();
			Env.UseDatabase("CxProgram");
		}

		static string Text(Control form, string name)
		{
			// Find searches child controls recursively and returns every match, and taking [0]
			// needs the name to exist, otherwise the test fails with IndexOutOfRangeException.
			return form.Controls.Find(name, true)[0].Text;
		}

		static MainForm NewMainForm()
		{
			MainForm form = new MainForm();
			// Gives the background job an empty MandatConfigData before ShowSettings runs, so the
			// settings tab is filled without the window's Load event having run.
			form.backgroundJob.mandatConfigData = new MandatConfigData();
			Env.Call(form, "ShowSettings");
			return form;
		}

		[Fact]
		public void Start_ReadsItsConfigCreatesTheDatabaseAndUnpacksTheHelpers()
		{
			// A home directory for this test only, passed to the process as its home; the database
			// is expected under its "Application Data" subfolder.
			string home = Path.Combine(Env.Home, "start");
			Directory.CreateDirectory(home);
			string installer = Path.Combine(Env.BinDir, "CxCabInstaller.exe"), uninstaller = Path.Combine(Env.BinDir, "CxCabUninstaller.exe");
			// Both helper executables are deleted first, so their later existence shows that the
			// program unpacked them itself.
			File.Delete(installer);
			File.Delete(uninstaller);
			string db = Path.Combine(home, "Application Data", "ObvaZo", "CxDatabase.sdf");
			Process program = Env.Mono(Path.Combine(Env.BinDir, "CxSync.exe"), "", home);
			try
			{
				// the window's Load registers the acknowledgement tables
				Env.WaitFor(() => File.Exists(installer) && File.Exists(uninstaller) && File.Exists(db) && Count(db, "CxSyncImport") == 1);
				// Checked only after the wait: the system row must carry exactly this version
				// string, and the acknowledgement table must be registered for export.
				Assert.Equal(1, Count(db, "CxSystem WHERE strDBVersion = N'2.09.03.00'"));
				Assert.Equal(1, Count(db, "CxSyncExport WHERE strTableName = N'syncCxAck_s'"));
				// The program must still be running; the finally block kills it whether the
				// asserts pass or not, so no process outlives the test.
				Assert.False(program.HasExited);
			}
			finally
			{
				program.Kill();
			}
		}

		/// <summary>
		/// Opens its own connection to the file, apart from CxSqlCe, and appends `from` to the SQL,
		/// so callers pass a table name with an optional WHERE clause. Any SqlCeException, a
		/// missing file or table included, yields -1 instead of failing, which lets the method be
		/// polled before the database exists.
		/// </summary>
		static int Count(string db, string from)
		{
			using (SqlCeConnection conn = new SqlCeConnection("Data Source=" + db))
			{
				try
				{
					conn.Open();
					using (SqlCeCommand cmd = new SqlCeCommand("SELECT COUNT(*) FROM " + from, conn))
						return (int)cmd.ExecuteScalar();
				}
				catch (SqlCeException)
				{
					return -1;
				}
			}
		}

		[Fact]
		public void Status_ShowsEachStateAndTheTimeToTheNextSync()
		{
			using (MainForm form = new MainForm())
			{
				DateTime last = new DateTime(2026, 1, 2, 3, 4, 0);
				// A new window has Stop and Install disabled; Pending enables Stop, and Ready
				// disables it again.
				Assert.False(form.Controls.Find("buttonStop", true)[0].Enabled);
				Assert.False(form.Controls.Find("buttonInstall", true)[0].Enabled);
				// the background loop's refresh with the interval off, then the start and the end of a sync
				form.RefreshStatusTab(BackgroundJob.ESyncStatus.NoConnection, false, 10, -1, last, last, last);
				Assert.Equal(Resources.textConnectionNone, Text(form, "textConnection"));
				Assert.Equal("Next sync in inactive", Text(form, "labelNextSync1"));
				form.RefreshStatusTab(BackgroundJob.ESyncStatus.Pending, false, 0, 0, last, last, last);
				Assert.Equal(Resources.textConnectionPending, Text(form, "textConnection"));
				Assert.Equal("Next sync in inactive", Text(form, "labelNextSync1"));
				Assert.True(form.Controls.Find("buttonStop", true)[0].Enabled);
				// DateTime.MinValue as the last export shows "-", while a real date shows in the
				// short "g" format, and Ready appends that time to the connection text.
				form.RefreshStatusTab(BackgroundJob.ESyncStatus.Ready, false, -1, 0, last, last, DateTime.MinValue);
				Assert.Equal(Resources.textConnectionReady + " " + last.ToString("g"), Text(form, "textConnection"));
				Assert.Equal(last.ToString("g"), Text(form, "textLastImport"));
				Assert.Equal("-", Text(form, "textLastExport"));
				Assert.Equal("Next sync in inactive", Text(form, "labelNextSync1"));
				Assert.False(form.Controls.Find("buttonStop", true)[0].Enabled);
				// the loop's refresh with the interval on: 5 minutes with 10 s gone, 1 minute with 30 s gone
				form.RefreshStatusTab(BackgroundJob.ESyncStatus.Ready, false, 10, 5, last, last, last);
				// 5 minutes is 300 s, minus 10 s gone gives 290 s, which is shown as 04:50.
				Assert.Equal("Next sync in 04:50", Text(form, "labelNextSync1"));
				form.RefreshStatusTab(BackgroundJob.ESyncStatus.InstallPending, false, 30, 1, last, last, last);
				Assert.Equal(Resources.textConnectionInstallPending, Text(form, "textConnection"));
				// 60 s minus 30 s gives 30, shown as bare seconds with no minutes part.
				Assert.Equal("Next sync in 30", Text(form, "labelNextSync1"));
				// An elapsed value of -1 leaves the countdown label as it was, so "30" stays.
				form.RefreshStatusTab(BackgroundJob.ESyncStatus.Failed, false, -1, 0, last, last, last);
				Assert.Equal(Resources.textConnectionFailed, Text(form, "textConnection"));
				Assert.Equal("Next sync in 30", Text(form, "labelNextSync1"));
			}
		}

		[Fact]
		public void StepProgress_StartsARunAndStepsFromAnyThread()
		{
			using (MainForm form = new MainForm())
			{
				// Reading Handle creates the native window, which a call marshalled from another
				// thread needs as its target.
				IntPtr handle = form.Handle;
				ProgressBar bar = (ProgressBar)form.Controls.Find("progressBar", true)[0];
				Thread worker = new Thread(() => form.StepProgress(5, string.Empty));
				worker.Start();
				worker.Join();
				// The update sent from the worker is awaited rather than assumed done: a count of
				// 5 with empty text sets Maximum to 5 and resets Value to 0.
				Env.WaitFor(() => bar.Maximum == 5, 10);
				Assert.Equal(0, bar.Value);
				// A count of 1 advances one step, and 0 changes only the label, so Value stays at
				// 1.
				form.StepProgress(1, "-> Orders");
				form.StepProgress(0, "-> Orders (1 | 2)");
				Assert.Equal(1, bar.Value);
				Assert.Equal("-> Orders (1 | 2)", Text(form, "labelProgress"));
				// 9 steps would pass the end, so Value stops at Maximum, 5.
				form.StepProgress(9, "Finished");
				Assert.Equal(5, bar.Value);
			}
		}

		[Fact]
		public void Settings_AreSavedAndAChangedPartnerOrPasswordReinitialisesTheSync()
		{
			// Registers the acknowledgement tables so that CxSyncExport and CxSyncImport each hold
			// a row whose llFileIndex can be watched.
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("syncCxAck_s", "1.0", TrackingOptions.Insert, 0, false);
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("syncCxAck_t", "1.0", 0);
			using (MainForm form = NewMainForm())
			{
				// Before any save, the default settings cannot reach a gateway.
				Assert.False(new GatewayClient(form.backgroundJob.mandatConfigData).CheckConnection());
				// Index 3 in both tables makes a reset to 0 after the save visible.
				CxSqlCe.ExecSQL("UPDATE CxSyncExport SET llFileIndex = 3");
				CxSqlCe.ExecSQL("UPDATE CxSyncImport SET llFileIndex = 3");
				form.Controls.Find("textMandat", true)[0].Text = "M1";
				form.Controls.Find("textPassword", true)[0].Text = "pw";
				form.Controls.Find("textMyPartnerID", true)[0].Text = "P1";
				form.Controls.Find("textToPartnerID", true)[0].Text = "P2";
				form.Controls.Find("textUrl", true)[0].Text = "127.0.0.1";
				form.Controls.Find("textPort", true)[0].Text = "9555";
				((ComboBox)form.Controls.Find("comboInterval", true)[0]).SelectedIndex = 3;
				// OnSave is private and is called by reflection with a null sender.
				Env.Call(form, "OnSave", null, EventArgs.Empty);

				// The stored password column must differ from the typed text, the own partner id
				// is copied to syncCxSyncPartner, and combo index 3 becomes an Interval of 5.
				Assert.Equal("M1|P1|P2|127.0.0.1|9555|3", Env.Scalar("(SELECT strMandat || '|' || strMyPartnerID || '|' || strToPartnerID || '|' || strCxSyncGatewayURL || '|' || lCxSyncGatewayPort || '|' || eSyncInterval FROM CxSyncMandat)"));
				Assert.NotEqual("pw", Env.Scalar("(SELECT strPassword FROM CxSyncMandat)"));
				Assert.Equal("P1", Env.Scalar("(SELECT strCxSyncPartner FROM syncCxSyncPartner)"));
				Assert.Equal(5, form.backgroundJob.mandatConfigData.Interval);
				// Changing the partner ids resets both the export and the import index.
				Assert.Equal(0L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport)"));
				Assert.Equal(0L, Env.Scalar("(SELECT llFileIndex FROM CxSyncImport)"));

				// a new password restarts the export only
				CxSqlCe.ExecSQL("UPDATE CxSyncExport SET llFileIndex = 3");
				CxSqlCe.ExecSQL("UPDATE CxSyncImport SET llFileIndex = 3");
				form.Controls.Find("textPassword", true)[0].Text = "pw2";
				Env.Call(form, "OnSave", null, EventArgs.Empty);
				// A fresh MandatConfigData reads back the plain "pw2", so Password reverses the
				// stored form.
				Assert.Equal("pw2", new MandatConfigData().Password);
				Assert.Equal(0L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport)"));
				Assert.Equal(3L, Env.Scalar("(SELECT llFileIndex FROM CxSyncImport)"));
			}
		}

		[Fact]
		public void Read_TakesTheScannedSettingsAndAnEmptyScanLeavesThemAlone()
		{
			using (MainForm form = NewMainForm())
			using (Dialogs dialogs = new Dialogs())
			{
				string scan = "<?xml version=\"1.0\"?><Data URL=\"gw.test\" Partner=\"P9\" Alias=\"Lager 1\">M9</Data>";
				// Only a ReadForm is accepted; the scan is queued with BeginInvoke, so it is
				// written into textRead after the dialog is up.
				dialogs.Handle = f =>
				{
					if (!(f is ReadForm)) return false;
					// Copied when the dialog opens, so the second OnRead sees the reassigned scan.
					string text = scan;
					f.BeginInvoke(new MethodInvoker(() => f.Controls.Find("textRead", true)[0].Text = text));
					return true;
				};
				Env.Call(form, "OnRead", null, EventArgs.Empty);
				// The element text fills textMandat, and the URL, Partner and Alias attributes
				// fill textUrl, textToPartnerID and textAlias.
				Assert.Equal("M9|gw.test|P9|Lager 1", string.Join("|", Text(form, "textMandat"), Text(form, "textUrl"), Text(form, "textToPartnerID"), Text(form, "textAlias")));

				// A scan that is not well-formed XML must leave all four fields unchanged.
				scan = "</Data>";
				Env.Call(form, "OnRead", null, EventArgs.Empty);
				Assert.Equal("M9|gw.test|P9|Lager 1", string.Join("|", Text(form, "textMandat"), Text(form, "textUrl"), Text(form, "textToPartnerID"), Text(form, "textAlias")));
			}
		}

		[Fact]
		public void Menu_ReinitUninstallAndExitAskFirst()
		{
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("syncCxAck_s", "1.0", TrackingOptions.Insert, 0, false);
			// The embedded uninstaller is copied next to the binaries for OnUninstall to run.
			using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("ObvaZo.Mobile.CxSync.Installer.CxCabUninstaller.exe"))
			using (FileStream f = File.Create(Path.Combine(Env.BinDir, "CxCabUninstaller.exe")))
				s.CopyTo(f);
			using (MainForm form = NewMainForm())
			using (Dialogs dialogs = new Dialogs())
			{
				CxSqlCe.ExecSQL("UPDATE CxSyncExport SET llFileIndex = 3");
				// Answering No keeps the index at 3; answering Yes resets it to 0.
				dialogs.Answer = text => DialogResult.No;
				Env.Call(form, "OnReInit", null, EventArgs.Empty);
				Assert.Equal(3L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport)"));
				dialogs.Answer = text => DialogResult.Yes;
				Env.Call(form, "OnReInit", null, EventArgs.Empty);
				Assert.Equal(0L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport)"));

				// closing with unsaved settings: save them, then stay open
				form.Controls.Find("textMandat", true)[0].Text = "M7";
				// Only the save question gets Yes and the close question gets No, so the settings
				// are saved and closing is cancelled.
				dialogs.Answer = text => text == Resources.AskSave ? DialogResult.Yes : DialogResult.No;
				System.ComponentModel.CancelEventArgs closing = new System.ComponentModel.CancelEventArgs();
				Env.Call(form, "MainForm_Closing", form, closing);
				Assert.True(closing.Cancel);
				Assert.Equal("M7", Env.Scalar("(SELECT strMandat FROM CxSyncMandat)"));

				// The form is shown so that uninstall hiding it can be observed.
				form.Show();
				dialogs.Answer = text => DialogResult.Yes;
				Env.Call(form, "OnUninstall", null, EventArgs.Empty);
				Assert.False(form.Visible);
				// Texts records every question in order: two reinitialisations, the save and close
				// questions from closing, then the uninstall notice and question.
				Assert.Equal(new[] { Resources.AskReInit, Resources.AskReInit, Resources.AskSave, Resources.AskClose, Resources.InfoUninstall, Resources.AskUninstall }, dialogs.Texts);
			}
		}

		[Fact]
		public void TableHelper_ReadsTheLayoutAndPicksDeltaOrFullFile()
		{
			// The table covers the type mappings, a primary key, a nullable column, a two-column
			// index and a strCxSyncPartner column.
			CxSqlCe.ExecSQL("CREATE TABLE T6 (lID int NOT NULL PRIMARY KEY, strName nvarchar(20), strCxSyncPartner nvarchar(20), dtAt datetime, fOK bit)");
			CxSqlCe.ExecSQL("CREATE INDEX IX_T6_Name ON T6 (strName, lID)");
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("T6", "1.0", TrackingOptions.All, 1, false);
			TableHelper helper = new TableHelper("T6");
			TableHelper.SColumnInfo id = helper.GetColumnInfo("lID");
			Assert.Equal(Globals.DataTypeEnum.adInteger, id.eAdoFieldType);
			Assert.True(id.isPkey);
			Assert.False(id.isNullable);
			Assert.Equal(Globals.DataTypeEnum.adWChar, helper.GetColumnInfo("strName").eAdoFieldType);
			Assert.True(helper.GetColumnInfo("strName").isNullable);
			Assert.False(helper.GetColumnInfo("strName").isPkey);
			Assert.Equal(Globals.DataTypeEnum.adDBTimeStamp, helper.GetColumnInfo("dtAt").eAdoFieldType);
			Assert.Equal(Globals.DataTypeEnum.adBoolean, helper.GetColumnInfo("fOK").eAdoFieldType);
			// A column that is not in the layout, here a tracking column name, yields adEmpty
			// rather than throwing.
			Assert.Equal(Globals.DataTypeEnum.adEmpty, helper.GetColumnInfo("__sysChangeTxBsn").eAdoFieldType);
			// The full query replaces strCxSyncPartner with the given partner as a literal.
			Assert.Contains("'P1' AS [strCxSyncPartner]", helper.BuildFullQuery("P1"));

			TrackingOptions options;
			long csn;
			helper.GetTrackingInfo(out options, out csn);
			Assert.Equal(TrackingOptions.All, options);
			Globals.ESyncType type;
			int changes = 0;
			// With no change since the csn, the type stays Undef.
			helper.CheckFullOrDelta(csn, DateTime.Now, out type, ref changes);
			Assert.Equal(Globals.ESyncType.Undef, type);

			// Four statements touch two rows, and CheckFullOrDelta counts them as 2 changes.
			CxSqlCe.ExecSQL("INSERT T6 (lID, strName) VALUES (1, N'a')");
			CxSqlCe.ExecSQL("INSERT T6 (lID, strName) VALUES (2, N'b')");
			CxSqlCe.ExecSQL("UPDATE T6 SET strName = N'c' WHERE lID = 1");
			CxSqlCe.ExecSQL("DELETE T6 WHERE lID = 2");
			changes = 0;
			helper.CheckFullOrDelta(csn, DateTime.Now, out type, ref changes);
			Assert.Equal(Globals.ESyncType.DeltaFile, type);
			Assert.Equal(2, changes);
			// with the changes carried in from other tables the limit of 5 is reached
			changes = 3;
			// 3 carried in plus 2 makes 5, which reaches the limit, so the type becomes
			// FullFile_Optional and changes comes back as this table's 2.
			helper.CheckFullOrDelta(csn, DateTime.Now, out type, ref changes);
			Assert.Equal(Globals.ESyncType.FullFile_Optional, type);
			Assert.Equal(2, changes);
			// a full file is due after 1000 days, changes or not
			changes = 0;
			// Reads a fresh csn; a last full file 1001 days ago passes the 1000-day limit.
			helper.GetTrackingInfo(out options, out csn);
			helper.CheckFullOrDelta(csn, DateTime.Now.AddDays(-1001), out type, ref changes);
			Assert.Equal(Globals.ESyncType.FullFile_Optional, type);
			// A negative csn is rejected with ArgumentException.
			Assert.Throws<ArgumentException>(() => helper.CheckFullOrDelta(-1, DateTime.Now, out type, ref changes));
			// Unregisters and drops T6 so the shared database carries nothing into other tests.
			ObvaZo.Mobile.CxPool.CxSync.RemoveTable("T6");
			CxSqlCe.ExecSQL("DROP TABLE T6");
		}
	}
}
