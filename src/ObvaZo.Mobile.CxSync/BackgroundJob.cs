/*
 * Runs a worker thread that keeps a local SQL Server CE database in step with a gateway: it
 * uploads changed rows of the configured export tables as XML packages, downloads import XML files
 * and cab files and applies them, and then trims the sync bookkeeping tables.
 * BackgroundJobProcessing ticks once per second and decides when to call DoSynchronize: on the
 * mandat interval, on SynchronizeNow, or when another process sets a registry flag. DoSynchronize
 * runs the export, import and cleanup stages in that order. Exports go through ExportTableChanges
 * and ExportXML. Imports go through ImportTableChanges, ImportXML, the Create*Query builders and
 * PrepareSQLDataValue. The UI thread and the worker share plain bool fields (synchronizeNow,
 * synchronizeStop, backgroundJobDone), and Start must run before SyncStatus is read because Start
 * creates downloadedCabNames.
 */
using System;
using System.Threading;

using Microsoft.Win32;
using System.Globalization;
using ObvaZo.Mobile.CxPool;

namespace ObvaZo.Mobile.CxSync
{
    /// <summary>
    /// Owns one worker thread and the sync state that thread reports; every progress and status
    /// call made from that thread goes to the MainForm given to the constructor.
    /// </summary>
    public class BackgroundJob
    {
        /// <summary>
        /// Values returned by SyncStatus; the getter checks them in a fixed order, so Pending wins
        /// over InstallPending, which wins over Failed, then NoConnection, then Ready.
        /// </summary>
        public enum ESyncStatus
        {
            Ready,
            NoConnection,
            Pending,
            InstallPending,
            Failed
        }

        /// <summary>
        /// Set to true by the worker thread itself when it enters BackgroundJobProcessing and set
        /// back to false when the loop ends; Start and Stop only read it.
        /// </summary>
        private bool backgroundJobRunning = false;
        /// <summary>
        /// Set by Stop; the loop tests it once per tick, and DoSynchronize tests it only on entry,
        /// so a run that has already begun is not cut short by it.
        /// </summary>
        private bool backgroundJobDone = false;
        /// <summary>
        /// True only while DoSynchronize is running; StopSynchronize does nothing when it is false,
        /// and SyncStatus reports Pending while it is true.
        /// </summary>
        private bool synchronizePending = false;
        /// <summary>
        /// Tested before each export table, each import table and file, each row read in the export
        /// and import loops, and the ack reinitialize loop; DoSynchronize clears it at both its
        /// start and its end.
        /// </summary>
        private bool synchronizeStop = false;
        /// <summary>
        /// Set when a run ends in an exception other than an AbortException with hint "web";
        /// cleared at the start of the next run.
        /// </summary>
        private bool synchronizeFailed = false;
        /// <summary>
        /// One-shot request consumed by the worker loop; it can be set by the UI through
        /// SynchronizeNow or by the registry value polled every tick.
        /// </summary>
        private bool synchronizeNow = false;
        /// <summary>
        /// Refreshed by every CheckConnection call in the loop, and also cleared by DoSynchronize
        /// when a run aborts with hint "web", so the loop can see that a sync lost the gateway.
        /// </summary>
        private bool gatewayConnectionValid = false;
        /// <summary>
        /// The import and export dates are loaded by ReadLastImportExportDate; DateTime.MinValue
        /// stands for no date known.
        /// </summary>
        private DateTime lastImportDate = DateTime.MinValue;
        private DateTime lastExportDate = DateTime.MinValue;
        /// <summary>
        /// Changes only when a DoSynchronize run reaches its final step without an exception.
        /// </summary>
        private DateTime lastSyncDate = DateTime.MinValue;
        private MainForm mainForm = null;
        private Thread backgroundJobThread = null;
        /// <summary>
        /// Static, so every instance shares the same client; Start replaces it on each call.
        /// </summary>
        static GatewayClient gatewayClient = null;
        /// <summary>
        /// Its Interval is counted in minutes by the loop (one syncTimeCounter step per 60 ticks);
        /// an Interval of zero or less turns off periodic syncs.
        /// </summary>
        public MandatConfigData mandatConfigData = null;
        /// <summary>
        /// Reset at the start of every run and set by ImportCabXML; it is passed to the last status
        /// refresh of the run.
        /// </summary>
        private bool cabFileDownloaded = false;
        /// <summary>
        /// Gets a name each time ImportCabXML writes a cab file; as long as it holds any entry,
        /// SyncStatus reports InstallPending. It is also handed to GatewayData for each import.
        /// </summary>
        public System.Collections.ArrayList downloadedCabNames = null;

        #region BackgroundJob INTERFACE

        /// <summary>
        /// Only stores the form; no thread is started until Start is called.
        /// </summary>
        public BackgroundJob(MainForm form)
        {
            mainForm = form;
        }

        public void Start()
        {
            // The list, the config and the gateway client are created again on every call, before
            // the running check, so a second Start replaces the objects that an already running
            // loop reads.
            downloadedCabNames = new System.Collections.ArrayList();
            mandatConfigData = new MandatConfigData();
            gatewayClient = new GatewayClient(mandatConfigData);

            // The running flag is set inside the new thread, not here.
            if (!backgroundJobRunning)
            {
                this.backgroundJobThread = new Thread(new ThreadStart(BackgroundJobProcessing));
                // A background thread does not keep the process alive when the application exits.
                this.backgroundJobThread.IsBackground = true;
                this.backgroundJobThread.Start();
            }
        }

        /// <summary>
        /// Waits for the worker to finish. Because DoSynchronize checks backgroundJobDone only on
        /// entry, Join can block until a sync that is in progress has completed.
        /// </summary>
        public void Stop()
        {
            if (backgroundJobRunning)
            {
                // The loop sees this flag at its next one-second tick and leaves.
                backgroundJobDone = true;
                Thread.Sleep(100);
                this.backgroundJobThread.Join();
            }
        }

        public void StopSynchronize()
        {
            // A request made while no sync is running is dropped, because DoSynchronize clears
            // synchronizeStop at its start anyway.
            if (synchronizePending)
                synchronizeStop = true;
        }

        /// <summary>
        /// Trigger immediate attempt to synchronize.
        /// </summary>
        public void SynchronizeNow()
        {
            // The worker picks this up at its next tick, at most about one second later.
            synchronizeNow = true;
        }

        #endregion

        #region BackgroundJob INTERNALS

        //
        // This is the background job procedure.
        // It checks redgularly if the GateWay connection is available.
        // It also triggers a sync up, when the configured interval is reached OR
        // when the 'SynchronizeNow' flag is set (user interface).
        //
        private void BackgroundJobProcessing()
        {
            // Counts one-second ticks since the last successful sync; multiples of 60 mark whole
            // minutes, and multiples of 10 trigger status refreshes.
            int checkConnectionTime = 0;
            // Counts minutes toward mandatConfigData.Interval; it is reset after a successful
            // sync.
            int syncTimeCounter = 0;

            backgroundJobRunning = true;
            // Setting in minutes, default 5; it sets how often a connection that is already valid
            // is checked again.
            int connectionIntervallInMinutes = CxPool.CxAppConfig.GetSettingAsInt("CheckConnectionIntervall [min]", 5);

            // Loads the import and export dates so that the first status refreshes can show them.
            ReadLastImportExportDate();

            // First connection check, made before the first tick so the status page shows the real
            // state straight away.
            gatewayConnectionValid = gatewayClient.CheckConnection();

            while (!backgroundJobDone)
            {

                // Every interval in this loop is counted in these ticks of about one second.
                Thread.Sleep(1000);
                checkConnectionTime++;

                // Another process (CabInstaller) can also set this flag
                // to force a synchronize, so we poll this value here:
                object value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxSync",
                    "synchronizeNow", false);
                // A missing value or false does nothing; a true value is reset to false before the
                // sync is requested, so each request from the other process is used once.
                if (value != null && Convert.ToBoolean(value))
                {
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxSync", "synchronizeNow", false);
                    synchronizeNow = true;
                }

            
                // Immediate sync path. If the connection check fails, the counters are left alone
                // and control falls through to the periodic checks in the same tick.
                if (synchronizeNow)
                {   // check connection after immediate attempt to synchronize
                    // this should not interfere with the regular check connection intervals
                    synchronizeNow = false;
                    gatewayConnectionValid = gatewayClient.CheckConnection();
                    if (gatewayConnectionValid)
                    {
                        DoSynchronize();
                        // The sync lost the gateway (an abort with hint "web"), so the counters
                        // are kept and the periodic schedule goes on as before.
                        if (!gatewayConnectionValid)
                        {
                            continue;
                        }
                        // After a completed immediate sync both counters restart, so the next
                        // periodic sync is a full Interval away from now.
                        checkConnectionTime = 0;
                        syncTimeCounter = 0;
                        continue;
                    }
                }

                // Runs once per minute (every 60th tick) and only when periodic sync is turned on.
                if ((0 == checkConnectionTime % 60) && (0 < mandatConfigData.Interval))

                {   // mandat synchronize attempt
                    syncTimeCounter++;

                    // Example: with Interval 15, the counter reaches 15 after 15 minutes, the
                    // modulo is 0 and a sync is tried.
                    if (0 == syncTimeCounter % mandatConfigData.Interval)
                    {
                        gatewayConnectionValid = gatewayClient.CheckConnection();
                        if (gatewayConnectionValid)
                        {
                            DoSynchronize();
                            if (gatewayConnectionValid)
                            {
                                // Any immediate request that came in during the run is dropped,
                                // because this sync already covered it.
                                synchronizeNow = false;
                                checkConnectionTime = 0;
                                syncTimeCounter = 0;
                                continue;
                            }
                            // Stepping the counter back to Interval - 1 makes the modulo test hit
                            // again next minute: with Interval 15, the counter goes from 15 to 14
                            // and back to 15, so a failed attempt is retried every minute until
                            // one succeeds.
                            syncTimeCounter--;
                            continue;
                        }
                        else
                        {
                            // Same one-minute retry when the gateway could not be reached before
                            // the sync.
                            syncTimeCounter--;
                            continue;
                        }
                    }
                }

                if (0 == checkConnectionTime % 60)
                {   // gateway connection check
                    // A connection that is down is checked again every minute; a valid one only
                    // every connectionIntervallInMinutes minutes, for example every 300 ticks with
                    // the default of 5.
                    if (!gatewayConnectionValid || 0 == checkConnectionTime % (60 * connectionIntervallInMinutes))
                    {   // if there is a valid connection no further action is required
 
                        gatewayConnectionValid = gatewayClient.CheckConnection();
                    }
                }

                // Check/update status on 'Status' page
                if (!backgroundJobDone && (null != mainForm) && (checkConnectionTime % 10 == 0))
                {
                    // -1 tells the status page that no periodic sync is set up; otherwise this is
                    // minutes left, for example Interval 15 with the counter at 4 gives 11.
                    int minutesTillNextSync = -1;
                    if (0 < mandatConfigData.Interval)
                        minutesTillNextSync = mandatConfigData.Interval - syncTimeCounter;
                    mainForm.RefreshStatusTab(SyncStatus, false, checkConnectionTime, minutesTillNextSync,
                        this.lastSyncDate, this.lastImportDate, this.lastExportDate);
                }
            }

