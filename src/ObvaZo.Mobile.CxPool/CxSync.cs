/*
 * Registers SQL Server Compact tables for export or import by keeping one row per table in the
 * CxSyncExport or CxSyncImport settings tables and by enabling or disabling SqlCeChangeTracking to
 * match. Export tables get primary-key change tracking, and import tables have any tracking
 * removed. The reinitialize methods zero a table's file index and sync markers. CleanupTable
 * deletes exported rows once a newer acknowledgement for the same file exists. Except for
 * Synchronize, which only writes a registry value, each public method catches every exception and
 * passes it to CxCommon.HandleError, so callers never see a throw.
 */
using System;
using System.Windows.Forms;
using Ionic.Zip;
using System.Data.SqlServerCe;
using Microsoft.Win32;

namespace ObvaZo.Mobile.CxPool
{
    public class CxSync
    {
        /// <summary>
        /// Current-user registry key under which Synchronize sets the "synchronizeNow" value.
        /// </summary>
        public const string REGKEY_CU_SYNC = @"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxSync";

        /// <summary>
        /// Escape a value for use inside a SQL string literal
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubling each single quote keeps the value inside the N'...' literals used below, so
            // a'b becomes a''b. A null input returns null, which string.Format renders as empty
            // text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Enable a table for Export
        /// </summary>
        /// <param name="tableName">Name of table to export</param>
        /// <param name="version">Version</param>
        /// <param name="newTrackingOptions">Options for snapshot tracking</param>
        /// <param name="order">Sort order, lower number is first to export</param>
        /// <param name="autoCleanup">Auto cleanup after successful syncronization</param>
        public static void AddExportTable(string tableName, string version, TrackingOptions newTrackingOptions, int order, bool autoCleanup)
        {
            // Validation failures are thrown only to be caught by the handler at the end, so bad
            // input is reported through CxCommon.HandleError and nothing is added or changed.
            try
            {
                //Check input
                if(string.IsNullOrEmpty(tableName)) throw new System.ArgumentException("Invalid argument", "tableName");
                if(string.IsNullOrEmpty(version))throw new System.ArgumentException("Invalid argument", "version");
                if(order<0)throw new System.ArgumentException("Invalid argument", "order");
                // Auto cleanup is accepted only when the tracking options are exactly Insert. Any
                // other option set is rejected, even one that includes Insert.
                if(autoCleanup && newTrackingOptions!=TrackingOptions.Insert) throw new System.ArgumentException("Invalid argument", "autoCleanup and newTrackingOptions <> Insert only");
                // The table must already exist before tracking or settings are touched. A missing
                // table aborts the call before a connection is opened.
                if(!CxSqlCe.CheckIfTableExists(tableName))throw new System.Exception(String.Format("Table '{0}' does not exist!", tableName));

                using(var conn=CxSqlCe.GetOpenSqlCeConnection())
                {
                    var ct = new SqlCeChangeTracking(conn);
                    TrackingOptions currentTrackingOptions;
                    var hasChangeTracking = ct.GetTrackingOptions(tableName, out currentTrackingOptions);
                    // A table without tracking gets it with the requested options. A table whose
                    // options already match is left as it is, so a repeated call with the same
                    // options keeps its tracking.
                    if(!hasChangeTracking)
                    {
                        ct.EnableTracking(tableName, TrackingKeyType.PrimaryKey, newTrackingOptions);
                    }
                    else if(currentTrackingOptions!=newTrackingOptions)
                    {
                        //Remove existing Change Tracking
                        ct.DisableTracking(tableName);
                        // When the options differ, they are replaced by disabling tracking and
                        // enabling it again with the new options.
                        ct.EnableTracking(tableName, TrackingKeyType.PrimaryKey, newTrackingOptions);
                    }

                    currentTrackingOptions = 0;
                    hasChangeTracking = ct.GetTrackingOptions(tableName, out currentTrackingOptions);

                    //Update cxSyncExport settings
                    CxSqlCe.ExecSQL(string.Format(@"UPDATE CxSyncExport SET dtLastFullFile = convert(datetime,0) 
													WHERE (strTableName = N'{0}'
														AND NOT EXISTS (SELECT 1 
																				FROM CxSyncExport 
																				WHERE (strTableName = N'{0}') AND (strVersion = N'{1}')))",
                                               EscapeSql(tableName), EscapeSql(version)));
                    // This runs after the dtLastFullFile reset above, which fires only when an
                    // existing row has a different version. Once this statement writes the new
                    // version, that check could no longer see the change. For example, a table
                    // registered with version 1 and re-added with version 2 first gets its last
                    // full file date zeroed and then gets version 2.
                    CxSqlCe.ExecSQL(string.Format(@"UPDATE CxSyncExport SET lOrder = {0}, strVersion = N'{3}', fAutoCleanup = {1} 
													WHERE (strTableName = N'{2}')",
                                               order, Convert.ToInt16(autoCleanup), EscapeSql(tableName), EscapeSql(version)));
                    // Insert only when no row exists for the table yet. A new row starts with file
                    // index 0 and a zero timestamp, and an existing row is left to the update
                    // above.
                    CxSqlCe.ExecSQL(string.Format(@"INSERT CxSyncExport(strTableName, lOrder, strVersion, llFileIndex, fAutoCleanup, dtTimestamp) 
													SELECT N'{2}', {0}, N'{3}', 0, {1}, convert(datetime,0) 
													WHERE NOT EXISTS (	SELECT 1 
																				FROM CxSyncExport 
																				WHERE (strTableName = N'{2}'))",
                                               order, Convert.ToInt16(autoCleanup), EscapeSql(tableName), EscapeSql(version)));
                }
            }
            catch (Exception e) { CxCommon.HandleError("CxSync.AddExportTable", e); }
        }

