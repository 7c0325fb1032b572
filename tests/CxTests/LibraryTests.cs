/*
 * Exercises the CxPool library against a SQL Server Compact database file that Env selects, mostly
 * by calling library code and reading the outcome back through Env.Scalar. A Dialogs block
 * collects the texts of message boxes shown while it is open, so a test can require that a call
 * showed nothing or exactly one report; its Handle callback lets a test answer a form. Tests share
 * the database named CxTests, so each one deletes or drops the rows and tables it creates. The
 * damage test alone switches to its own file.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ionic.Zip;
using ObvaZo.Mobile.CxPool;
using Xunit;

namespace CxTests
{
	public class LibraryTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test starts with Env initialised and
		/// the shared CxTests database selected.
		/// </summary>
		public LibraryTests()
		{
			Env.Init();
			Env.UseDatabase("CxTests");
		}

		[Fact]
		public void AppConfig_ReadsSettingsWithFolderPlaceholdersAndCommonConfigWins()
		{
			// The folder placeholder in the setting is expected to resolve under Env.Home, with
			// the rest of the path kept in its backslash form.
			Assert.Equal(Path.Combine(Env.Home, "Application Data") + "\\ObvaZo\\Cab", CxAppConfig.GetSetting("CabDestinationDir"));
			Assert.Equal(5, CxAppConfig.GetSettingAsInt("FullSyncAfterChanges", 1000));
			Assert.Equal(7, CxAppConfig.GetSettingAsInt("Missing", 7));

			string common = Path.Combine(CxAppConfig.AppPath, "Common.config");
			File.WriteAllText(common, "<configuration><appSettings><add key=\"FullSyncAfterChanges\" value=\"9\" /></appSettings></configuration>");
			try
			{
				// Init is expected to succeed and to let the value from Common.config win over the
				// 5 read above.
				Assert.True(CxAppConfig.Init());
				Assert.Equal(9, CxAppConfig.GetSettingAsInt("FullSyncAfterChanges", 1000));
			}
			finally
			{
				// Deletes the file and reinitialises so that later tests see the settings without
				// Common.config.
				File.Delete(common);
				Assert.True(CxAppConfig.Init());
			}
		}

		[Fact]
		public void Schema_NewDatabaseHoldsEveryTableAndTheCurrentVersion()
		{
			foreach (string table in new[] { "CxSystem", "CxSyncMandat", "syncCxSyncPartner", "CxSyncExport", "CxSyncImport", "CxSyncPendingAck",
				"syncCxAck_s", "syncCxAck_t", "syncCxDataLogger", "CxSecUser", "syncCxSec", "syncCxLic", "syncCxStartMenu", "syncCxStartMenuChecked" })
				Assert.True(CxSqlCe.CheckIfTableExists(table), table);
			string version;
			Assert.True(CxSqlCe.GetDBVersion("ObvaZo.Mobile.CxPool", out version));
			Assert.Equal("2.09.03.00", version);
			// a second start finds the schema current and does not run it again
			Assert.True(CxAppConfig.Init());
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM CxSystem WHERE strAppName = N'ObvaZo.Mobile.CxPool')"));
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM CxSyncMandat)"));
		}

		[Fact]
		public void SqlCe_ExecLookupReadersVersionsAndErrors()
		{
			CxSqlCe.ExecSQL("CREATE TABLE T12 (lID int NOT NULL PRIMARY KEY, strName nvarchar(50), fOK bit, dtAt datetime, llBig bigint, dValue float)");
			CxSqlCe.SqlCeParameterList list = new CxSqlCe.SqlCeParameterList();
			list.Add(new SqlCeParameter("@name", "O'Neil"));
			// SQLConvert yields a CONVERT(DATETIME, ..., 121) text, as the Common test shows, so
			// the date goes in through the dialect's convert rewrite while the name goes in as a
			// parameter.
			Assert.Equal(1, CxSqlCe.ExecSQL("INSERT T12 (lID, strName, fOK, dtAt, llBig, dValue) VALUES (1, @name, 1, " + CxCommon.SQLConvert(new DateTime(2020, 5, 6, 7, 8, 9)) + ", 5000000000, 1.5)", list));
			Assert.Equal(1, CxSqlCe.ExecSQL("INSERT T12 (lID, strName) VALUES (2, N'second')"));
			// The lower-case name must still be found, so table lookup is expected to ignore case.
			Assert.True(CxSqlCe.CheckIfTableExists("t12"));
			Assert.False(CxSqlCe.CheckIfTableExists("T12x"));

			object o;
			Assert.True(CxSqlCe.DBLookup("strName", "T12", "lID = 1", out o));
			Assert.Equal("O'Neil", o);
			// A lookup that finds a NULL value is expected to return false and hand back DBNull.
			Assert.False(CxSqlCe.DBLookup("fOK", "T12", "lID = 2", out o));
			Assert.Equal(DBNull.Value, o);

			CxSqlCe db = new CxSqlCe();
			db.LoadReader("SELECT lID, strName, fOK, dtAt, llBig FROM T12 ORDER BY lID", null);
			Assert.True(db.ReaderNext());
			Assert.Equal(1, db.ReadAsInt("lID"));
			Assert.Equal("O'Neil", db.ReadAsString("strName"));
			Assert.True(db.ReadAsBool("fOK"));
			Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), db.ReadAsDateTime("dtAt"));
			Assert.Equal(5000000000L, db.ReadAsLong("llBig"));
			Assert.Throws<IndexOutOfRangeException>(() => db.ReadAsString("strNoSuch"));
			Assert.True(db.ReaderNext());
			// On the second row, which has no values for these columns, the ReadAs helpers are
			// expected to give an empty string and DateTime.MinValue rather than throw.
			Assert.Equal(string.Empty, db.ReadAsString("fOK"));
			Assert.Equal(DateTime.MinValue, db.ReadAsDateTime("dtAt"));
			Assert.False(db.ReaderNext());
			db.CloseReader();

			using (SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
			using (SqlCeCommand cmd = new SqlCeCommand("SELECT * FROM T12 WHERE lID = 1", conn))
			{
				SqlCeDataReader r = cmd.ExecuteReader();
				Assert.True(r.Read());
				// These static helpers work on a raw SqlCeDataReader; an unknown column name must
				// raise IndexOutOfRangeException, as GetOrdinal does.
				Assert.Equal(1.5, CxSqlCe.ReadAsDouble(r, "dValue"));
				Assert.Equal(5000000000L, CxSqlCe.ReadAsLong(r, "llBig"));
				Assert.False(CxSqlCe.IsDBNull(r, "strName"));
				Assert.Throws<IndexOutOfRangeException>(() => CxSqlCe.IsDBNull(r, "strNoSuch"));
				r.Close();
			}

			CxSqlCe.SetVersionsInDB("T12App", "1.2");
			// Setting a version twice for one application must leave only the latest, 1.3,
			// readable.
			CxSqlCe.SetVersionsInDB("T12App", "1.3");
			string version;
			Assert.True(CxSqlCe.GetDBVersion("T12App", out version));
			Assert.Equal("1.3", version);
			Assert.False(CxSqlCe.GetVersion("NoSuchApp", out version));

			using (Dialogs dialogs = new Dialogs())
			{
				// Compacting must show no dialog and keep both rows, as the count after the block
				// checks.
				CxSqlCe.CompactDB();
				Assert.Empty(dialogs.Texts);
			}
			Assert.Equal(2, Env.Scalar("(SELECT COUNT(*) FROM T12)"));

			using (Dialogs dialogs = new Dialogs())
			{
				// A second row with lID 1 breaks the primary key; ExecSQL is expected to return -1
				// and show one report naming itself.
				Assert.Equal(-1, CxSqlCe.ExecSQL("INSERT T12 (lID) VALUES (1)"));
				Assert.Contains("CxSqlCe.ExecSQL", Assert.Single(dialogs.Texts));
			}
			CxSqlCe.ExecSQL("DROP TABLE T12");
		}

		[Fact]
		public void SqlCe_VerifyAndRepairKeepsTheReadableRowsOfADamagedFile()
		{
			// A separate database file, so that the damage done below never touches the shared
			// one.
			Env.UseDatabase("Damaged");
			CxSqlCe.ExecSQL("CREATE TABLE T15 (lID int NOT NULL PRIMARY KEY, strName nvarchar(500))");
			for (int i = 1; i <= 100; i++)
				CxSqlCe.ExecSQL("INSERT T15 (lID, strName) VALUES (" + i + ", N'" + new string('x', 400) + "')");
			// a sound file is left as it is
			CxSqlCe.VerifyAndRepair();
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger)"));

			// zeros over one of the table's last pages
			using (FileStream f = new FileStream(CxSqlCe.DBFullFilePath, FileMode.Open))
			{
				// 4096 is taken as the page size; zeros replace the third-last page, which the 100
				// rows of 400 characters are expected to fill.
				f.Position = f.Length - 3 * 4096;
				f.Write(new byte[4096], 0, 4096);
			}
			using (Dialogs dialogs = new Dialogs())
			{
				CxSqlCe.VerifyAndRepair();
				Assert.Empty(dialogs.Texts);
			}
			// After a repair, one log row with this fixed id is expected, and no dialog.
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE guidID = N'673807e3-686b-44db-b8b8-3caa59249c02')"));
			// Some rows must survive the repair and at least one must be lost with the zeroed
			// page.
			Assert.InRange((int)Env.Scalar("(SELECT COUNT(*) FROM T15)"), 1, 99);
		}

		[Fact]
		public void Sync_RegistersExportAndImportTablesAndRemovesThem()
		{
			CxSqlCe.ExecSQL("CREATE TABLE T13 (lID int NOT NULL PRIMARY KEY, strName nvarchar(50))");
			CxSqlCe.ExecSQL("INSERT T13 (lID, strName) VALUES (1, N'a')");
			CxSync.AddExportTable("T13", "1.0", TrackingOptions.All, 3, false);
			// The order passed to AddExportTable is stored, and enabling tracking gives the
			// existing row a change number above zero.
			Assert.Equal(3, Env.Scalar("(SELECT lOrder FROM CxSyncExport WHERE strTableName = N'T13')"));
			Assert.True(Convert.ToInt64(Env.Scalar("(SELECT __sysChangeTxBsn FROM T13)")) > 0);

			CxSqlCe.ExecSQL("UPDATE CxSyncExport SET llFileIndex = 4, dtLastFullFile = getdate() WHERE strTableName = N'T13'");
			CxSync.AddExportTable("T13", "2.0", TrackingOptions.All, 5, false);
			// Adding the table again with a new version is expected to reset dtLastFullFile to a
			// year-1900 date, even though getdate() set it just before.
			Assert.Equal(1900, ((DateTime)Env.Scalar("(SELECT dtLastFullFile FROM CxSyncExport WHERE strTableName = N'T13')")).Year);
			CxSync.ReinitializeExport("T13");
			// The expected value is a long, as a bigint column comes back, while COUNT(*) results
			// elsewhere compare with int because the reader types whole-number computed columns as
			// int.
			Assert.Equal(0L, Env.Scalar("(SELECT llFileIndex FROM CxSyncExport WHERE strTableName = N'T13')"));

			CxSync.AddImportTable("T13", "2.0", 1);
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM CxSyncImport WHERE strTableName = N'T13')"));
			CxSqlCe.ExecSQL("UPDATE CxSyncImport SET llGatewayID = 8 WHERE strTableName = N'T13'");
			CxSync.ReinitializeImport();
			Assert.Equal(0L, Env.Scalar("(SELECT llGatewayID FROM CxSyncImport WHERE strTableName = N'T13')"));

			// an import table has no change tracking to remove
			using (Dialogs dialogs = new Dialogs())
			{
				CxSync.RemoveTable("T13");
				Assert.Empty(dialogs.Texts);
			}
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM CxSyncExport WHERE strTableName = N'T13')"));
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM CxSyncImport WHERE strTableName = N'T13')"));

			using (Dialogs dialogs = new Dialogs())
			{
				// Two calls that must fail: the first is expected to report autoCleanup, the
				// second the missing table. Neither may leave a CxSyncExport row.
				CxSync.AddExportTable("T13", "1.0", TrackingOptions.All, 0, true);
				CxSync.AddExportTable("NoSuchTable", "1.0", TrackingOptions.Insert, 0, false);
				Assert.Equal(2, dialogs.Texts.Count);
				Assert.Contains("autoCleanup", dialogs.Texts[0]);
				Assert.Contains("'NoSuchTable' does not exist", dialogs.Texts[1]);
			}
			Assert.Equal(0, Env.Scalar("(SELECT COUNT(*) FROM CxSyncExport WHERE strTableName = N'T13')"));
			CxSqlCe.ExecSQL("DROP TABLE T13");
		}

		[Fact]
		public void Sec_LogonChecksTheSaltedHashAndRightsAreMasked()
		{
			const string salt = "123456789ABCDEF";
			// The stored value is the salt followed by the upper-case MD5 of salt, lower-case user
			// name and password.
			string hash = salt + CxCrypt.GetMD5Hash(salt + "hans" + "geheim", true);
			CxSqlCe.ExecSQL("DELETE CxSecUser");
			CxSqlCe.ExecSQL("INSERT CxSecUser (strUserID, strNameHint, strUserID2, strPassword, strPassword2) VALUES (N'Hans', N'HM', N'', N'" + hash + "', N'')");
			CxSqlCe.ExecSQL("INSERT syncCxSec (lSecUserID, strFunctionKey, lRightSet, lRight) SELECT lCxSecUserID, N'1_" + Guid.Empty + "_', 257, 1281 FROM CxSecUser");
			CxSec.Logoff();

			string[] passwords = { "falsch", "geheim" };
			int tries = 0;
			using (Dialogs dialogs = new Dialogs())
			{
				// The first logon form gets a wrong password and the second the right one;
				// BeginInvoke queues the typing and the click on the form's message loop, so they
				// run once the form is up.
				dialogs.Handle = form =>
				{
					if (!(form is LogonForm)) return false;
					string password = passwords[tries];
					form.BeginInvoke(new MethodInvoker(() =>
					{
						form.Controls.Find("textUser", true)[0].Text = "hans";
						form.Controls.Find("textPassword", true)[0].Text = password;
						((Button)form.Controls.Find("buttonOK", true)[0]).PerformClick();
					}));
					return ++tries == passwords.Length;
				};
				Assert.Equal("Hans", CxSec.GetActiveUser());
				// Only the failed first attempt may leave a dialog text.
				Assert.Equal(new[] { "Login ist fehlgeschlagen!" }, dialogs.Texts);
			}
			// the retention time keeps the user logged on without a dialog
			Assert.Equal("Hans", CxSec.GetActiveUser());
			// Expected to be exactly read plus write for the empty function id.
			Assert.Equal(CxSec.SEC_RIGHT_READ | CxSec.SEC_RIGHT_WRITE, CxSec.GetRight(Guid.Empty));
			Assert.True(CxSec.IsRight(CxSec.GetRight(Guid.Empty), CxSec.SEC_RIGHT_WRITE));
			Assert.False(CxSec.IsRight(CxSec.SEC_RIGHT_READ, CxSec.SEC_RIGHT_WRITE | CxSec.SEC_RIGHT_READ));
			Assert.True(CxSec.IsRightOneOf(CxSec.SEC_RIGHT_READ, CxSec.SEC_RIGHT_WRITE | CxSec.SEC_RIGHT_READ));
			// A deny right is expected to count as holding the none right.
			Assert.True(CxSec.IsRight(CxSec.SEC_RIGHT_DENY, CxSec.SEC_RIGHT_NONE));
			Assert.Equal(CxSec.SEC_RIGHT_NONE, CxSec.GetRight("Hans", Guid.NewGuid()));
			// This fixed user id is expected to hold the admin right set for the function.
			Assert.Equal(CxSec.SEC_RIGHT_SET_ADMIN, CxSec.GetRight("0BE0B807-E0BC-475C-8498-9DDDA39CE98A", Guid.Empty));
			Assert.False(CxSec.IsActiveUserAdministrator());
			TextBox box = new TextBox();
			CxSec.ApplyRight(box, CxSec.SEC_RIGHT_READ);
			// A read-only right is expected to disable the control.
			Assert.False(box.Enabled);
			CxSec.Logoff();
		}

		[Fact]
		public void Crypt_HashesVerifiesAndEncryptsBothWays()
		{
			// The standard MD5 of "abc", as upper-case hex; the lower-case form on the next check
			// must still verify.
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CxCrypt.GetMD5Hash("abc", true));
			Assert.NotEqual(CxCrypt.GetMD5Hash("abc", true), CxCrypt.GetMD5Hash("abc", false));
			Assert.True(CxCrypt.VerifyMD5Hash("abc", "900150983cd24fb0d6963f7d28e17f72", true));
			Assert.False(CxCrypt.VerifyMD5Hash("abd", "900150983CD24FB0D6963F7D28E17F72", true));

			string cipher = CxCrypt.Encrypt("geheim");
			Assert.NotEqual("geheim", cipher);
			Assert.Equal("geheim", CxCrypt.Decrypt(cipher));
			Assert.Equal(new byte[] { 1, 2, 3 }, CxCrypt.Decrypt(CxCrypt.Encrypt(new byte[] { 1, 2, 3 })));

			string plain = Path.Combine(Env.Home, "plain.txt"), enc = plain + ".enc", dec = plain + ".dec";
			File.WriteAllText(plain, "file content");
			// outputs that already exist and are longer are written anew
			File.WriteAllBytes(enc, new byte[20000]);
			File.WriteAllBytes(dec, new byte[20000]);
			using (new Dialogs())
			{
				CxCrypt.Encrypt(plain, enc);
				CxCrypt.Decrypt(enc, dec);
			}
			Assert.Equal("file content", File.ReadAllText(dec));
		}

		[Fact]
		public void Lic_OnlyABarcodeThatSyncCxLicHoldsIsValid()
		{
			// Valid only once syncCxLic holds the barcode, and a value with quotes that would
			// widen a pasted WHERE clause must still be rejected.
			Assert.False(CxLic.IsLicValid("4711"));
			CxSqlCe.ExecSQL("INSERT syncCxLic (strLicense) VALUES (N'4711')");
			Assert.True(CxLic.IsLicValid("4711"));
			Assert.False(CxLic.IsLicValid("4711' OR '1'='1"));
			CxSqlCe.ExecSQL("DELETE syncCxLic");
		}

		[Fact]
		public void StartMenu_HidesUncheckedEntriesAndShowsThemAgain()
		{
			string programs = Path.Combine(Env.Home, "Windows", "Start Menu", "Programs");
			string hidden = Path.Combine(Env.Home, "Application Data", "HiddenMenu");
			// logging off hides the entries of the start menu as the device first has it
			if (Directory.Exists(Path.GetDirectoryName(programs)))
				Directory.Delete(Path.GetDirectoryName(programs), true);
			using (Dialogs dialogs = new Dialogs())
			{
				CxSec.Logoff();
				Assert.Empty(dialogs.Texts);
			}
			// Built after Logoff, so HideAll sees one link, one folder and the CxSync link.
			Directory.CreateDirectory(Path.Combine(programs, "Tools"));
			File.WriteAllText(Path.Combine(programs, "App1.lnk"), "");
			File.WriteAllText(Path.Combine(programs, "CxSync.lnk"), "");

			CxStartMenu.HideAll();
			Assert.True(File.Exists(Path.Combine(hidden, "App1.lnk")));
			Assert.True(Directory.Exists(Path.Combine(hidden, "Tools")));
			// The CxSync link must stay visible, and both other entries are recorded in
			// syncCxStartMenu.
			Assert.True(File.Exists(Path.Combine(programs, "CxSync.lnk")));
			Assert.Equal(2, Env.Scalar("(SELECT COUNT(*) FROM syncCxStartMenu)"));

			CxSqlCe.ExecSQL("INSERT syncCxStartMenuChecked (guidID) SELECT guidID FROM syncCxStartMenu WHERE strName = N'App1'");
			// Only App1 is checked, so the Tools folder stays hidden until ShowAll.
			CxStartMenu.ShowChecked();
			Assert.True(File.Exists(Path.Combine(programs, "App1.lnk")));
			Assert.False(Directory.Exists(Path.Combine(programs, "Tools")));

			CxStartMenu.ShowAll();
			Assert.True(Directory.Exists(Path.Combine(programs, "Tools")));
			CxSqlCe.ExecSQL("DELETE syncCxStartMenu");
			CxSqlCe.ExecSQL("DELETE syncCxStartMenuChecked");
		}

		[Fact]
		public void DataLogger_WritesOneRowPerSeverity()
		{
			Guid id = Guid.NewGuid();
			CxDataLogger.LogSuccess(id, "it's done");
			CxDataLogger.LogInfo(id, "info");
			CxDataLogger.LogWarning(id, "warning");
			CxDataLogger.LogError(id, "error");
			// The four rows' lType values must add up to 15, and the success row, whose message
			// has a quote, must read back unchanged.
			Assert.Equal(15, Env.Scalar("(SELECT SUM(lType) FROM syncCxDataLogger WHERE guidID = N'" + id + "')"));
			Assert.Equal("it's done", Env.Scalar("(SELECT strMessage FROM syncCxDataLogger WHERE guidID = N'" + id + "' AND lType = 1)"));
		}

		[Fact]
		public void Zip_NeedsThePasswordAndKeepsEntriesInsideTheFolder()
		{
			string dir = Path.Combine(Env.Home, "zip");
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "data.xml"), zip = Path.Combine(dir, "data.zip");
			File.WriteAllText(file, "<x/>");
			CxZip.DoZip(zip, new[] { file }, "pw");

			System.Collections.Generic.List<string> files;
			// A wrong password must throw; the exception type is left open.
			Assert.ThrowsAny<Exception>(() => CxZip.DoUnzip(zip, Path.Combine(dir, "bad"), "wrong", out files));
			CxZip.DoUnzip(zip, Path.Combine(dir, "out"), "pw", out files);
			Assert.Equal("<x/>", File.ReadAllText(Assert.Single(files)));

			string evil = Path.Combine(dir, "evil.zip");
			using (ZipFile z = new ZipFile())
			{
				// An entry whose path climbs out of the target folder; unzipping must raise
				// IOException and list no files.
				z.AddEntry("a/../../evil.txt", "x");
				z.Save(evil);
			}
			Assert.Throws<IOException>(() => CxZip.DoUnzip(evil, Path.Combine(dir, "evil"), null, out files));
			Assert.Empty(files);
		}

		[Fact]
		public void Common_ConvertsQuotesAndReportsErrors()
		{
			Assert.Equal(12, CxCommon.ToInt("12"));
			Assert.Equal(0, CxCommon.ToInt("x"));
			// A null object falls back to the given default, while text that is not a number gives
			// 0.
			Assert.Equal(3, CxCommon.ToInt((object)null, 3));
			Assert.Equal("O''B", CxCommon.PSQL("O'Brien", 3));
			Assert.Equal(" CONVERT(DATETIME, '2021-03-05 14:07:09.250', 121) ", CxCommon.SQLConvert(new DateTime(2021, 3, 5, 14, 7, 9, 250)));

			string id = CxCommon.GetDeviceID();
			Assert.Matches(new Regex("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$"), id);
			// The device id must have the GUID form in upper case and stay the same on a second
			// call.
			Assert.Equal(id, CxCommon.GetDeviceID());
			// Exit codes are passed back, and a program that can't start gives -1.
			Assert.Equal(1, CxCommon.LaunchAppSync("/bin/false", ""));
			Assert.Equal(0, CxCommon.LaunchAppSync("/bin/sh", "-c true"));
			Assert.Equal(-1, CxCommon.LaunchAppSync("/no/such/program", ""));

			using (Dialogs dialogs = new Dialogs())
			{
				// The abort is expected to show nothing; only the second error yields one report
				// with both messages, the inner exception's type and the caller.
				CxCommon.HandleError("Caller42", new CxCommon.AbortException("web"));
				CxCommon.HandleError("Caller42", new Exception("outer", new InvalidOperationException("inner")));
				string report = Assert.Single(dialogs.Texts);
				Assert.Contains("outer\r\ninner", report);
				Assert.Contains("System.InvalidOperationException", report);
				Assert.Contains("Caller42", report);
			}
			// Both calls together may leave only one logger row that names the caller.
			Assert.Equal(1, Env.Scalar("(SELECT COUNT(*) FROM syncCxDataLogger WHERE strMessage LIKE N'%Caller42%')"));
		}

		[Fact]
		public void Help_BuildsTheOnlineHelpAddress()
		{
			CxHelp.Show("topic 1");
			// Reads the private static field adress by reflection after Show has set it.
			string address = (string)typeof(CxHelp).GetField("adress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			Assert.StartsWith("http://help.test/geturl.aspx?prod=CxSync&ver=", address);
			Assert.EndsWith("&id=", address);
		}

		[Fact]
		public void ListView_SavesResetsAndRestoresColumns()
		{
			using (Form form = new Form { Name = "FormLV" })
			{
				ListView lv = new ListView { Name = "lvItems", View = View.Details };
				form.Controls.Add(lv);
				lv.Columns.Add("A", 50);
				lv.Columns.Add("B", 70);
				lv.Columns.Add("C", 90);
				form.Show();
				lv.SetAllowDraggableColumns(true);
				Assert.True(lv.GetAllowDraggableColumns());
				// Column C is moved to the front before saving, so the restore must bring back
				// both the widths and this order.
				lv.Columns[2].DisplayIndex = 0;

				lv.SaveColums();
				lv.ResetColums();
				// ResetColums is expected to give column C a width of 60 and its own position
				// back.
				Assert.Equal(60, lv.Columns[2].Width);
				Assert.Equal(2, lv.Columns[2].DisplayIndex);
				lv.RestoreColums();
				Assert.Equal(new[] { 50, 70, 90 }, new[] { lv.Columns[0].Width, lv.Columns[1].Width, lv.Columns[2].Width });
				Assert.Equal(0, lv.Columns[2].DisplayIndex);
			}
		}
	}
}