            // Reached only after Stop sets backgroundJobDone.
            backgroundJobRunning = false;
        }

        //
        // This is the mandat synchronize procedure.
        //
        private void DoSynchronize()
        {
            // A Stop that arrived before this call skips the whole run.
            if (backgroundJobDone)
                return;

            synchronizePending = true;
            synchronizeStop = false;
            synchronizeFailed = false;

            cabFileDownloaded = false;

            // synchronizePending is already true at this point, so this refresh shows Pending.
            this.mainForm.RefreshStatusTab(SyncStatus, false, 0, 0, this.lastSyncDate, this.lastImportDate, this.lastExportDate);
            // The count from GetProgressMaximum is passed first. A complete run then makes one
            // StepProgress(1, ...) call per export table, one per import table, and one each for
            // the cab files, the two cleanup steps and Finished, which adds up to that count.
            mainForm.StepProgress(GetProgressMaximum(), string.Empty);

            // Exeptions for background queries (no abort on errors) ...
            // These queries may fail when an empty db was initialized

            // Check if anything is to be exported from mobile device
            bool exportQuery = true;
            bool importQuery = true;
            bool cleanupQuery = true;
            // All stages run inside one try; the first exception skips the remaining stages and is
            // sorted into "no connection" or "failed" in the catch.
            try
            {
                // get synchronized current date time from gateway
                mainForm.SetDeviceTime(gatewayClient.GatewayUTCTime);

                // check for prepared installations ...
                string keyName = @"Software\ObvaZo.Mobile.CxCabInstaller\Installed";
                // The key is opened read-only only to list the subkeys; each value is then read
                // with Registry.GetValue using the full path.
                RegistryKey keyToRead = Registry.CurrentUser.OpenSubKey(keyName, false);
                if (null != keyToRead)
                {
                    string[] subKeys = keyToRead.GetSubKeyNames();
                    keyToRead.Close();
                    foreach (string subKey in subKeys)
                    {
                        string subKeyName = @"HKEY_CURRENT_USER\Software\ObvaZo.Mobile.CxCabInstaller\Installed\" + subKey;
                        object value = Registry.GetValue(subKeyName, "Logged", 1);
                        // The default of 1 makes a missing Logged value count as already logged. A
                        // false value is logged once and then set to 1, so every install is
                        // reported only in one sync.
                        if (null != value && !Convert.ToBoolean(value))
                        {
                            value = Registry.GetValue(subKeyName, "CabPath", string.Empty);
                            string cabPath = Convert.ToString(value);

                            value = Registry.GetValue(subKeyName, "InstallDate", string.Empty);
                            string cabInstallDate = Convert.ToString(value);

                            // Cab installation successful, now log it ...
                            CxDataLogger.LogSuccess(new Guid("dbc7dc79-6684-4e87-9729-3c82055c1be8"),
                                String.Format("Cab File '{0}' installed on {1}", cabPath, cabInstallDate));
                            Registry.SetValue(subKeyName, "Logged", 1);
                        }
                    }
                }

                // Export
                if (exportQuery && !synchronizeStop)
                {
                    // Export tables are processed in ascending lOrder, and a stop request is
                    // honoured before each table.
                    using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                    {
                        string sql = @"SELECT lCxSyncExportID, strTableName 
									FROM CxSyncExport 
									ORDER BY lOrder ASC";

                        using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                        {
                            System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                            while (rdr.Read() && !synchronizeStop)
                            {
                                int tableID = (int)rdr["lCxSyncExportID"];
                                string tableName = (string)rdr["strTableName"];
                                mainForm.StepProgress(1, "-> " + tableName);
                                ExportTableChanges(tableID, tableName);
                            }

                            rdr.Close();
                        }
                    }
                }

                // Import
                if (importQuery && !synchronizeStop)
                {
                    // Download changes
                    GatewayData gatewayData = new GatewayData(gatewayClient, downloadedCabNames);
                    // Downloads the pending files for the partner ID; cab files are written out
                    // before any table import, and each later import table pulls its own files
                    // from this same object.
                    gatewayData.Fill(mandatConfigData.ToPartnerID);
                    mainForm.StepProgress(1, "<- Cab-Files");
                    ImportCabFiles(gatewayData);

                    // Import changes
                    using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                    {
                        string sql = @"SELECT lCxSyncImportID, strTableName 
									FROM CxSyncImport 
									ORDER BY lOrder ASC";

                        using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                        {
                            System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                            // Import tables are applied in ascending lOrder; ImportTableChanges
                            // also stops between files when a stop is requested.
                            while (rdr.Read() && !synchronizeStop)
                            {
                                int tableID = (int)rdr["lCxSyncImportID"];
                                string tableName = (string)rdr["strTableName"];
                                mainForm.StepProgress(1, "<- " + tableName);
                                ImportTableChanges(gatewayData, tableID, tableName);
                            }

                            rdr.Close();
                        }
                    }
                }

                // Cleanup
                if (cleanupQuery && !synchronizeStop)
                {
                    using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                    {
                        // Special operation for ack rows with llFileIndex = -1:
                        // the export of these tables has to be re-initialized
                        string sql = @"SELECT strTableName 
									FROM syncCxAck_t 
									WHERE llFileIndex = -1 ";

                        using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                        {
                            System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                            while (rdr.Read() && !synchronizeStop)
                            {
                                string tableName = (string)rdr["strTableName"];
                                // Every table listed with an llFileIndex -1 ack row gets its
                                // export set back to initial state.
                                CxPool.CxSync.ReinitializeExport(tableName);
                            }

                            rdr.Close();
                        }

                        // a stopped loop leaves the rows of the tables it did not reach for the next sync
                        if (!synchronizeStop)
                            CxSqlCe.ExecSQL(@"DELETE syncCxAck_t WHERE llFileIndex = -1");

                        // Second pass over all export tables. This reader loop does not test
                        // synchronizeStop, so once it starts it runs through every table.
                        sql = @"SELECT lCxSyncExportID, strTableName, fAutoCleanup 
								FROM CxSyncExport";

                        using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                        {
                            mainForm.StepProgress(1, Properties.Resources.Cleanup);

                            System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                            while (rdr.Read())
                            {
                                int tableID = (int)rdr["lCxSyncExportID"];
                                string tableName = (string)rdr["strTableName"];
                                bool autoCleanup = (bool)rdr["fAutoCleanup"];

                                if (autoCleanup)
                                {   // download entire table, so remove all sync rows to save db space
                                    CxPool.CxSync.CleanupTable(tableName);
                                }
                                else
                                {   // just remove unnecessary sync rows to save db space
                                    // The table name passes through CxCommon.PSQL before being
                                    // placed in the N'' literal, the same way string values are
                                    // handled throughout this file.
                                    CxSqlCe.ExecSQL(@"DELETE syncCxAck_t WHERE strTableName = N'" + CxCommon.PSQL(tableName, 0) + @"'");

                                    // remove pending ack rows
                                    CxSqlCe.ExecSQL(
                                        string.Format("DELETE CxSyncPendingAck WHERE lCxSyncExportID = {0} ", tableID)
                                        );

                                    // special operation to cleanup CxSyncAck
                                    if (tableName.ToLower().CompareTo("synccxack_s") == 0)
                                    {
                                        // syncCxAck_s also has its already exported change rows
                                        // removed, using its own last exported sync version.
                                        Cleanup_syncCxAck_Table();
                                    }
                                }
                            }

                            rdr.Close();
                        }
                    }
                }

                // This step runs even when the run was stopped, so lastSyncDate and the dates are
                // still updated after a stop request.
                mainForm.StepProgress(1, Properties.Resources.Cleanup);
                {
                    // Default 15 days. A logger row is deleted once its timestamp plus that many
                    // days is earlier than now, so with 15 only entries from the last 15 days
                    // remain.
                    int purgeDataLoggerDays = CxAppConfig.GetSettingAsInt("Purge_syncCxDataLogger [d]", 15);
                    CxSqlCe.ExecSQL(
                        string.Format("DELETE syncCxDataLogger WHERE dateadd(day, {0}, dtTimestamp) < getdate()", purgeDataLoggerDays)
                        );

                    CxStartMenu.ShowChecked();
                    this.lastSyncDate = DateTime.Now;
                    ReadLastImportExportDate();
                    mainForm.StepProgress(1, Properties.Resources.Finished);
                }
            }
            catch (Exception ex)
            {
                // An abort with hint "web" marks the gateway as lost, so the status shows
                // NoConnection rather than Failed and the worker loop keeps its schedule counters.
                // Every other exception marks the run as failed.
                if (ex is CxCommon.AbortException)
                {
                    CxCommon.AbortException abortException = (CxCommon.AbortException)ex;
                    if ("web" == abortException.Hint)
                    {
                        this.gatewayConnectionValid = false;
                    }
                    else
                    {
                        this.synchronizeFailed = true;
                    }
                }
                else
                {
                    this.synchronizeFailed = true;
                }
                // Error handling runs after the status flags are set, so any status shown during
                // it is already correct.
                CxCommon.HandleError(this, ex);
            }
            finally
            {
                // Always clears the running and stop flags, even after an exception. The final
                // refresh passes -1 as the tick count together with the cab download flag for this
                // run.
                synchronizePending = false;
                synchronizeStop = false;
                this.mainForm.RefreshStatusTab(SyncStatus, cabFileDownloaded, -1, 0, this.lastSyncDate, this.lastImportDate, this.lastExportDate);
            }
        }

