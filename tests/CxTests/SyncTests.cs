/*
 * Runs end-to-end syncs between two partners in one process, against a gateway executable that
 * GatewayFixture starts once per class on a free port. Partner selects each partner's database,
 * runs the window's Load and saves the gateway settings. The partners take turns, one exporting
 * and the other importing, and Stop ends each background job before the next partner opens. Sync
 * starts a run and waits until the progress label reads Finished, the status fails or a dialog
 * appears. The asserts then read llFileIndex, the acknowledgement tables and the logger through
 * Env.Scalar.
 */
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
		/// <summary>
		/// 300 bytes counting up from 0, compared byte for byte with the downloaded file.
		/// </summary>
		public readonly byte[] Cab = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
		readonly Process gateway;

		public GatewayFixture()
		{
			Env.Init();
			string dir = Path.Combine(Env.Home, "gateway-" + Port);
			Directory.CreateDirectory(Path.Combine(dir, "cabs"));
			File.WriteAllBytes(Path.Combine(dir, "cabs", "HASPRuntime.cab"), Cab);
			// The gateway serves the cabs folder to partner CABS with password pw, which the cab
			// test joins as its partner.
			gateway = Env.Mono(Env.RepoFile("stubs/CxSyncGateway/bin/CxSyncGateway.exe"),
				string.Format("--port {0} --data \"{1}\" --cabs \"{1}/cabs\" --cab-partner CABS --cab-password pw", Port, dir), Env.Home);
			// Retries a TCP connect, with a limit of 30, so that no test starts before the gateway
			// is listening.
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
		/// <summary>
		/// One Dialogs per test instance, disposed after each test, so its Texts counts only this
		/// test's dialogs.
		/// </summary>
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
			// Each partner id has its own database and this call makes it current, so the SQL that
			// follows runs on that partner.
			Env.UseDatabase("Sync" + me);
			if (setup != null)
				CxSqlCe.ExecSQL(setup);
			MainForm form = new MainForm();
			// The handle is created before Load, so calls marshalled from the background job have
			// a window to target.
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
			// The registry path goes through the library's Synchronize rather than the job's
			// SynchronizeNow; both must end the same way.
			if (askedByRegistry)
				ObvaZo.Mobile.CxPool.CxSync.Synchronize();
			else
				form.backgroundJob.SynchronizeNow();
			// Waits for any of three endings, then until Pending is over; if the dialog count
			// differs, the assert message lists the texts.
			Env.WaitFor(() => progress.Text == Resources.Finished || form.backgroundJob.SyncStatus == BackgroundJob.ESyncStatus.Failed || dialogs.Texts.Count > dialogCount);
			Env.WaitFor(() => form.backgroundJob.SyncStatus != BackgroundJob.ESyncStatus.Pending);
			Assert.True(dialogCount == dialogs.Texts.Count, string.Join("\n", dialogs.Texts));
		}

		static void Stop(MainForm form)
		{
			// The job is stopped before the form is disposed, so it no longer touches the window.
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
			// The existing rows leave as a full file, numbered 1.
			Sync(a, true);
			Assert.Equal(BackgroundJob.ESyncStatus.Ready, a.backgroundJob.SyncStatus);
			Assert.Equal(1L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport WHERE strTableName = N'Orders')"));
			GatewayClient client = new GatewayClient(a.backgroundJob.mandatConfigData);
			Assert.True(client.CheckConnection());
			// The gateway's clock must be within a minute of local UTC.
			Assert.InRange(client.GatewayUTCTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
			Stop(a);

			MainForm b = Partner("B1", "A1", "pw", Orders);
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Orders", "1.0", 1);
			Sync(b);
			// On import, strCxSyncPartner is replaced by the sender's id A1, whatever the exporter
			// stored.
			Assert.Equal("one|A1,two|A1", Env.Scalar("(SELECT group_concat(strName || '|' || strCxSyncPartner) FROM Orders)"));
			Stop(b);

			// No setup: A's database is reused with its tracked changes.
			a = Partner("A1", "B1", "pw");
			CxSqlCe.ExecSQL("UPDATE Orders SET strName = N'uno' WHERE lID = 1");
			// a row inserted and updated again before the next sync
			CxSqlCe.ExecSQL("INSERT Orders (lID, strName) VALUES (3, N'tres')");
			CxSqlCe.ExecSQL("UPDATE Orders SET strName = N'three' WHERE lID = 3");
			Sync(a);
			// The delta is file 2, and row 3, inserted and then updated, arrives as "three".
			Assert.Equal(2L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport WHERE strTableName = N'Orders')"));
			Stop(a);

			b = Partner("B1", "A1", "pw");
			Sync(b);
			Assert.Equal("uno,two,three", Env.Scalar("(SELECT group_concat(strName) FROM Orders)"));
			Assert.Equal(2L, Env.Scalar("(SELECT llFileIndex FROM CxSyncImport WHERE strTableName = N'Orders')"));
			Stop(b);
		}

		[Fact]
		public void Import_TakesAnImageColumnAndAsksForANewFullFileAfterAGap()
		{
			MainForm a = Partner("A5", "B5", "pw", Orders);
			CxSqlCe.ExecSQL("INSERT Orders (lID, strName) VALUES (1, N'one')");
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("Orders", "1.0", System.Data.SqlServerCe.TrackingOptions.All, 1, false);
			Sync(a);
			// file 2 never reaches the gateway, the next delta is file 3
			CxSqlCe.ExecSQL("UPDATE CxSyncExport SET llFileIndex = 2 WHERE strTableName = N'Orders'");
			CxSqlCe.ExecSQL("UPDATE Orders SET strName = N'uno' WHERE lID = 1");
			// The delta leaves numbered 3, so the importer sees a gap after file 1.
			Sync(a);
			// a full file as the partner's server writes it, with an image column (adLongVarBinary)
			string xml = Path.Combine(Env.Home, "Pictures.xml");
			File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"utf-8\"?><CxSyncTable><Table Type=\"1\" Version=\"1.0\" NeedAck=\"0\">Pictures"
				+ "<Row CxSyncOp=\"I\"><Field Name=\"lID\" ADOType=\"3\" IsPKey=\"1\">1</Field><Field Name=\"imgPhoto\" ADOType=\"205\">AQID</Field>"
				+ "<Field Name=\"strName\" ADOType=\"202\">Bild</Field></Row></Table></CxSyncTable>");
			// Sent straight to the gateway as file 1 of Pictures, without an export registration.
			Assert.True(new GatewayClient(a.backgroundJob.mandatConfigData).PutData(xml, "Pictures", 1, Globals.ESyncType.FullFile_Mandatory));
			Stop(a);

			MainForm b = Partner("B5", "A5", "pw", Orders);
			CxSqlCe.ExecSQL("CREATE TABLE Pictures (lID int NOT NULL PRIMARY KEY, imgPhoto image, strName nvarchar(50))");
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Orders", "1.0", 1);
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Pictures", "1.0", 2);
			Sync(b);
			// The row is imported with strName while imgPhoto stays NULL.
			Assert.Equal("Bild", Env.Scalar("(SELECT strName FROM Pictures WHERE imgPhoto IS NULL)"));
			// the full file came again for the missing delta: the acknowledgement asks the partner for a new one
			Assert.Equal("one", Env.Scalar("(SELECT strName FROM Orders)"));
			// The delta was not applied, so "one" remains, and an acknowledgement row with
			// llFileIndex -1 asks for a new full file.
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxAck_s WHERE strTableName = N'Orders' AND llFileIndex = -1)"));
			Stop(b);
		}

		[Fact]
		public void CheckData_KeepsACharacterThatSpansTwoReadsOfTheReply()
		{
			Env.UseDatabase("SyncA6");
			MandatConfigData data = new MandatConfigData();
			data.Password = "pw";
			data.MyPartnerID = "A6";
			data.ToPartnerID = "B6";
			data.Url = "127.0.0.1";
			data.Port = gateway.Port;
			string xml = Path.Combine(Env.Home, "Returns.xml");
			File.WriteAllText(xml, "<CxSyncTable/>");
			// the reply is read 1000 bytes at a time: the table name grows until its "ü" takes bytes 1000 and 1001
			string table = "Rückgaben";
			// Each pass pads the name so that the "ü" should start at byte 999, reads the raw
			// reply, and finds where its UTF-8 lead byte 0xC3 landed; the loop repeats until that
			// is 999.
			for (int at = 0; at != 999; )
			{
				// First pass: at is 0 and the length is 9, so 999 x's plus "Rückgaben" give a
				// 1008-character name; later passes shift the padding by the distance to 999.
				table = new string('x', table.Length - 9 + 999 - at) + "Rückgaben";
				// A new Mandat for each length keeps each pass's listing separate.
				data.Mandat = "M6-" + table.Length;
				Assert.True(new GatewayClient(data).PutData(xml, table, 1, Globals.ESyncType.FullFile_Mandatory));
				byte[] reply = new System.Net.WebClient().DownloadData(string.Format("http://127.0.0.1:{0}/cxsyncapi/checkdata/{1}/B6", gateway.Port, data.Mandat));
				at = Array.IndexOf(reply, (byte)0xC3);
			}
			// Reading as the receiving partner makes CheckData list the file, and the name must
			// arrive whole.
			data.MyPartnerID = "B6";
			string list;
			Assert.True(new GatewayClient(data).CheckData(out list));
			Assert.Contains(table, list);
		}

		[Fact]
		public void Acknowledgements_CleanTheExportedRowsOfAnAutoCleanupTable()
		{
			const string scans = "CREATE TABLE Scans (guidID uniqueidentifier NOT NULL PRIMARY KEY, strCode nvarchar(50))";
			MainForm a = Partner("A2", "B2", "pw", scans);
			CxSqlCe.ExecSQL("INSERT Scans (guidID, strCode) VALUES (newid(), N'4711')");
			CxSqlCe.ExecSQL("INSERT Scans (guidID, strCode) VALUES (newid(), N'4712')");
			// The last argument sets auto-cleanup, and the export leaves one pending
			// acknowledgement.
			ObvaZo.Mobile.CxPool.CxSync.AddExportTable("Scans", "1.0", System.Data.SqlServerCe.TrackingOptions.Insert, 1, true);
			Sync(a);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM CxSyncPendingAck)"));
			Stop(a);

			MainForm b = Partner("B2", "A2", "pw", scans);
			ObvaZo.Mobile.CxPool.CxSync.AddImportTable("Scans", "1.0", 1);
			Sync(b);
			Assert.Equal(2, Env.Scalar("(SELECT COUNT(*) FROM Scans)"));
			// The import records one acknowledgement for file 1 of Scans.
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxAck_s WHERE strTableName = N'Scans' AND llFileIndex = 1)"));
			// the next sync sends the acknowledgement and cleans it here
			Sync(b);
			// Once the acknowledgement is sent, it is removed here.
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM syncCxAck_s)"));
			Stop(b);

			a = Partner("A2", "B2", "pw");
			// A logger entry 20 days old, which A's next sync is expected to remove.
			CxSqlCe.ExecSQL("INSERT syncCxDataLogger (guidID, lType, strMessage, dtTimestamp) VALUES (newid(), 1, N'old', dateadd(day, -20, getdate()))");
			Sync(a);
			// The acknowledgement deletes the exported rows and clears the pending and received
			// acknowledgements.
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
				// Exactly one dialog is expected, starting with BadPassword, and no row may be
				// imported.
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
			// Both embedded cab helpers are copied into the application path for download and
			// install.
			foreach (string helper in new[] { Globals.CABINSTALLER, Globals.CABUNINSTALLER })
				using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("ObvaZo.Mobile.CxSync.Installer." + helper))
				using (FileStream f = File.Create(Path.Combine(CxAppConfig.AppPath, helper)))
					s.CopyTo(f);
			// Joining as partner CABS makes the gateway offer its cab.
			MainForm a = Partner("A4", "CABS", "pw");
			Sync(a);
			string cab = Path.Combine(Env.Home, "Application Data", "ObvaZo", "Cab", "HASPRuntime.cab");
			Assert.Equal(gateway.Cab, File.ReadAllBytes(cab));
			// A downloaded cab sets InstallPending, enables Install and logs the download.
			Assert.Equal(BackgroundJob.ESyncStatus.InstallPending, a.backgroundJob.SyncStatus);
			Assert.True(a.Controls.Find("buttonInstall", true)[0].Enabled);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE strMessage LIKE N'%HASPRuntime.cab'' downloaded.')"));

			Env.Call(a, "OnInstall", null, EventArgs.Empty);
			// OnInstall must remove the cab; the next sync logs the install and returns to Ready.
			Env.WaitFor(() => !File.Exists(cab), 30);
			Sync(a);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE strMessage LIKE N'%HASPRuntime.cab'' installed on %')"));
			Assert.Equal(BackgroundJob.ESyncStatus.Ready, a.backgroundJob.SyncStatus);
			Assert.False(File.Exists(cab));
			Stop(a);
		}
	}
}
