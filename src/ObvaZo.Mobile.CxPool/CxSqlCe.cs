using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Data.SqlServerCe;
using System.Data.Common;
using Microsoft.Win32;

namespace ObvaZo.Mobile.CxPool
{
    /// <summary>
    /// Klasse zum Handeln einer SQL Server CE Datenbank
    /// </summary>
    public class CxSqlCe
    {

        /// <summary>
        /// Registrierschlüssel für Verbindungsstring
        /// </summary>
        public static string REGKEY_CU_SQLCE = @"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxPool.CxSqlCE";

        /// <summary>
        /// Connection zur aktuellen Datenbank
        /// </summary>
        static string connectionString = null;

        /// <summary>
        /// voller Dateipfad zur aktuellen Datenbank
        /// </summary>
        static string fullFileDBPath = null;

        /// <summary>
        /// Aktueller Datareader;
        /// </summary>
        private SqlCeDataReader m_curReader = null;

        /// <summary>
        /// Connection of the current reader, open until CloseReader
        /// </summary>
        private SqlCeConnection m_curConn = null;

        /// <summary>
        /// Statischer Konstruktor, setzt den Datenbankpfad, bei Bedarf richtig und legt bei Bedarf die Datenbank an.
        /// </summary>
        static CxSqlCe()
        {
            try
            {
                // The type initializer runs once per application domain, so the lookup, migration
                // and creation below happen at most once per run.
                if (CxSqlCe.connectionString == null)
                {
                    string strConnection = string.Empty;

                    //Defaultverhalten, Connectionstring beim App-Start setzen und persistieren
                    //holen des Databasestring
                    object objValue = Microsoft.Win32.Registry.GetValue(CxSqlCe.REGKEY_CU_SQLCE, "DBConnection", string.Empty);
                    // Registry.GetValue returns null when the key itself is missing; the default
                    // empty string is returned only when the key exists without the value. So null
                    // means the new key has never been written.
                    if (objValue == null)
                    {
                        //neuer Schlüssel noch nicht vorhanden, holen mit alter Bezeichung
                        objValue = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxPool.CxAppConfig", "DBConnection", string.Empty);
                        // A value found under the old key is copied to the new key, so later
                        // starts read the new key directly and skip this branch.
                        if (objValue != null)
                        {
                            strConnection = objValue.ToString();
                            //holen mit alter Bezeichung klappt, nehmen
                            Microsoft.Win32.Registry.SetValue(CxSqlCe.REGKEY_CU_SQLCE, "DBConnection", strConnection);
                        }
                    }
                    else
                    {
                        strConnection = objValue.ToString();
                    }

                    bool bCreateDB = false;
                    //DB_Connection ermittelt
                    if (string.IsNullOrEmpty(strConnection))
                    {
                        // An empty or missing connection string always leads to creating a
                        // database from the configured or default path.
                        bCreateDB = true; //Pfad nicht angegeben, dann holen von CxAppConfig: "Database"
                    }
                    else
                    {
                        //vollen Pfad ermitteln
                        using (SqlCeConnection conn = new SqlCeConnection(strConnection))
                        {
                            // The connection is not opened here; Database only parses the Data
                            // Source from the string to get the file path.
                            CxSqlCe.fullFileDBPath = conn.Database;
                        }
                        //Prüfen ob die Datenbank existiert
                        if (System.IO.File.Exists(CxSqlCe.fullFileDBPath))
                        {
                            //alles OK, aktuellen Connectionstring setzen
                            CxSqlCe.connectionString = strConnection;
                        }
                        else
                        {
                            //Datenbank nicht gefunden - neu anlegen
                            bCreateDB = true;
                        }
                    }

                    if (bCreateDB)
                    {
                        //Datenbank anlegen
                        string strDBPath = CxAppConfig.GetSetting("Database");

                        // With no "Database" setting, this relative default path is used below.
                        if (string.IsNullOrEmpty(strDBPath))
                        {
                            strDBPath = "\\Application Data\\ObvaZo\\CxDatabase.sdf";
                        }

                        //Ermittelt den Ordner mit dem meisten freien Speicher für die Datenbank
                        DirectoryInfo dirInfo = new DirectoryInfo("\\");
                        // Top-level folders marked Temporary are treated as candidate storage
                        // locations for the database.
                        DirectoryInfo[] diSubDir = dirInfo.GetDirectories();
                        ulong FreeBytesAvailable = 0;
                        ulong TotalNumberOfBytes = 0;
                        ulong TotalNumberOfFreeBytes = 0;
                        ulong MaxBytesAvailable = 0;
                        string storagePath = string.Empty;

                        // The free space at the configured folder is the baseline; a storage
                        // folder must offer strictly more to be chosen. If the call fails, the
                        // baseline stays 0 and any storage with free space wins.
                        GetDiskFreeSpaceEx(Path.GetDirectoryName(strDBPath),
                            out MaxBytesAvailable,
                            out TotalNumberOfBytes,
                            out TotalNumberOfFreeBytes);

                        for (int i = 0; i < diSubDir.Length; i++)
                        {
                            if ((diSubDir[i].Attributes & FileAttributes.Temporary) == FileAttributes.Temporary)
                            {
                                GetDiskFreeSpaceEx(diSubDir[i].FullName, out FreeBytesAvailable,
                                    out TotalNumberOfBytes,
                                    out TotalNumberOfFreeBytes);
                                // Strictly greater, so with equal free space the earlier folder in
                                // GetDirectories order is kept.
                                if (FreeBytesAvailable > MaxBytesAvailable)
                                {
                                    storagePath = diSubDir[i].FullName;
                                    MaxBytesAvailable = FreeBytesAvailable;
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(storagePath))
                        {
                            // The storage folder is prefixed to the rooted path, e.g. a storage
                            // folder "\Storage Card" and "\Application
                            // Data\ObvaZo\CxDatabase.sdf" give "\Storage Card\Application
                            // Data\ObvaZo\CxDatabase.sdf".
                            strDBPath = storagePath + strDBPath;
                        }

                        // CreateDB sets connectionString and saves it to the registry, so
                        // DBConnection is usable on the next line.
                        CxSqlCe.CreateDB(strDBPath);

                        //vollen Pfad ermitteln
                        using (SqlCeConnection conn = new SqlCeConnection(CxSqlCe.DBConnection))
                        {
                            CxSqlCe.fullFileDBPath = conn.Database;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are handled inside the initializer so they do not become a
                // TypeInitializationException; connectionString and fullFileDBPath may then stay
                // null.
                CxCommon.HandleError("CxSqlCe.CxSqlCe", ex);
            }
        }

        /// <summary>
        /// Native free-space query; the three out values are the bytes available to the caller,
        /// total bytes and total free bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("CoreDLL")]
        private static extern int GetDiskFreeSpaceEx(string DirectoryName,
            out ulong lpFreeBytesAvailableToCaller,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);
        #region Statische Properties

        /// <summary>
        /// Bekommt DB_Connection String
        /// </summary>
        /// <returns></returns>
        public static string DBConnection
        {
            get { return connectionString; }
        }

        /// <summary>
        /// Bekommt den Gesamtpfad mit Dateinamen zur Connection
        /// </summary>
        public static string DBFullFilePath
        {
            get { return CxSqlCe.fullFileDBPath; }
        }

        /// <summary>
        /// Bekommt nur den Pfad zur Datenbank
        /// </summary>
        public static string DBPath
        {
            get { return Path.GetDirectoryName(CxSqlCe.DBFullFilePath); }
        }

        /// <summary>
        /// Bekommt den Namen der Datenbank
        /// </summary>
        public static string DBName
        {
            get { return Path.GetFileName(CxSqlCe.DBFullFilePath); }
        }

        /// <summary>
        /// Bekommt Auskunft ob die Datenbank existiert
        /// </summary>
        public static bool DBExists
        {
            get { return File.Exists(CxSqlCe.DBFullFilePath); }
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Gibt eine offenen Datenbankzugriff auf die CxPool-Datenbank zurück.
        /// Achtung, error wird in dieser Funktion gehandelt.
        /// </summary>
        /// <returns>offene Connectin</returns>
        public static SqlCeConnection GetOpenSqlCeConnection()
        {
            int retry = 0;
            SqlCeConnection conn = null;

            do
            {
                try
                {
                    conn = new SqlCeConnection(CxSqlCe.DBConnection);
                    conn.Open();
                }
                catch (Exception ex)
                {
                    // A connection whose Open failed is disposed and reset to null so the loop
                    // condition retries and no half-open object leaks out.
                    if (conn != null)
                    {
                        conn.Dispose();
                    }
                    conn = null;

                    SqlCeException e = ex as SqlCeException;
                    // Only native error 25035 is retried; any other failure is rethrown at once.
                    // The loop ends as soon as Open succeeds and conn stays non-null.
                    if (e != null && e.NativeError == 25035)
                    {
                        Thread.Sleep(1000);
                        retry++;
                        // Up to ten attempts about one second apart, so a caller can wait roughly
                        // ten seconds before the last exception is rethrown.
                        if (retry >= 10)
                        {
                            throw ex;
                        }
                    }
                    else
                    {
                        throw ex;
                    }
                }
            } while (conn == null);
            return conn;
        }


        /// <summary>
        /// Gibt alle Errormessagecollections zurück
        /// </summary>
        /// <param name="e">SqlCe exception</param>
        /// <returns></returns>
        public static string GetErrorMsg(SqlCeException e)
        {
            SqlCeErrorCollection errorCollection = e.Errors;
            StringBuilder errorMsg = new StringBuilder();

            foreach (SqlCeError error in errorCollection)
            {
                errorMsg.Append(" Source    : " + error.Source);
                errorMsg.Append("\r\n Error Code: " + error.HResult.ToString("X"));
                errorMsg.Append("\r\n Message   : " + error.Message);
                errorMsg.Append("\r\n Native-Err: " + error.NativeError);
                foreach (int iErrNum in error.NumericErrorParameters)
                {
                    if (iErrNum != 0)
                        errorMsg.Append("\r\n Num-Param: " + iErrNum);
                }
                foreach (string strErrVal in error.ErrorParameters)
                {
                    if (string.Empty != strErrVal)
                        errorMsg.Append("\r\n Err-Param: " + strErrVal);
                }
            }
            return errorMsg.ToString();
        }

        /// <summary>
        /// Maskiert Hochkommas für die Verwendung in einem SQL-Stringliteral
        /// </summary>
        /// <param name="value">Wert</param>
        /// <returns>maskierter Wert</returns>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion

        #region Wartungsfunktionen

        /// <summary>
        /// Erstellt eine Datenbank
        /// </summary>
        /// <param name="fileName">Voller Dateiname zur Datenbank</param>
        private static void CreateDB(string fileName)
        {
            try
            {
                //neue Datenbank erstellen
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                }

                // The connection string is set before the file check, so an existing file at this
                // path is reused instead of being recreated.
                CxSqlCe.connectionString = "Data Source=" + fileName;
                //neue Datenbank erstellen
                if (!File.Exists(fileName))
                {
                    // SqlCeEngine.CreateDatabase fails if the file already exists, hence the check
                    // above.
                    using (SqlCeEngine engine = new SqlCeEngine(CxSqlCe.DBConnection))
                    {
                        engine.CreateDatabase();
                        engine.Dispose();
                    }
                }

                //Programmzugriff setzen
                Microsoft.Win32.Registry.SetValue(CxSqlCe.REGKEY_CU_SQLCE, "DBConnection", CxSqlCe.DBConnection);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the caller cannot tell whether the file was
                // created.
                CxCommon.HandleError("CxSqlCe.CreateDB", ex);
            }
        }

        /// <summary>
        /// Kompressiert die Datenbank
        /// </summary>
        public static void CompactDB()
        {
            try
            {
                using (SqlCeEngine engine = new SqlCeEngine(CxSqlCe.DBConnection))
                {
                    // Compact with null keeps the current connection settings and compacts the
                    // file in place.
                    engine.Compact(null);
                    engine.Dispose();
                }
            }
            catch (Exception ex)
            {
                CxCommon.HandleError("CxSqlCe.CompactDB", ex);
            }
        }

        /// <summary>
        /// Verified und Repariert die Datenbank
        /// </summary>
        public static void VerifyAndRepair()
        {
            VerifyOption opt = VerifyOption.Enhanced;
            bool setWaitCursor = false;
            try
            {
                // The wait cursor is only set and later reset when it was not already shown, so a
                // caller's own wait cursor survives.
                if (!(Cursor.Current.Equals(Cursors.WaitCursor)))
                {
                    Cursor.Current = Cursors.WaitCursor;
                    setWaitCursor = true;
                }
                using (SqlCeEngine engine = new SqlCeEngine(CxSqlCe.DBConnection))
                {
                    // Repair runs only when verification fails, then verification runs again to
                    // report whether the repair worked.
                    if (!engine.Verify(opt))
                    {
                        // RecoverCorruptedRows keeps readable rows from damaged pages instead of
                        // dropping them.
                        engine.Repair(null, RepairOption.RecoverCorruptedRows);
                        if (!engine.Verify(opt))
                        {
                            CxDataLogger.LogError(new Guid("30a1ba21-6d84-481b-a5d3-6f540d228f62"), "CxSqlCe.VerifyAndRepair()DB kann nicht repariert werden!");
                            CxCommon.ShowError(ObvaZo.Mobile.CxPool.Properties.Resources.DBRepairFailed);
                        }
                        else
                        {
                            CxDataLogger.LogWarning(new Guid("673807e3-686b-44db-b8b8-3caa59249c02"), "CxSqlCe.VerifyAndRepair() DB wurde erfolgreich rapariert.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is SqlCeException)
                {
                    SqlCeException e = ex as SqlCeException;
                    // Native error 25035 is ignored here without a message; every other error is
                    // reported.
                    if (e.NativeError != 25035)
                        CxCommon.HandleError("CxSqlCe.VerifyAndRepair", ex);
                }
                else
                {
                    CxCommon.HandleError("CxSqlCe.VerifyAndRepair", ex);
                }
            }
            finally
            {
                // Resets the cursor even when an exception occurred, but only if this method
                // changed it.
                if (setWaitCursor)
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Löscht Datenbank
        /// </summary>
        public static bool DeleteDB()
        {
            bool retVal = true;
            try
            {
                // Deletes the file at the path remembered at startup; File.Delete does not throw
                // when the file does not exist.
                System.IO.File.Delete(CxSqlCe.DBFullFilePath);
            }
            catch (Exception ex)
            {
                retVal = false;
                CxCommon.HandleError("CxSqlCe.DeleteDB", ex);
            }
            return retVal;
        }



        #endregion

        /// <summary>
        /// Holt die aktuelle Anwendungsversion aus der Datenbank
        /// </summary>
        /// <param name="appName">Versionsschlüssel</param>
        /// <param name="version">Anwendungsversion</param>
        /// <returns></returns>
        public static bool GetVersion(string appName, out string version)
        {
            version = "";
            // The app name is quoted with doubled apostrophes so a name like O'Neil stays one
            // N'...' literal.
            string where = string.Format("strAppname = N'{0}'", EscapeSqlString(appName));
            object objValue = null;
            // DBLookup returns true only for a non-null, non-DBNull value, so ToString below is
            // always called on real data.
            if (CxSqlCe.DBLookup("strVersion", "CxSystem", where, out objValue))
            {
                version = objValue.ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holt die aktuelle Datenbankversion aus der Datenbank
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="DBVersion">Datenbankversion</param>
        /// <returns></returns>
        public static bool GetDBVersion(string appName, out string DBVersion)
        {
            DBVersion = "";
            string where = string.Format("strAppname = N'{0}'", EscapeSqlString(appName));
            object objValue = null;
            if (CxSqlCe.DBLookup("strDBVersion", "CxSystem", where, out objValue))
            {
                DBVersion = objValue.ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Setzt Version in Datenbank
        /// </summary>
        /// <param name="appName">Versionsschlüssel</param>
        /// <param name="DBVersion">Datenbankversion</param>
        public static void SetVersionsInDB(string appName, string DBVersion)
        {
            try
            {
                using (SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    bool isInsert = false;
                    // Existence is checked first to choose between UPDATE and INSERT; SELECT 1
                    // yields null when no row matches.
                    string sqlCmd = string.Format("SELECT 1 FROM [CxSystem] WHERE [strAppName] = N'{0}'", EscapeSqlString(appName));
                    using (SqlCeCommand cmd = new SqlCeCommand(sqlCmd, conn))
                    {
                        object objValue = cmd.ExecuteScalar();
                        isInsert = (objValue == null);
                    }

                    if (!isInsert)
                    {
                        sqlCmd = string.Format("UPDATE [CxSystem] SET [strVersion] = N'{1}', [strDBVersion] = N'{2}', [dtTimestamp] = GETDATE() \r\n\t\t\t\t\t\t\t\t\t\t\tWHERE [strAppName] = N'{0}'",
                        EscapeSqlString(appName),
                        Assembly.GetCallingAssembly().GetName().Version.ToString(),
                        EscapeSqlString(DBVersion));
                    }
                    else
                    {
                        // The embedded line breaks and tabs are only whitespace inside the SQL
                        // text.
                        sqlCmd = string.Format("INSERT INTO [CxSystem]([strAppName],[strVersion],[strDBVersion],[dtTimestamp])\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tVALUES (N'{0}',     N'{1}',      N'{2}',         GETDATE())",
                        EscapeSqlString(appName),
                        Assembly.GetCallingAssembly().GetName().Version.ToString(),
                        EscapeSqlString(DBVersion));
                    }

                    using (SqlCeCommand cmd = new SqlCeCommand(sqlCmd, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CxCommon.HandleError("CxSqlCe.SetVersionsInDB", ex);
            }
        }

        /// <summary>
        /// Named list type for parameters passed to ExecSQL and LoadReader.
        /// </summary>
        public class SqlCeParameterList : List<SqlCeParameter> { }

        /// <summary>
        /// Führt SQL aus
        /// </summary>
        /// <param name="query">SQL String</param>
        /// <param name="listSqlParam">Parameterliste</param>
        /// <returns>Anzahl der durch das Query veränderten Zeilen oder -1 bei Fehler</returns>
        public static int ExecSQL(string query, SqlCeParameterList listSqlParam)
        {
            int retVal = -1;
            try
            {
                using (SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
                    {
                        if (listSqlParam != null && listSqlParam.Count > 0)
                        {
                            foreach (SqlCeParameter param in listSqlParam)
                            {
                                // Parameters are added to this command; the same SqlCeParameter
                                // object cannot belong to two commands at once.
                                cmd.Parameters.Add(param);
                            }
                        }
                        retVal = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors yield -1, so callers must distinguish it from 0 rows affected.
                retVal = -1;
                int length = 150;
                // At most 150 characters of the query go to the log, e.g. a 400-character
                // statement is cut to its first 150.
                if (query.Length < length) length = query.Length;   //nur die ersten 150 Zeichen der SQl Anweisung wegloggen
                CxCommon.HandleError("CxSqlCe.ExecSQL", ex, query.Substring(0, length));
            }
            return retVal;
        }

        /// <summary>
        /// Führt SQL aus
        /// </summary>
        /// <param name="query">SQL String</param>
        /// <returns>Anzahl der durch das Query veränderten Zeilen oder -1 bei Fehler</returns>
        public static int ExecSQL(string query)
        {
            return CxSqlCe.ExecSQL(query, null);
        }

        /// <summary>
        /// Run a .SQL script file to update a database.
        /// </summary>
        /// <param name="sqlStreamReader"></param>
        public static void ExecScript(StreamReader sqlStreamReader)
        {
            String cmdLine = String.Empty;
            // Lines are concatenated without a separator until one ends with ";", so a statement
            // spanning lines must keep a space at line ends or words will join.
            while (sqlStreamReader.Peek() >= 0)
            {
                cmdLine += sqlStreamReader.ReadLine();
                //Cmds müssen mit einem ; beendet werden!
                if (cmdLine.EndsWith(";"))
                {
                    // Each statement runs on its own connection; a failing statement is logged by
                    // ExecSQL and the script continues with the next one.
                    ExecSQL(cmdLine);
                    cmdLine = String.Empty;
                }
            }
        }

        /// <summary>
        /// Run a .SQL script file to update a database.
        /// </summary>
        /// <param name="scriptName"></param>
        public static void ExecScript(string scriptName)
        {
            // Relative script names resolve against the application folder.
            string scriptPath = Path.Combine(CxAppConfig.AppPath, scriptName);
            using (StreamReader sqlStreamReader = new StreamReader(scriptPath, true))
                ExecScript(sqlStreamReader);
        }

        /// <summary>
        /// Run a .SQL script file to update a database.
        /// </summary>
        /// <param name="sqlStream"></param>
        public static void ExecScriptFromStream(Stream sqlStream)
        {
            // Disposing the reader closes the stream too.
            using (StreamReader sqlStreamReader = new StreamReader(sqlStream))
                ExecScript(sqlStreamReader);
        }

        /// <summary>
        /// Run a .SQL script resource to update a database.
        /// </summary>
        /// <param name="resource">resource name to a .sql script</param>
        public static void ExecResourceScript(string resource)
        {
            // GetCallingAssembly picks the resources of the caller, so the resource name must be
            // the full manifest name in the caller's assembly.
            Assembly currentAssembly = System.Reflection.Assembly.GetCallingAssembly();
            Stream scriptStream = currentAssembly.GetManifestResourceStream(resource);
            ExecScriptFromStream(scriptStream);
        }

        /// <summary>
        /// Führt ein SQL (Select) mit einem Rückgabewert aus.
        /// </summary>
        /// <param name="select">z.B. Ausdruck nach Select</param>
        /// <param name="from">z.b. Ausdruck nach from</param>
        /// <param name="where">z.b. Ausdruck nach where</param>
        /// <param name="objData">Das Object aus der Datenbank(DBNull falls kein Werrt vorhanden ist!)</param>
        /// <returns>Ergebnis  : true  - Daten obj gefüllt und valid
        ///                     false - Daten konnten nicht gelesen werden aufgetreten oder nicht existiert, DBNull falls Wert vorhanden aber NULL
        /// </returns>
        /// <returns></returns>
        public static bool DBLookup(string select, string from, string where, out Object objData)
        {
            bool retVal = true;
            objData = null;
            string query = "";
            try
            {
                if (string.IsNullOrEmpty(where))
                {
                    // select, from and where are inserted verbatim; callers must quote any values
                    // they embed themselves.
                    query = String.Format("SELECT {0} AS MyValue FROM {1}", select, from);
                }
                else
                {
                    // The where clause is wrapped in parentheses so OR conditions inside it stay
                    // grouped.
                    query = String.Format("SELECT {0} AS MyValue FROM {1} WHERE ({2})", select, from, where);
                }

                using (SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
                    {
                        // ExecuteScalar returns null when no row matched and DBNull when the first
                        // column is NULL; both give false.
                        objData = cmd.ExecuteScalar();
                        if (objData != null)
                        {
                            retVal = !(objData.Equals(System.DBNull.Value));
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                int length = 150;
                if (query.Length < length) length = query.Length;   //nur die ersten 150 Zeichen der SQl Anweisung wegloggen
                // The query is built before the try body can fail, so it is the statement logged;
                // if formatting failed it is still empty and the log text is empty.
                CxCommon.HandleError("CxSqlCe.DBLookup", ex, query.Substring(0, length));
            }
            return retVal;
        }

        /// <summary>
        /// Prüft ob eine Tabelle tableName in der Datenbank existiert
        /// </summary>
        /// <param name="tableName">Tabellenname</param>
        /// <returns>true - Tabelle existiert in der Datenbank
        /// false - Tabelle existiert nicht oder ein Fehler ist aufgetreten, siehe Log
        /// </returns>
        public static bool CheckIfTableExists(string tableName)
        {
            bool retVal = false;
            try
            {
                // An empty table name is reported through HandleError and yields false rather than
                // reaching the caller as an exception.
                if (String.IsNullOrEmpty(tableName))
                {
                    throw new ArgumentException("Invalid argument", "tableName");
                }

                object objTableName;
                // TABLE_TYPE N'TABLE' limits the match to user tables in the SQL Server Compact
                // schema view.
                string where = string.Format("(TABLE_TYPE = N'TABLE') AND (TABLE_NAME = N'{0}')", EscapeSqlString(tableName));
                if (DBLookup("TABLE_NAME", "INFORMATION_SCHEMA.TABLES", where, out objTableName))
                {
                    //Prüfen ob wir die gewünschte Tabelle gefunden haben
                    if (tableName.Equals(objTableName.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                CxCommon.HandleError("CxSqlCe.CheckIfTableExists", ex);
            }
            return retVal;
        }

        #region DBReader Functions



        /// <summary>
        /// Erzeugt einen Reader
        /// Wichtig!!
        /// 1.Reader muss immer am Schluss geschlossen werden mit <see cref="CloseReader"/>
        /// 2.Das erste feld muss immer einen eindeutigen Schlüssel enthalten, für update-Opertionen
        /// </summary>
        /// <param name="select">Selectanweisung</param>
        /// <param name="listSqlParam">Parameterliste</param>
        public void LoadReader(string select, SqlCeParameterList listSqlParam)
        {
            // Any reader from an earlier call is closed before a new one replaces it.
            this.CloseReader();
            SqlCeConnection conn = m_curConn = CxSqlCe.GetOpenSqlCeConnection();
            {
                using (SqlCeCommand cmd = new SqlCeCommand(select, conn))
                {
                    if (listSqlParam != null && listSqlParam.Count > 0)
                    {
                        foreach (SqlCeParameter param in listSqlParam)
                        {
                            cmd.Parameters.Add(param);
                        }
                    }
                    // The reader is kept in the instance field; only one reader per instance is
                    // held at a time.
                    m_curReader = cmd.ExecuteReader();
                    if (m_curReader.IsClosed)
                    {
                        throw (new Exception("CxSqlCe.LoadReader(): Reader is closed!"));
                    }
                }
            }
        }

        /// <summary>
        /// Schließt den aktuellen Datenreader
        /// </summary>
        public void CloseReader()
        {
            if (m_curReader != null && !m_curReader.IsClosed)
            {
                m_curReader.Close();
            }
            if (m_curConn != null)
            {
                m_curConn.Close();
                m_curConn = null;
            }
        }

        /// <summary>
        /// Positioniert den Datenreader zum nächsten Satz
        /// </summary>
        /// <returns>true - möglich</returns>
        public bool ReaderNext()
        {
            // Must be called before the first Read* call, since the reader starts before the first
            // row.
            return m_curReader.Read();
        }

        /// <summary>
        /// Liest aktuellen Spaltenwert vom Datenreader
        /// </summary>
        /// <param name="colName">Spaltenname</param>
        /// <returns>
        /// null falls Satz oder Feld nicht gelesen werden kann, sonst Inhalt des Feldes
        /// </returns>
        public object ReadAsObject(string colName)
        {
            // GetOrdinal is outside the try, so an unknown column name throws, while a failed read
            // of a known column returns null.
            int iOrd = m_curReader.GetOrdinal(colName);
            try
            {
                return m_curReader.GetValue(iOrd);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Liest aktuellen Spaltenwert 'as is' vom Datenreader
        /// </summary>
        /// <param name="iOrd">Column Ordinal</param>
        /// <returns>Wert Object als Object, dieSpalt zutreffend</returns>
        public object ReadAsObject(int iOrd)
        {
            // No conversion or error handling; NULL comes back as DBNull and a bad ordinal throws.
            return m_curReader.GetValue(iOrd);
        }

        /// <summary>
        /// Liest aktuellen Spaltenwert 'as int' vom Datenreader
        /// </summary>
        /// <param name="colName">Spaltenname</param>
        /// <returns>0 falls Satz/Feld nicht gelesen werden kann, sonst Inhalt des Feldes</returns>
        public int ReadAsInt(string colName)
        {
            // An unknown column throws; a NULL or wrongly typed value returns 0.
            int iOrd = m_curReader.GetOrdinal(colName);
            try
            {
                return m_curReader.GetInt32(iOrd);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Liest aktuellen Spaltenwert 'as long' vom Datenreader
        /// </summary>
        /// <param name="colName">Spaltenname</param>
        /// <returns>0 falls Satz/Feld nicht gelesen werden kann, sonst Inhalt des Feldes</returns>
        public long ReadAsLong(string colName)
        {
            // Unlike the other instance readers, GetOrdinal is inside the try here, so an unknown
            // column also yields 0.
            try
            {
                int iOrd = m_curReader.GetOrdinal(colName);
                return m_curReader.GetInt64(iOrd);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Liest aktuellen Spaltenwert 'as string' vom Datenreader
        /// </summary>
        /// <param name="colName">Spaltenname</param>
        /// <returns>string.Empty falls Satz/Feld nicht gelesen werden kann, sonst Inhalt des Feldes</returns>
        public string ReadAsString(string colName)
        {
            // An unknown column throws; a NULL or non-string value returns an empty string.
            int iOrd = m_curReader.GetOrdinal(colName);
            try
            {
                return m_curReader.GetString(iOrd);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Liest aktuellen Spaltenwert 'as boolean' vom Datenreader
        /// </summary>
        /// <param name="colName">Spaltenname</param>
        /// <returns>false falls Zeile  oder Feld nicht gelesen werden kann, sonst Inhalt des Feldes</returns>
        public bool ReadAsBool(string colName)
        {
            // An unknown column throws; a NULL or non-boolean value returns false.
            int iOrd = m_curReader.GetOrdinal(colName);
            try
            {
                return m_curReader.GetBoolean(iOrd);
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Liest aktuellen Spaltenwert 'as Datetime' vom Datenreader
        /// </summary>
        /// <param name="colName">Spaltenname</param>
        /// <returns>DateTime.MinValue falls Zeile/Feld nicht gelesen werden kann, sonst Inhalt des Feldes</returns>
        public DateTime ReadAsDateTime(string colName)
        {
            // An unknown column throws; a NULL or non-date value returns DateTime.MinValue.
            int iOrd = m_curReader.GetOrdinal(colName);
            try
            {
                return m_curReader.GetDateTime(iOrd);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Prüft ob DBNull in einem Feld, sprich null in der Datenbank,
        /// für den ersten Datensatz und den übergebenen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        /// <returns>true - Feld DBNull</returns>
        public static bool IsDBNull(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            return sqlCeDataReader.IsDBNull(iOrd);
        }

        /// <summary>
        /// Liest den Datenbankwert 'as int' für den ersten Datensatz.
        /// Richt sich nach dem übergebenen Datenreader und dessen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        public static int ReadAsInt(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            // These static readers map only NULL to a default; a type mismatch still throws.
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            if (!sqlCeDataReader.IsDBNull(iOrd))
            {
                return sqlCeDataReader.GetInt32(iOrd);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Liest den Datenbankwert 'as long' für den ersten Datensatz.
        /// Richt sich nach dem übergebenen Datenreader und dessen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        public static long ReadAsLong(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            if (!sqlCeDataReader.IsDBNull(iOrd))
            {
                return sqlCeDataReader.GetInt64(iOrd);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Liest den Datenbankwert 'as string' für den ersten Datensatz.
        /// Richt sich nach dem übergebenen Datenreader und dessen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        public static string ReadAsString(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            if (!sqlCeDataReader.IsDBNull(iOrd))
            {
                return sqlCeDataReader.GetString(iOrd);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Liest den Datenbankwert 'as boolean' für den ersten Datensatz.
        /// Richt sich nach dem übergebenen Datenreader und dessen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        public static bool ReadAsBool(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            if (!sqlCeDataReader.IsDBNull(iOrd))
            {
                return sqlCeDataReader.GetBoolean(iOrd);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Liest den Datenbankwert 'as DateTime' für den ersten Datensatz.
        /// Richt sich nach dem übergebenen Datenreader und dessen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        public static DateTime ReadAsDateTime(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            if (!sqlCeDataReader.IsDBNull(iOrd))
            {
                return sqlCeDataReader.GetDateTime(iOrd);
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Liest den Datenbankwert 'as double' für den ersten Datensatz.
        /// Richt sich nach dem übergebenen Datenreader und dessen Spaltennamen.
        /// </summary>
        /// <param name="sqlCeDataReader">SqlCeDataReader</param>
        /// <param name="strColName">Spaltenname</param>
        public static double ReadAsDouble(SqlCeDataReader sqlCeDataReader, string strColName)
        {
            int iOrd = sqlCeDataReader.GetOrdinal(strColName);
            if (!sqlCeDataReader.IsDBNull(iOrd))
            {
                // GetDouble requires a float column; other numeric types throw instead of being
                // converted.
                return sqlCeDataReader.GetDouble(iOrd);
            }
            else
            {
                return 0.0;
            }
        }





        #endregion

    }
}