        /// <summary>
        /// Needs Start to have created downloadedCabNames. Example: a failed run after a cab file
        /// was downloaded reports InstallPending, because that test comes before the failed test.
        /// </summary>
        public ESyncStatus SyncStatus
        {
            get
            {
                if (synchronizePending)
                    return ESyncStatus.Pending;
                if (this.downloadedCabNames.Count > 0)
                    return ESyncStatus.InstallPending;
                if (this.synchronizeFailed)
                    return ESyncStatus.Failed;
                if (!this.gatewayConnectionValid)
                    return ESyncStatus.NoConnection;
                return ESyncStatus.Ready;
            }
        }

        //
        // Export changes from a table to XML documents 
        //
        //  TableID     .. primary key of table CxSyncExport
        //  TableName   .. name of table that should be synchronized
        //
        //  In case of a full synchronization one full file is created and if
        //  there is no network link interruption it could be uploaded to the ERP-SRV 
        //  at once.
        //
        //  In case of a delta synchronization the changes, collectet in the syncCxChange_ cascade
        //  are split into max size pakets per.
        //
        private void ExportTableChanges(int tableID, string tableName)
        {
            // tableID is the CxSyncExport primary key and must be positive; the name must not be
            // empty.
            if (tableID <= 0)
                throw new ArgumentException("Invalid argument", "ExportTableChanges( <tableID> )");
            if (String.IsNullOrEmpty(tableName))
                throw new ArgumentException("Invalid argument", "ExportTableChanges( <tableName> )");

            try
            {
                Globals.ESyncType syncType = Globals.ESyncType.Undef;
                int changeCount = 0;
                long fileIndex = 0;
                long fromSyncVersion = 0;
                string tableVersion = String.Empty;

                // The helper supplies the full and delta queries, the column info and the tracking
                // info for this table; AutoCleanup is copied onto it from CxSyncExport below.
                TableHelper tableHelper = new TableHelper(tableName);

                using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    string sql = string.Format(@"SELECT llFileIndex, llLastSyncVersion, lChangeCount, dtLastFullFile, fAutoCleanup, strVersion
											 FROM CxSyncExport 
											 WHERE lCxSyncExportID = {0}", tableID);

                    using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                    {
                        System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                        // Expects exactly the CxSyncExport row for tableID; its file index, last
                        // sync version and change count are the starting point for this export.
                        rdr.Read();
                        fileIndex = (long)rdr["llFileIndex"];
                        fromSyncVersion = (long)rdr["llLastSyncVersion"];
                        changeCount = (int)rdr["lChangeCount"];
                        DateTime dtLastFullFile = (DateTime)rdr["dtLastFullFile"];
                        tableHelper.AutoCleanup = (bool)rdr["fAutoCleanup"];
                        tableVersion = (string)rdr["strVersion"];

                        rdr.Close();

                        // Check sync type
                        if (0 == fileIndex)
                        {   // Initial sync
                            // A file index of 0 means nothing has been uploaded for this table
                            // yet, so the first export is always a mandatory full file. Otherwise
                            // CheckFullOrDelta picks the type and may change changeCount.
                            syncType = Globals.ESyncType.FullFile_Mandatory;
                        }
                        else
                        {
                            tableHelper.CheckFullOrDelta(fromSyncVersion, dtLastFullFile, out syncType, ref changeCount);
                        }
                    }
                }
                // Undef means the helper found nothing to send.
                if (Globals.ESyncType.Undef == syncType)
                    return;

                {
                    string exportSql = string.Empty;

                    {
                        string deleteSql = string.Empty;

                        // In case of Globals.ESyncType.FullFile_Optional and there are changes
                        // to synchronize (changeCount > 0), first do a delta sync
                        if (Globals.ESyncType.FullFile_Optional == syncType && changeCount > 0)
                        {
                            // fileIndex is passed by reference, so the delta packages and the
                            // following full packages get consecutive indices. For example, a
                            // delta ending at 7 makes the full file start at 8.
                            tableHelper.BuildDeltaQuery(this.mandatConfigData.MyPartnerID, fromSyncVersion, out exportSql, out deleteSql);
                            ExportXML(tableID, tableHelper, exportSql, Globals.ESyncType.DeltaFile, tableVersion, changeCount, ref fileIndex);
                        }

                        exportSql = string.Empty;
                        deleteSql = string.Empty;
                        // Only the three types handled here produce a query. Any other type leaves
                        // exportSql empty, and ExportXML rejects an empty query with an
                        // ArgumentException.
                        if (Globals.ESyncType.FullFile_Mandatory == syncType || Globals.ESyncType.FullFile_Optional == syncType)
                        {
                            exportSql = tableHelper.BuildFullQuery(this.mandatConfigData.MyPartnerID);
                        }
                        else if (Globals.ESyncType.DeltaFile == syncType)
                        {
                            tableHelper.BuildDeltaQuery(this.mandatConfigData.MyPartnerID, fromSyncVersion, out exportSql, out deleteSql);
                        }

                        // Build XML export
                        ExportXML(tableID, tableHelper, exportSql, syncType, tableVersion, changeCount, ref fileIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown to DoSynchronize, which ends the run.
                throw ex;
            }
        }

        //
        // Build up XML documents for a provided SQL query
        //
        // Each row of the query is written as XML row with its field values.
        // When the appropiate XML size block is reached, the package is closed,
        // uploaded to the gateway and a new package is started, until all rows
        // are written.
        //
        private void ExportXML(int tableID, TableHelper tableHelper, string sql, Globals.ESyncType eSyncType, string version, int changeCount, ref long fileIndex)
        {
            long changeEntrySyncVersion = 0;
            long dataRowsSyncVersion = 0;
            long fromSyncVersion = 0;
            long toSyncVersion = 0;
            // Ack bookkeeping is only done for tables with AutoCleanup set.
            bool needAck = tableHelper.AutoCleanup;

            if (tableID <= 0)
                throw new ArgumentException("Invalid argument", "ExportXML( <tableID> )");
            if (fileIndex < 0)
                throw new ArgumentException("Invalid argument", "ExportXML( <fileIndex> )");
            if (String.IsNullOrEmpty(tableHelper.GetTableName()))
                throw new ArgumentException("Invalid argument", "ExportXML( <tableHelper.GetTableName()> )");
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentException("Invalid argument", "ExportXML( <sql> )");
            if (String.IsNullOrEmpty(version))
                throw new ArgumentException("Invalid argument", "ExportXML( <version> )");
            if (changeCount < 0)
                throw new ArgumentException("Invalid argument", "ExportXML( <changeCount> )");

            // Rows read from syncCxAck_s are labelled syncCxAck_t. That name is used in the XML
            // Table element, in the upload and in the progress text, and it is the name whose rows
            // the cleanup stage deletes locally.
            string updateTableName = tableHelper.GetTableName();
            if (updateTableName.ToLower().CompareTo("synccxack_s") == 0)
            {   // special case for syncCxAck_s
                updateTableName = "syncCxAck_t";
            }

            // One temp file is rewritten for every package and deleted in the finally block,
            // including on the early return for an empty result.
            string syncFile = System.IO.Path.GetTempFileName();

            //
            // we use the System.Xml.XmlWriter class to write local xml
            // documents which does have very little memory and time overhead
            //
            System.Xml.XmlWriter xw = null;

            try
            {
                using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                    {
                        System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                        // If current query has no rows to sync we need ever"full",
                        // because a "delta" cannot tell you what you should remove (!!!)
                        bool bEof = !rdr.Read();
                        // An empty result never needs an ack. A mandatory full file is still sent
                        // with zero rows, using the table's tracking version, because
                        // UpdateTableCxSyncExport needs a positive sync version. Any other type
                        // returns with no upload and no change to CxSyncExport.
                        if (bEof)
                        {
                            needAck = false;
                            if (eSyncType == Globals.ESyncType.FullFile_Mandatory)
                            {   // full file of zero rows ok ...
                                System.Data.SqlServerCe.TrackingOptions trackingOptions;
                                tableHelper.GetTrackingInfo(out trackingOptions, out dataRowsSyncVersion);
                            }
                            else
                            {   // no rows to export, so leave this table ...
                                return;
                            }
                        }

                        // Only the values of datalength_ columns add to the package size. A query
                        // with no such columns therefore always produces one package, which is
                        // closed only at end of data.
                        const uint BYTEsPerPAKET = 250 * 1000;

                        long byteCountPerPakage = 0;
                        long pakageCount = 0;
                        // Each pass of this loop writes and uploads one package file.
                        do
                        {
                            xw = System.Xml.XmlWriter.Create(syncFile);

                            xw.WriteStartDocument();
                            xw.WriteStartElement("CxSyncTable");

                            xw.WriteStartElement("Table");
                            // Type is the numeric ESyncType and Description its name; Version and
                            // NeedAck are checked by the import side.
                            xw.WriteAttributeString("Type", ((int)eSyncType).ToString());
                            xw.WriteAttributeString("Description", eSyncType.ToString());
                            xw.WriteAttributeString("Version", version);
                            xw.WriteAttributeString("NeedAck", needAck ? "1" : "0");
                            xw.WriteString(updateTableName);

                            while (true)
                            {
                                // close package if size if reached ...
                                if ((byteCountPerPakage > BYTEsPerPAKET && (changeEntrySyncVersion != toSyncVersion || !needAck)) || bEof)
                                {
                                    // Incremented before the upload, so the first package of a new
                                    // table gets index 1.
                                    fileIndex++;
                                    mainForm.StepProgress(0, "-> " + updateTableName + " (" + fileIndex + " | " + pakageCount + ")");

                                    xw.WriteEndElement();
                                    xw.WriteEndElement();
                                    xw.WriteEndDocument();
                                    xw.Close();
                                    xw = null;

                                    gatewayClient.PutData(syncFile, updateTableName, fileIndex, eSyncType);

                                    // CxSyncExport is updated after every uploaded package. A run
                                    // interrupted later keeps the index and version of the
                                    // packages already sent.
                                    UpdateTableCxSyncExport(tableID, dataRowsSyncVersion, fileIndex, changeCount, eSyncType);

                                    // insert pending ack rows if necessary
                                    if (needAck)
                                    {
                                        // Records the version range of this package so it can be
                                        // acknowledged later.
                                        UpdateTableCxSyncPendingAck(tableID, fromSyncVersion, dataRowsSyncVersion, fileIndex, changeCount);
                                    }

                                    byteCountPerPakage = 0;
                                    pakageCount = 0;
                                    // Zero means "not yet set" for fromSyncVersion, and it is set
                                    // again by the first row of the next package.
                                    fromSyncVersion = 0;
                                    dataRowsSyncVersion = 0;

                                    // Proceed in outer loop
                                    // (Each table needs an initial FullFile.
                                    //  When tracked data exceeds the threshold we transfer a FullFileWithRollback)
                                    if (Globals.ESyncType.FullFile_Mandatory == eSyncType)
                                        eSyncType = Globals.ESyncType.DeltaFile;
                                    else if (Globals.ESyncType.FullFile_Optional == eSyncType)
                                        eSyncType = Globals.ESyncType.DeltaFile_Optional;

                                    // Back to the outer loop, which ends when the reader is at end
                                    // of data.
                                    break;
                                }
                                else
                                {
                                    // normal data output ...
                                    if (!bEof)
                                    {
                                        // Number of rows in the current package, shown in the
                                        // progress text.
                                        pakageCount++;

                                        // Every query row must carry __sysActSyncVersion and
                                        // __sysSyncOp. The package range keeps the lowest and
                                        // highest version seen: rows with 40, 38 and 45 give 38 to
                                        // 45.
                                        changeEntrySyncVersion = (long)rdr["__sysActSyncVersion"];
                                        if (0 == fromSyncVersion || fromSyncVersion > changeEntrySyncVersion)
                                            fromSyncVersion = changeEntrySyncVersion;
                                        if (dataRowsSyncVersion < changeEntrySyncVersion)
                                            dataRowsSyncVersion = changeEntrySyncVersion;

                                        // Operation code "I", "U" or "D", read back by ImportXML
                                        // to choose the query to build.
                                        string Op = (string)rdr["__sysSyncOp"];

                                        xw.WriteStartElement("Row");
                                        xw.WriteAttributeString("CxSyncOp", Op);

                                        // iterate over all Fields

                                        for (int i = 0; i < rdr.FieldCount; i++)
                                        {
                                            string rdrFieldName = rdr.GetName(i);
                                            // The column info is looked up before the __sys test,
                                            // so every column in the result, including the __sys
                                            // ones, is passed to GetColumnInfo.
                                            TableHelper.SColumnInfo columnInfo = tableHelper.GetColumnInfo(rdrFieldName);

                                            // exclude __sys* fields 
                                            if (rdrFieldName.StartsWith(@"__sys"))
                                                continue;

                                            // a deleted row must no transfer any other column values then it's primary key
                                            // to save space 
                                            if ("D" == Op && !columnInfo.isPkey)
                                                continue;

                                            // support datalength rows ...
                                            if (rdrFieldName.StartsWith(@"datalength_"))
                                            {
                                                if (!rdr.IsDBNull(i))
                                                {
                                                    object oValue = rdr.GetValue(i);
                                                    byteCountPerPakage += Convert.ToInt64(oValue);
                                                }
                                                continue;
                                            }

                                            xw.WriteStartElement("Field");
                                            xw.WriteAttributeString("Name", rdrFieldName);
                                            // The numeric ADO type is written so that
                                            // PrepareSQLDataValue can choose the SQL literal form
                                            // on import.
                                            xw.WriteAttributeString("ADOType", ((int)columnInfo.eAdoFieldType).ToString());
                                            if (columnInfo.isPkey)
                                                xw.WriteAttributeString("IsPKey", "1");

                                            // A null value is written as an empty Field element
                                            // with IsNULL="1".
                                            if (rdr.IsDBNull(i))
                                            {
                                                xw.WriteAttributeString("IsNULL", "1");
                                            }
                                            else
                                            {
                                                string strValue = string.Empty;
                                                object oValue = rdr.GetValue(i);
                                                // All formats use the invariant culture. Booleans
                                                // become "1"/"0"; floats and doubles use F9, so 1.5
                                                // becomes "1.500000000"; dates use yyyy-MM-dd
                                                // HH:mm:ss.fff, the form the import parses with
                                                // style 121; binary values become base64.
                                                switch (columnInfo.eAdoFieldType)
                                                {
                                                    case Globals.DataTypeEnum.adBoolean:
                                                        strValue = ((bool)oValue ? "1" : "0");
                                                        break;

                                                    case Globals.DataTypeEnum.adSingle:
                                                        strValue = ((float)oValue).ToString("F9", System.Globalization.CultureInfo.InvariantCulture);
                                                        break;

                                                    case Globals.DataTypeEnum.adDouble:
                                                        strValue = ((double)oValue).ToString("F9", System.Globalization.CultureInfo.InvariantCulture);
                                                        break;

                                                    case Globals.DataTypeEnum.adDate:
                                                    case Globals.DataTypeEnum.adDBDate:
                                                    case Globals.DataTypeEnum.adDBTime:
                                                    case Globals.DataTypeEnum.adDBTimeStamp:
                                                        strValue = ((DateTime)oValue).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                                                        break;

                                                    case Globals.DataTypeEnum.adBinary:
                                                        strValue = Convert.ToBase64String((byte[])oValue);
                                                        break;

                                                    default:
                                                        strValue = Convert.ToString(oValue, System.Globalization.CultureInfo.InvariantCulture);
                                                        break;
                                                }

                                                xw.WriteValue(strValue);
                                            }

                                            xw.WriteEndElement();
                                        }

                                        xw.WriteEndElement();

                                        // toSyncVersion holds the version of the row about to be
                                        // written, for the package close test above.
                                        bEof = !rdr.Read();
                                        if (!bEof)
                                        {
                                            toSyncVersion = (long)rdr["__sysActSyncVersion"];
                                        }
                                    }
                                } // if
                            } // inner loop (while (true))
                        } while (!bEof);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The writer is still open only if an exception or return left a package
                // unfinished; the temp file is always deleted.
                if (null != xw)
                {   // made for abort ...
                    xw.Close();
                }

                System.IO.File.Delete(syncFile);
            }
        }

        //
        // Extract XML documents into a SQL table
        // according to the SyncType result of the xml-document
        //
        //  tableName  .. name of the table synchronized with the xml-document
        //  xmlFile    .. xml-document name with path
        //  fileIndex  .. file index of file to importa (needed for error handling)
        //
        private void ImportTableChanges(GatewayData gatewayData, int tableID, string tableName)
        {
            // tableID is the CxSyncImport primary key.
            if (tableID <= 0)
                throw new ArgumentException("Invalid argument", "ImportTableChanges( <tableID> )");
            if (String.IsNullOrEmpty(tableName))
                throw new ArgumentException("Invalid argument", "ImportTableChanges( <tableName> )");

            string xmlFile = string.Empty;
            try
            {
                long fileIndex = 0;
                long gatewayID = 0;
                string version = string.Empty;
                using (System.Data.SqlServerCe.SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection())
                {
                    string sql = string.Format(@"SELECT llFileIndex, llGatewayID, strVersion
											 FROM CxSyncImport 
											 WHERE lCxSyncImportID = {0}", tableID);

                    using (System.Data.SqlServerCe.SqlCeCommand cmd = new System.Data.SqlServerCe.SqlCeCommand(sql, conn))
                    {
                        System.Data.SqlServerCe.SqlCeDataReader rdr = cmd.ExecuteReader();

                        // Reads where this table's import stands: the last applied file index, the
                        // gateway ID and the expected version.
                        rdr.Read();
                        fileIndex = (long)rdr["llFileIndex"];
                        gatewayID = (long)rdr["llGatewayID"];
                        version = (string)rdr["strVersion"];

                        rdr.Close();
                    }
                }

                Globals.ESyncType syncType = Globals.ESyncType.Undef;
                // Advances fileIndex, syncType and gatewayID by reference; an empty xmlFile means
                // there are no more files for this table.
                gatewayData.GetNextImportFile(tableName, ref fileIndex, ref syncType, out xmlFile, ref gatewayID);

                // Set once, from the first file only. If that file was a full file, any further
                // full file in the same run is treated as an error below.
                bool bFirstXmlFile = (Globals.ESyncType.FullFile_Mandatory == syncType || Globals.ESyncType.FullFile_Optional == syncType);

                while (!String.IsNullOrEmpty(xmlFile) && !synchronizeStop)
                {
                    bool needAck = false;

                    {   // extract xml file
                        // needAck comes from the NeedAck attribute of the file.
                        ImportXML(tableName, fileIndex, syncType, version, xmlFile, out needAck);
                    }

                    if (!string.IsNullOrEmpty(xmlFile))
                    {
                        // The whole directory holding the file is deleted recursively.
                        System.IO.File.Delete(xmlFile);
                        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(xmlFile), true);
                        xmlFile = string.Empty;
                    }

                    // The import position is saved after each file, so a run stopped or failing
                    // later resumes with the next file.
                    UpdateTableCxSyncImport(tableID, fileIndex, gatewayID, needAck);

                    gatewayData.GetNextImportFile(tableName, ref fileIndex, ref syncType, out xmlFile, ref gatewayID);
                    if (bFirstXmlFile)
                    {
                        // Example: a full file is followed by another full file. The second one is
                        // logged and discarded, one ack row with llFileIndex -1 is inserted only
                        // if none exists for the table, and xmlFile is emptied, which ends the
                        // loop.
                        if (Globals.ESyncType.FullFile_Mandatory == syncType || Globals.ESyncType.FullFile_Optional == syncType)
                        {   // error in data base, re-initialize table sync states
                            string errorText = string.Format(@"ImportTableChanges() Abort! file not expected. table:{0} | fileIndex:{1} | syncTyp:{2}",
                                tableName, fileIndex, syncType);
                            CxDataLogger.LogError(new Guid("77c65f88-1f26-4349-9930-e317c6d4d5af"), errorText);

                            if (!string.IsNullOrEmpty(xmlFile))
                            {
                                System.IO.File.Delete(xmlFile);
                                System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(xmlFile), true);
                                xmlFile = string.Empty;
                            }

                            // provide one acknowledge stb, with llFileIndex = -1 to cause re-build of the CxSyncExport table
                            // at the server side 
                            CxSqlCe.ExecSQL(string.Format(@"INSERT INTO syncCxAck_s (guidID, strMandat, strTableName, llFileIndex, dtTimestamp)
								                                SELECT newid(), m.strMandat, i.strTableName, -1, getdate()
								                                FROM CxSyncMandat m JOIN CxSyncImport i ON m.lCxSyncMandatID = i.lCxSyncMandatID AND i.lCxSyncImportID = {0}
								                                WHERE NOT EXISTS (SELECT 1 FROM syncCxAck_s ack WHERE ack.strTableName = i.strTableName AND ack.llFileIndex = -1)",
                                                    tableID));
                        }
                    }
                } // while (!String.IsNullOrEmpty(xmlFile))
            }
            catch (Exception ex)
            {
                // A version mismatch resets this table's import state and returns normally, so the
                // remaining import tables still run. Any other exception goes up to DoSynchronize.
                if (ex is CxCommon.AbortException)
                {
                    CxCommon.AbortException abortException = ex as CxCommon.AbortException;
                    if ("version" == abortException.Hint)
                    {   // reset outdated table
                        CxPool.CxSync.ReinitializeImport(tableName);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // Only a file still set here, after an exception, is removed; normal paths have
                // already emptied xmlFile.
                if (!string.IsNullOrEmpty(xmlFile))
                {
                    System.IO.File.Delete(xmlFile);
                    System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(xmlFile), true);
                    xmlFile = string.Empty;
                }
            }
        }

        /// <summary>
        /// Processes each downloaded cab description in turn; GetNextCabFile moves fileIndex on by
        /// reference and gives an empty xmlFile when there are none left.
        /// </summary>
        private void ImportCabFiles(GatewayData gatewayData)
        {
            try
            {
                long fileIndex = 0;
                string cabName = string.Empty;
                string xmlFile = string.Empty;

                gatewayData.GetNextCabFile(ref fileIndex, out cabName, out xmlFile);
                while (!String.IsNullOrEmpty(xmlFile))
                {
                    mainForm.StepProgress(0, "<- Cab-File (" + cabName + ")");

                    // An exception here leaves the current XML file in place and ends the run
                    // through DoSynchronize.
                    ImportCabXML(cabName, xmlFile);

                    System.IO.File.Delete(xmlFile);
                    System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(xmlFile), true);

                    gatewayData.GetNextCabFile(ref fileIndex, out cabName, out xmlFile);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //
        // Extract XML documents into a SQL table
        // according to the SyncType result of the xml-document
        //
        //  expectedTableName   .. name of the table expected shall be in the xml-document
        //  xmlFile             .. xml-document name with path
        //  fileIndex           .. file index of file to importa (needed for error handling)
        //
        private void ImportXML(string expectedTableName, long fileIndex, Globals.ESyncType eSyncType, string version, string xmlFile, out bool needAck)
        {
            if (string.IsNullOrEmpty(expectedTableName))
                throw new ArgumentException("Invalid argument", "ImportXML( <tableName> )");
            if (String.IsNullOrEmpty(version))
                throw new ArgumentException("Invalid argument", "ImportXML( <version> )");
            if (String.IsNullOrEmpty(xmlFile))
                throw new ArgumentException("Invalid argument", "ImportXML( <xmlFile> )");
            // Only full and delta table file types can be imported here; cab files go through
            // ImportCabXML.
            if (Globals.ESyncType.Undef == eSyncType || Globals.ESyncType.CABFile == eSyncType)
                throw new ArgumentException("Invalid argument", "ImportXML( <eSyncType> )");

            needAck = false;
            int rowCount = 0;

            try
            {
                // A full file replaces the whole table, so every row is deleted before the file is
                // read. The code treats -1 from ExecSQL as failure, and the resulting abort has
                // hint "sql", so DoSynchronize reports Failed.
                if (Globals.ESyncType.FullFile_Mandatory == eSyncType || Globals.ESyncType.FullFile_Optional == eSyncType)
                {   /*
                     * full synchronization
                     * delete all data
                     */
                    if (-1 == CxSqlCe.ExecSQL(string.Format("DELETE {0}", expectedTableName)))
                    {
                        throw new CxCommon.AbortException("sql");
                    }
                }

                string tableVersion = string.Empty;

                // Skipping comments, processing instructions and whitespace means Read steps only
                // through elements, text and end tags.
                System.Xml.XmlReaderSettings rs = new System.Xml.XmlReaderSettings();

                rs.IgnoreComments = true;
                rs.IgnoreProcessingInstructions = true;
                rs.IgnoreWhitespace = true;

                using (System.Xml.XmlReader xrdr = System.Xml.XmlReader.Create(xmlFile, rs))
                {
                    xrdr.MoveToContent();
                    // If the root element is not CxSyncTable, no rows are applied.
                    if (xrdr.IsStartElement("CxSyncTable"))
                    {
                        string Op = string.Empty;

                        while (xrdr.Read())
                        {
                            if (xrdr.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                if ("Table" == xrdr.Name)
                                {
                                    Op = string.Empty;

                                    // An Alias attribute updates the mandat alias, and exactly one
                                    // CxSyncMandat row must change.
                                    string strAlias = xrdr.GetAttribute("Alias");
                                    if (!string.IsNullOrEmpty(strAlias))
                                    {
                                        if (1 != CxSqlCe.ExecSQL(string.Format("UPDATE CxSyncMandat SET strAlias = N'{0}'",
                                                CxCommon.PSQL(strAlias, 254))))
                                        {
                                            throw new Exception("UPDATE CxSyncMandat... failed, none or to many records affected !");
                                        }
                                    }

                                    // Compare versions(Client <-> Server), mandat table version is leading ...
                                    // Deliver when not equal
                                    tableVersion = xrdr.GetAttribute("Version");

                                    // "1" sets needAck, any other value clears it, and a missing
                                    // attribute keeps the previous value.
                                    string strNeedAck = xrdr.GetAttribute("NeedAck");
                                    if (!String.IsNullOrEmpty(strNeedAck))
                                    {
                                        needAck = (@"1" == strNeedAck);
                                    }

                                    // The text after the Table start tag is the table name, which
                                    // must match the expected name regardless of case.
                                    xrdr.Read();
                                    if (System.Xml.XmlNodeType.Text == xrdr.NodeType)
                                    {
                                        if (0 != String.Compare(expectedTableName, xrdr.Value.Trim(), true))
                                        {
                                            throw new Exception(String.Format("xml Table Name '{0}' is not the expected TableName '{1}' !", xrdr.Value.Trim(), expectedTableName));
                                        }
                                    }
                                }
                                else if ("Row" == xrdr.Name)
                                {
                                    // The row is applied only when the file's version matches the
                                    // stored import version (ignoring case). A Row that comes
                                    // before any Table element has an empty version and so never
                                    // matches.
                                    if (version.Equals(tableVersion, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        Op = xrdr.GetAttribute("CxSyncOp");

                                        string sql = string.Empty;

                                        // Any other operation code leaves sql empty, which throws
                                        // below.
                                        if ("I" == Op)
                                        {
                                            CreateInsertQuery(expectedTableName, xrdr, out sql);
                                        }
                                        else if ("U" == Op)
                                        {
                                            CreateUpdateQuery(expectedTableName, xrdr, out sql);
                                        }
                                        else if ("D" == Op)
                                        {
                                            CreateDeleteQuery(expectedTableName, xrdr, out sql);
                                        }

                                        // A builder returns an empty string when any field was
                                        // invalid, so one bad field stops the whole file.
                                        if (string.IsNullOrEmpty(sql))
                                        {
                                            throw new Exception(String.Format("None sql created for table {0} operation: '{1}' !",
                                               expectedTableName, Op));
                                        }

                                        // Changes MUST be made with CxSqlCe.ExecSQL(),
                                        // so that triggers are not fired ...
                                        if (-1 == CxSqlCe.ExecSQL(sql))
                                        {
                                            // Hint "sql" lets DoSynchronize count the run as
                                            // failed rather than as a lost connection.
                                            throw new CxCommon.AbortException("sql");
                                        }

                                        rowCount++;

                                        // Progress is reported for rows 1 through 10, then for
                                        // every tenth row (20, 30, ...).
                                        if ((10 >= rowCount) || (0 == (rowCount % 10)))
                                            mainForm.StepProgress(0, "<- " + expectedTableName + " (" + fileIndex + " | " + rowCount + ")");
                                    }
                                    else
                                    {
                                        mainForm.StepProgress(0, "<- " + expectedTableName + " invalid version!");
                                        // Caught by ImportTableChanges, which resets this table's
                                        // import state.
                                        throw new CxCommon.AbortException("version");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes one downloaded cab file from its XML wrapper into the cab destination directory.
        /// </summary>
        private void ImportCabXML(string cabName, string xmlFile)
        {
            if (string.IsNullOrEmpty(cabName))
                throw new ArgumentException("Invalid argument", "ImportCabXML( <cabName> )");

            if (string.IsNullOrEmpty(xmlFile))
                throw new ArgumentException("Invalid argument", "ImportCabXML( <xmlFile> )");

            try
            {
                System.Xml.XmlReaderSettings rs = new System.Xml.XmlReaderSettings();

                rs.IgnoreComments = true;
                rs.IgnoreProcessingInstructions = true;
                rs.IgnoreWhitespace = true;

                using (System.Xml.XmlReader xrdr = System.Xml.XmlReader.Create(xmlFile, rs))
                {
                    xrdr.MoveToContent();
                    // Expects a CxSyncCabFile root whose first child is a File element; any other
                    // layout is ignored and nothing is written.
                    if (xrdr.IsStartElement("CxSyncCabFile"))
                    {
                        if (xrdr.Read() && (xrdr.NodeType == System.Xml.XmlNodeType.Element) && ("File" == xrdr.Name))
                        {
                            // The Filename attribute must be present and equal the expected cab
                            // name regardless of case; a missing Extension defaults to ".cab".
                            string xmlName = xrdr.GetAttribute("Filename");
                            if (string.IsNullOrEmpty(xmlName))
                                xmlName = string.Empty;
                            string xmlExtension = xrdr.GetAttribute("Extension");
                            if (string.IsNullOrEmpty(xmlExtension))
                                xmlExtension = ".cab";

                            if (0 != String.Compare(xmlName, cabName, true)
                                || xmlName == string.Empty)
                            {
                                throw new Exception(String.Format("xml Filename '{0}' is not the expected Name '{1}' !",
                                        xmlName, cabName));
                            }

                            // The element text is the base64 content of the cab file. Without a
                            // text node nothing is written or recorded.
                            xrdr.Read();
                            if (System.Xml.XmlNodeType.Text == xrdr.NodeType)
                            {
                                // extract cab file ...
                                byte[] arRawData = Convert.FromBase64String(xrdr.Value);

                                string cabFileName = xmlName + xmlExtension;
                                // The name must be a bare file name and must not be made only of
                                // dots and spaces. For example, "..\x.cab" fails because
                                // GetFileName gives "x.cab", and "..." fails the trim test.
                                if (0 != String.Compare(System.IO.Path.GetFileName(cabFileName), cabFileName, false)
                                    || cabFileName.Trim('.', ' ').Length == 0)
                                {
                                    throw new Exception(String.Format("xml Filename '{0}' is not a valid file name !",
                                            cabFileName));
                                }

                                // FileMode.Create replaces a file of the same name that is already
                                // there.
                                xmlName = Helper.GetCabDestinationDir() + @"\" + cabFileName;
                                using (System.IO.FileStream fs = new System.IO.FileStream(xmlName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                                    fs.Write(arRawData, 0, arRawData.Length);

                                CxDataLogger.LogSuccess(new Guid("bfbbe694-2780-4423-ac35-3d6dc2b2c4ec"),
                                    String.Format("Cab File '{0}' downloaded.", xmlName));

                                // Recording the name makes SyncStatus report InstallPending; the
                                // flag goes to the final status refresh of this run.
                                downloadedCabNames.Add(cabName);
                                cabFileDownloaded = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //
        // Refresh informatios for table
        //
        private void UpdateTableCxSyncImport(int tableID, long newFileIndex, long gatewayID, bool needAck)
        {
            // All three values must be positive; after at least one applied file this holds.
            if (tableID <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncImport( <tableID> )");

            if (newFileIndex <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncImport( <newFileIndex> )");

            if (gatewayID <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncImport( <gatewayID> )");

            // Exactly one CxSyncImport row must change; otherwise the import of this table ends
            // with an exception.
            if (1 != CxSqlCe.ExecSQL(string.Format("UPDATE CxSyncImport SET llFileIndex = {0}, llGatewayID = {1}, dtTimestamp = getdate() WHERE lCxSyncImportID = {2}",
                            newFileIndex, gatewayID, tableID)))
            {
                throw new Exception("UPDATE CxSyncImport... failed, none or to many records affected !");
            }

            // The old ack for the same table and file index is deleted before the insert, so this
            // code leaves at most one ack row per pair. The mandat is always read from the row
            // with lCxSyncMandatID 1.
            if (needAck)
            {
                object o;
                CxSqlCe.DBLookup("strTableName", "CxSyncImport", String.Format("lCxSyncImportID = {0}", tableID), out o);
                string tableName = o.ToString();

                CxSqlCe.ExecSQL(string.Format("DELETE syncCxAck_s WHERE strTableName = '{0}' AND llFileIndex = {1}",
                    CxCommon.PSQL(tableName, 0), newFileIndex));

                CxSqlCe.ExecSQL(string.Format(@"INSERT INTO syncCxAck_s (guidID, strMandat, strTableName, llFileIndex, dtTimestamp)
										SELECT newid(), m.strMandat, i.strTableName, {1}, getdate()
										FROM CxSyncMandat m, CxSyncImport i WHERE m.lCxSyncMandatID = 1 AND i.lCxSyncImportID = {0}",
                                            tableID, newFileIndex));
            }
        }

        //
        // Refresh informatios for table
        //
        private void UpdateTableCxSyncExport(int tableID, long syncVersion, long fileIndex, int changeCount, Globals.ESyncType eSyncType)
        {
            if (tableID <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncExport( <tableID> )");
            if (syncVersion <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncExport( <syncVersion> )");
            if (fileIndex <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncExport( <fileIndex> )");
            if (changeCount < 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncExport( <changeCount> )");
            if (eSyncType == Globals.ESyncType.Undef || eSyncType == Globals.ESyncType.CABFile)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncExport( <eSyncType> )");

            string sqlExt = string.Empty;
            // A DeltaFile adds to the stored change count (3 stored plus 5 gives 8). Full files
            // reset it and stamp dtLastFullFile. DeltaFile_Optional changes neither.
            if (Globals.ESyncType.DeltaFile == eSyncType)
            {
                sqlExt = string.Format(@", lChangeCount = (lChangeCount + {0})", changeCount);
            }
            else if (Globals.ESyncType.FullFile_Mandatory == eSyncType || Globals.ESyncType.FullFile_Optional == eSyncType)
            {
                sqlExt = @", lChangeCount = 0, dtLastFullFile = getdate()";
            }

            string sql = string.Format(@"UPDATE CxSyncExport
										SET llLastSyncVersion = {0}, llFileIndex = {1}, dtTimestamp = getdate() {2}
										WHERE lCxSyncExportID = {3}", syncVersion, fileIndex, sqlExt, tableID);

            // Exactly one CxSyncExport row must change.
            if (1 != CxSqlCe.ExecSQL(sql))
            {
                throw new Exception("UPDATE CxSyncExport... failed, none or to many records affected !");
            }
        }

        private void UpdateTableCxSyncPendingAck(int tableID, long fromSyncVersion, long toSyncVersion, long fileIndex, int changeCount)
        {
            if (tableID <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncPendingAck( <tableID> )");
            // fromSyncVersion may be 0 here, while the upper version and the file index must be
            // positive.
            if (fromSyncVersion < 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncPendingAck( <fromSyncVersion> )");
            if (toSyncVersion <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncPendingAck( <toSyncVersion> )");
            if (fileIndex <= 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncPendingAck( <fileIndex> )");
            if (changeCount < 0)
                throw new ArgumentException("Invalid argument", "UpdateTableCxSyncPendingAck( <changeCount> )");

            // One row per uploaded package with AutoCleanup; the cleanup stage deletes the rows of
            // tables that are not AutoCleanup.
            string sql = string.Format(@"INSERT INTO CxSyncPendingAck(lCxSyncExportID, llFileIndex, llFromSyncVersion, llToSyncVersion, lChangeCount, dtTimestamp)
										VALUES({0},             {1},         {2},               {3},             {4},          getdate())",
                                        tableID, fileIndex, fromSyncVersion, toSyncVersion, changeCount);
            CxSqlCe.ExecSQL(sql);
        }

        private void Cleanup_syncCxAck_Table()
        {
            string tableName = "syncCxAck_s";
            // The lookup reads the last exported sync version of syncCxAck_s itself from
            // CxSyncExport.
            string where = string.Format(@"strTableName = N'{0}'", tableName);

            object o = null;
            CxSqlCe.DBLookup("llLastSyncVersion", "CxSyncExport", where, out o);
            long syncVersion = Convert.ToInt64(o);

            // Deletes only the syncCxAck_s change rows already covered by that version. Example:
            // with llLastSyncVersion 120, rows up to and including 120 go.
            CxSqlCe.ExecSQL(string.Format(@"DELETE [{0}] 
											WHERE __sysChangeTxBsn <= {1}", tableName, syncVersion));
        }

        /// <summary>
        /// Builds an INSERT from the Field children of the Row the reader is on. For example,
        /// fields a=1 and b='x' give INSERT INTO [T](a,b) VALUES(1,N'x').
        /// </summary>
        private void CreateInsertQuery(string tableName, System.Xml.XmlReader xmlRow, out string sql)
        {
            sql = string.Empty;
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            System.Text.StringBuilder values = new System.Text.StringBuilder();
            bool isValid = true;

            // PrepareSQLDataValue leaves the reader on the field's end element, or on the element
            // itself when it was empty or null. ReadToNextSibling then moves on to the next Field.
            bool NextNode = xmlRow.ReadToDescendant("Field");
            while (NextNode)
            {
                string sName = xmlRow.GetAttribute("Name");
                names.Append(sName);
                names.Append(",");

                string sValue = string.Empty;
                // Once a field is invalid, isValid stays false and no SQL is returned.
                isValid = isValid && PrepareSQLDataValue(xmlRow, out sValue);
                values.Append(sValue);
                values.Append(",");

                if (System.Xml.XmlNodeType.EndElement == xmlRow.NodeType || System.Xml.XmlNodeType.Element == xmlRow.NodeType)
                    NextNode = xmlRow.ReadToNextSibling("Field");
            }

            // remove trailing ","
            string columnList = names.ToString();
            // Each name and value was followed by a comma; trimming removes the last one.
            columnList = columnList.Trim();
            columnList = columnList.TrimEnd(',');
            isValid = isValid && !string.IsNullOrEmpty(columnList);

            string valueList = values.ToString();
            valueList = valueList.Trim();
            valueList = valueList.TrimEnd(',');
            isValid = isValid && !string.IsNullOrEmpty(valueList);

            if (isValid)
                sql = String.Format("INSERT INTO [{0}]({1}) VALUES({2})", tableName, columnList, valueList);
        }

        /// <summary>
        /// Key fields (IsPKey not 0) go into the WHERE clause joined with AND, and all others into
        /// SET. Example: id (key)=5 and name='x' give UPDATE [T] SET name=N'x' WHERE (id=5).
        /// </summary>
        private void CreateUpdateQuery(string tableName, System.Xml.XmlReader xmlRow, out string sql)
        {
            sql = string.Empty;
            System.Text.StringBuilder setBuilder = new System.Text.StringBuilder();
            System.Text.StringBuilder whereBuilder = new System.Text.StringBuilder();
            bool isValid = true;

            bool NextNode = xmlRow.ReadToDescendant("Field");
            while (NextNode)
            {
                string sName = xmlRow.GetAttribute("Name");
                isValid = isValid && !string.IsNullOrEmpty(sName);

                string sIsPKey = xmlRow.GetAttribute("IsPKey");
                bool IsPKey = (0 == CxCommon.ToInt(sIsPKey, 0)) ? false : true;

                string sValue = string.Empty;
                isValid = isValid && PrepareSQLDataValue(xmlRow, out sValue);
                string s = sName + "=" + sValue;

                if (IsPKey)
                {
                    if (0 != whereBuilder.Length)
                    {
                        whereBuilder.Append(" AND ");
                    }
                    whereBuilder.Append(s);
                }
                else
                {
                    setBuilder.Append(s);
                    setBuilder.Append(",");
                }

                if (System.Xml.XmlNodeType.EndElement == xmlRow.NodeType || System.Xml.XmlNodeType.Element == xmlRow.NodeType)
                    NextNode = xmlRow.ReadToNextSibling("Field");
            }

            // remove trailing ","
            string setList = setBuilder.ToString();
            setList = setList.Trim();
            setList = setList.TrimEnd(',');
            // A row needs at least one non-key field and one key field, or no SQL is built.
            isValid = isValid && !string.IsNullOrEmpty(setList);

            string whereList = whereBuilder.ToString();
            whereList = whereList.Trim();
            isValid = isValid && !string.IsNullOrEmpty(whereList);

            if (isValid)
                sql = String.Format("UPDATE [{0}] SET {1} WHERE ({2})", tableName, setList, whereList);
        }

        /// <summary>
        /// Only key fields are read and used. Non-key fields are skipped with their content unread,
        /// and ReadToNextSibling moves past them from their start tag.
        /// </summary>
        private void CreateDeleteQuery(string tableName, System.Xml.XmlReader xmlRow, out string sql)
        {
            sql = string.Empty;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            bool isValid = true;

            bool NextNode = xmlRow.ReadToDescendant("Field");
            while (NextNode)
            {
                string sName = xmlRow.GetAttribute("Name");
                isValid = isValid && !string.IsNullOrEmpty(sName);

                string sIsPKey = xmlRow.GetAttribute("IsPKey");
                bool IsPKey = (0 == CxCommon.ToInt(sIsPKey, 0)) ? false : true;

                if (IsPKey)
                {
                    string sValue = string.Empty;

                    isValid = isValid && PrepareSQLDataValue(xmlRow, out sValue);

                    if (0 != builder.Length)
                    {
                        builder.Append(" AND ");
                    }
                    builder.Append(sName);
                    builder.Append("=");
                    builder.Append(sValue);
                }

                if (System.Xml.XmlNodeType.EndElement == xmlRow.NodeType || System.Xml.XmlNodeType.Element == xmlRow.NodeType)
                    NextNode = xmlRow.ReadToNextSibling("Field");
            }

            string query = builder.ToString();
            // Without a key field no DELETE is built.
            isValid = isValid && !string.IsNullOrEmpty(query);

            if (isValid)
                sql = String.Format("DELETE [{0}] WHERE ({1})", tableName, query);
        }

        /// <summary>
        /// Turns one Field element into a SQL literal chosen by its ADOType attribute; it returns
        /// false for types it cannot handle.
        /// </summary>
        private bool PrepareSQLDataValue(System.Xml.XmlReader xmlField, out string strValue)
        {
            bool isValid = true;
            strValue = string.Empty;
            Globals.DataTypeEnum fieldType = (Globals.DataTypeEnum)Convert.ToUInt32(xmlField.GetAttribute("ADOType"));

            string sIsNull = xmlField.GetAttribute("IsNULL");
            bool isNull = (0 == CxCommon.ToInt(sIsNull, 0)) ? false : true;
            // A null field returns "NULL" without reading the element content.
            if (isNull)
            {
                strValue = "NULL";
                return isValid;
            }

            // image data is not transferred: the column is written as NULL
            // (hopefully no one will use a text field as adLongVarBinary)
            if (Globals.DataTypeEnum.adLongVarBinary == fieldType)
            {
                // This type always returns "NULL", whatever content the field has.
                strValue = "NULL";
                return isValid;
            }

            // check if content is empty
            string strText = string.Empty;
            // An empty element leaves the text empty. Otherwise the text or CDATA node is read,
            // and the reader stops on the end tag.
            if (!xmlField.IsEmptyElement)
            {
                isValid = isValid && xmlField.Read();
                if ((xmlField.NodeType == System.Xml.XmlNodeType.Text) || (xmlField.NodeType == System.Xml.XmlNodeType.CDATA))
                {
                    strText = xmlField.Value;
                    isValid = isValid && xmlField.Read();
                }
            }

            switch (fieldType)
            {
                // numeric types (we skip leading and training whitespaces)
                case Globals.DataTypeEnum.adSmallInt:           // 2
                case Globals.DataTypeEnum.adInteger:            // 3
                case Globals.DataTypeEnum.adSingle:             // 4
                case Globals.DataTypeEnum.adDouble:             // 5
                case Globals.DataTypeEnum.adBoolean:            // 11
                case Globals.DataTypeEnum.adDecimal:            // 14
                case Globals.DataTypeEnum.adTinyInt:            // 16
                case Globals.DataTypeEnum.adUnsignedTinyInt:    // 17
                case Globals.DataTypeEnum.adUnsignedSmallInt:   // 18
                case Globals.DataTypeEnum.adUnsignedInt:        // 19
                case Globals.DataTypeEnum.adBigInt:             // 20
                case Globals.DataTypeEnum.adUnsignedBigInt:     // 21
                case Globals.DataTypeEnum.adNumeric:            // 131
                    {
                        // Numbers are inserted unquoted, exactly as written in the XML.
                        strValue = strText;
                    }
                    break;

                // string types containing control chars and/or 0x00
                case Globals.DataTypeEnum.adBSTR:               // 8
                case Globals.DataTypeEnum.adChar:               // 129
                case Globals.DataTypeEnum.adWChar:              // 130
                case Globals.DataTypeEnum.adVarChar:            // 200
                case Globals.DataTypeEnum.adLongVarChar:        // 201
                case Globals.DataTypeEnum.adVarWChar:           // 202
                case Globals.DataTypeEnum.adLongVarWChar:       // 203
                    {
                        // all \n have to replace by \r\n', otherwise SQL String will be corrupt
                        if (strText.Contains("\n") && (!strText.Contains("\r\n")))
                        {
                            strText = strText.Replace("\n", "\r\n");
                        }

                        strValue = string.Format("N'{0}'", CxCommon.PSQL(strText, 0));
                    }
                    break;

                case Globals.DataTypeEnum.adDate:               // 7
                case Globals.DataTypeEnum.adDBDate:             // 133
                case Globals.DataTypeEnum.adDBTime:             // 134
                case Globals.DataTypeEnum.adDBTimeStamp:        // 135
                    {
                        // Style 121 reads the yyyy-MM-dd HH:mm:ss.fff form that ExportXML writes.
                        strValue = string.Format("CONVERT(DATETIME, '{0}', 121)", CxCommon.PSQL(strText, 0));
                    }
                    break;

                case Globals.DataTypeEnum.adCurrency:           // 6
                    {
                        // Currency text is quoted and cast to MONEY.
                        strValue = string.Format("CAST('{0}' AS MONEY)", CxCommon.PSQL(strText, 0));
                    }
                    break;

                case Globals.DataTypeEnum.adGUID:               // 72
                    {
                        // GUID text is quoted and converted to UNIQUEIDENTIFIER.
                        strValue = string.Format("CONVERT(UNIQUEIDENTIFIER, '{0}')", CxCommon.PSQL(strText, 0));
                    }
                    break;

                case Globals.DataTypeEnum.adVariant:            // 12
                    {
                        // adVarChar(length=255, encoding=Unicode, nullable=None)
                        strValue = string.Format("N'{0}'", CxCommon.PSQL(strText, 0));
                    }
                    // Variant values are sent as Unicode string literals, the same as the string
                    // types.
                    break;

                // Unknown or untested datatypes ...

                case Globals.DataTypeEnum.adIDispatch:          // 9
                case Globals.DataTypeEnum.adError:              // 10
                case Globals.DataTypeEnum.adIUnknown:           // 13
                case Globals.DataTypeEnum.adPropVariant:        // 138
                case Globals.DataTypeEnum.adArray:              // Array flag (0x2000)
                case Globals.DataTypeEnum.adEmpty:              // no value
                case Globals.DataTypeEnum.adUserDefined:        // User-defined variable
                case Globals.DataTypeEnum.adVarNumeric:         // A numeric value
                default:
                    // Any type not listed above makes the row invalid, so ImportXML throws and the
                    // import of this table stops.
                    isValid = false;
                    break;
            } // switch ...

            return isValid;
        }

        /// <summary>
        /// Uses the newest timestamp in each sync table. A year of 1900 or earlier is treated as no
        /// date and stored as DateTime.MinValue.
        /// </summary>
        private void ReadLastImportExportDate()
        {
            object o;

            CxSqlCe.DBLookup("max (dtTimestamp)", "CxSyncImport", "", out o);
            if (1900 < Convert.ToDateTime(o).Year)
            {
                this.lastImportDate = Convert.ToDateTime(o);
            }
            else
            {
                this.lastImportDate = DateTime.MinValue;
            }

            CxSqlCe.DBLookup("max (dtTimestamp)", "CxSyncExport", "", out o);
            if (1900 < Convert.ToDateTime(o).Year)
            {
                this.lastExportDate = Convert.ToDateTime(o);
            }
            else
            {
                this.lastExportDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Example: 3 export tables and 5 import tables give 4 + 3 + 5 = 12 progress steps.
        /// </summary>
        private int GetProgressMaximum()
        {
            int maximum = 4; // cab files, cleanup (twice) and finished
            object o;

            CxSqlCe.DBLookup("count(*)", "CxSyncExport", "", out o);
            maximum += Convert.ToInt32(o);

            CxSqlCe.DBLookup("count(*)", "CxSyncImport", "", out o);
            maximum += Convert.ToInt32(o);

            return maximum;
        }
        #endregion
    }
}