        /// <summary>
        /// Enable a table for Import
        /// </summary>
        /// <param name="tableName">Name of table to import</param>
        /// <param name="version">Version</param>
        /// <param name="order">Sort order, lower number is first to import</param>
        public static void AddImportTable(string tableName, string version, int order)
        {
            // Same pattern as AddExportTable: validation errors go to the catch block, and the
            // table must exist.
            try
            {
                //Check input
                if(string.IsNullOrEmpty(tableName))throw new System.ArgumentException("Invalid argument", "tableName");
                if(string.IsNullOrEmpty(version))throw new System.ArgumentException("Invalid argument", "version");
                if(order<0)throw new System.ArgumentException("Invalid argument", "order");
                if(!CxSqlCe.CheckIfTableExists(tableName))throw new System.Exception(String.Format("Table '{0}' does not exist!", tableName));

                using(var conn=CxSqlCe.GetOpenSqlCeConnection())
                {
                    var ct = new SqlCeChangeTracking(conn);
                    TrackingOptions currentTrackingOptions;
                    var hasChangeTracking = ct.GetTrackingOptions(tableName, out currentTrackingOptions);
                    // Import tables carry no change tracking, so any tracking left from an earlier
                    // export registration is removed.
                    if(hasChangeTracking)
                    {
                        //Remove existing Change Tracking
                        ct.DisableTracking(tableName);
                    }

                    //Update cxSyncImport settings
                    CxSqlCe.ExecSQL(string.Format(@"UPDATE CxSyncImport 
													SET lOrder = {0}, strVersion = N'{2}' WHERE (strTableName = N'{1}')",
                                       order, EscapeSql(tableName), EscapeSql(version)));
                    // The update above covers an already registered table. This insert adds the
                    // row only when none exists, starting with a zero file index, gateway id and
                    // timestamp.
                    CxSqlCe.ExecSQL(string.Format(@"INSERT CxSyncImport(strTableName, lOrder, strVersion, llFileIndex, llGatewayID, dtTimestamp)
													SELECT N'{1}', {0}, N'{2}', 0, 0, convert(datetime,0) 
													WHERE NOT EXISTS (	SELECT * 
																				FROM CxSyncImport 
																				WHERE (strTableName = N'{1}'))",
                                               order, EscapeSql(tableName), EscapeSql(version)));
                }

            }
            catch (Exception e) { CxCommon.HandleError("CxSync.AddImportTable", e); }
        }

        /// <summary>
        /// Remove tracking and change tracking for the table
        /// </summary>
        /// <param name="tableName">Name of table</param>
        public static void RemoveTable(string tableName)
        {
            // Unlike the Add methods, this does not check that the table exists, so names with
            // only settings rows left can still be removed.
            try
            {
                //Check input
                if(string.IsNullOrEmpty(tableName))throw new System.ArgumentException("Invalid argument", "tableName");

                using(var conn=CxSqlCe.GetOpenSqlCeConnection())
                {
                    var ct = new SqlCeChangeTracking(conn);
                    TrackingOptions currentTrackingOptions;
                    // Import tables carry no change tracking, and disabling absent tracking throws.
                    if(ct.GetTrackingOptions(tableName, out currentTrackingOptions))
                        ct.DisableTracking(tableName);

                    //Remove row from Tracking tables
                    CxSqlCe.ExecSQL(string.Format("DELETE CxSyncImport WHERE (strTableName = N'{0}')", EscapeSql(tableName)));
                    // Rows are deleted from both settings tables and both ack tables whatever way
                    // the table was registered. A table with no rows in some of them is not an
                    // error.
                    CxSqlCe.ExecSQL(string.Format("DELETE CxSyncExport WHERE (strTableName = N'{0}')", EscapeSql(tableName)));
                    CxSqlCe.ExecSQL(string.Format("DELETE syncCxAck_t WHERE (strTableName = N'{0}')", EscapeSql(tableName)));
                    CxSqlCe.ExecSQL(string.Format("DELETE syncCxAck_s WHERE (strTableName = N'{0}')", EscapeSql(tableName)));
                }
            }
            catch (Exception e) { CxCommon.HandleError("CxSync.RemoveTable", e); }
        }

        /// <summary>
        /// Reinitialize the initialization of GatewayId at next syncronization
        /// </summary>
        public static void ReinitializeExport()
        {
            // An empty name selects every registered export table.
            ReinitializeExport(string.Empty);
        }
        /// <summary>
        /// Reinitialize the initialization of GatewayId at next syncronization
        /// </summary>
        /// <param name="tableName">Name of table, empty for all tables</param>
        public static void ReinitializeExport(string tableName)
        {
            try
            {
                using(CxSqlCe.GetOpenSqlCeConnection())
                {
                    // Only the exact empty string means all tables. A null name falls through to
                    // the filtered update, where it formats as an empty name.
                    if(tableName==string.Empty)
                    {
                        // Zeroes the file index, last sync version, change count and both
                        // timestamps on every export row.
                        CxSqlCe.ExecSQL("UPDATE CxSyncExport SET llFileIndex = 0, llLastSyncVersion = 0, lChangeCount = 0, dtLastFullFile = convert(datetime,0), dtTimestamp = convert(datetime,0)");
                    }
                    else
                    {
                        CxSqlCe.ExecSQL(string.Format(@"UPDATE CxSyncExport SET llFileIndex = 0, llLastSyncVersion = 0, lChangeCount = 0, dtLastFullFile = convert(datetime,0), dtTimestamp = convert(datetime,0)
														WHERE (strTableName = N'{0}')", EscapeSql(tableName)));
                    }
                }
            }
            catch (Exception e) { CxCommon.HandleError("CxSync.ReinitializeExport", e); }
        }

        /// <summary>
        /// Reinitialize the initialization of gatawayId at next syncronization
        /// </summary>
        public static void ReinitializeImport()
        {
            // An empty name selects every registered import table.
            ReinitializeImport(string.Empty);
        }
        /// <summary>
        /// Reinitialize the initialization of gatawayId at next syncronization
        /// </summary>
        /// <param name="tableName">Name of table, empty for all tables</param>
        public static void ReinitializeImport(string tableName)
        {
            try
            {
                using(CxSqlCe.GetOpenSqlCeConnection())
                {
                    // As in ReinitializeExport, only string.Empty selects all rows, and null
                    // becomes an empty name in the filter.
                    if(tableName==string.Empty)
                    {
                        CxSqlCe.ExecSQL("UPDATE CxSyncImport SET llFileIndex = 0, llGatewayID = 0, dtTimestamp = convert(datetime,0)");
                    }
                    else
                    {
                        CxSqlCe.ExecSQL(string.Format(@"UPDATE CxSyncImport SET llFileIndex = 0, llGatewayID = 0, dtTimestamp = convert(datetime,0)
														WHERE (strTableName = N'{0}')", EscapeSql(tableName)));
                    }
                }
            }
            catch (Exception e) { CxCommon.HandleError("CxSync.ReinitializeImport", e); }
        }

        /// <summary>
        /// Cleanup after sync
        /// </summary>
        /// <param name="tableName">Name of table</param>
        public static void CleanupTable(string tableName)
        {
            try
            {
                //Check input
                if(string.IsNullOrEmpty(tableName)) throw new System.ArgumentException("Invalid argument", "tableName");

                using(var conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    // Pairs each pending acknowledgement for this table with the ack row for the
                    // same table and file index, keeping only pairs where the ack is newer, oldest
                    // ack first.
                    string sql = @"SELECT p.llFromSyncVersion, p.llToSyncVersion, p.lCxSyncPendingAckID, ack.llFileIndex 
												FROM CxSyncPendingAck p JOIN CxSyncExport e ON p.lCxSyncExportID = e.lCxSyncExportID
												JOIN syncCxAck_t ack ON e.strTableName = ack.strTableName AND p.llFileIndex = ack.llFileIndex
												WHERE p.dtTimestamp < ack.dtTimestamp AND e.strTableName = @tableName
												ORDER BY ack.dtTimestamp";
                    using(SqlCeCommand cmd = new SqlCeCommand(sql, conn))
                    {
                        // The table name is passed as a parameter here, while the statements in
                        // the loop embed it as literal text.
                        cmd.Parameters.AddWithValue("@tableName", tableName);
                        SqlCeDataReader reader = cmd.ExecuteReader();
                        // For each pair, rows whose __sysChangeTxBsn lies in the inclusive range
                        // are deleted. For example, llFrom 100 and llTo 120 remove rows stamped
                        // 100 through 120. Then the ack row and the pending-ack row are removed so
                        // the pair is not processed again.
                        while(reader.Read())
                        {
                            // The casts require bigint columns for the versions and file index and
                            // an int for the id. Any other type throws InvalidCastException, which
                            // goes to HandleError.
                            long llFrom = (long)reader["llFromSyncVersion"];
                            long llTo = (long)reader["llToSyncVersion"];
                            long fileIdx = (long)reader["llFileIndex"];
                            int pendingAckID = (int)reader["lCxSyncPendingAckID"];

                            //Remove rows exported with sync
                            CxSqlCe.ExecSQL(string.Format(@"DELETE [{0}] WHERE __sysChangeTxBsn >= {1} AND __sysChangeTxBsn <= {2}",
                                                           tableName.Replace("]", "]]"), llFrom, llTo));

                            //Remove rows received from Ack
                            CxSqlCe.ExecSQL(string.Format("DELETE syncCxAck_t WHERE strTableName = N'{0}' AND llFileIndex = {1}", EscapeSql(tableName), fileIdx));
                            //Remove handled pending ack
                            CxSqlCe.ExecSQL(string.Format("DELETE CxSyncPendingAck WHERE lCxSyncPendingAckID = {0} ", pendingAckID));
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { CxCommon.HandleError("CxSync.CleanupTable", e); }
        }

        /// <summary>
        /// Start syncronization
        /// </summary>
        public static void Synchronize()
        {
            //Trigger event
            Registry.SetValue(REGKEY_CU_SYNC, "synchronizeNow", true);
        }
    }
}
