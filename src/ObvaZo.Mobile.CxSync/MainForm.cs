/*
 * Hosts the BackgroundJob that does the syncing and puts the mandate settings and the job's status
 * on screen. On load the form registers the acknowledgement tables, starts the job and copies the
 * job's MandatConfigData into the settings tab. Saving writes the tab back to that object, which
 * then reloads it. The job reports from its own thread through RefreshStatusTab, StepProgress and
 * SetDeviceTime, and each of these hands its work to the UI thread. Closing may ask to save and to
 * confirm, and it stops the job only when the close goes ahead.
 */
using System;
using System.Data.SqlServerCe;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObvaZo.Mobile.CxPool;
using ObvaZo.Mobile.CxSync.Properties;

namespace ObvaZo.Mobile.CxSync
{
  public partial class MainForm : Form
  {
    #region Fields

    /// <summary>
    /// Created with this form as its owner; the form reads its mandatConfigData and
    /// downloadedCabNames directly.
    /// </summary>
    internal BackgroundJob backgroundJob;
    /// <summary>
    /// Set by every TextChanged and SelectedIndexChanged handler of the settings tab, and cleared
    /// only at the end of ShowSettings.
    /// </summary>
    bool settingsChanged;
    /// <summary>
    /// Set only by OnUninstall, so that MainForm_Closing skips both of its prompts.
    /// </summary>
    bool closeConfirmed;

    /// <summary>
    /// Eight ushorts in sequential layout, in the order of the native SYSTEMTIME, so the field
    /// order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEMTIME
    {
      public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    /// <summary>
    /// SetSystemTime expects UTC fields, and its result is ignored in SetDeviceTime.
    /// </summary>
    [DllImport("coredll.dll")]
    static extern bool SetSystemTime(ref SYSTEMTIME time);

    #endregion

    #region Constructors

    public MainForm()
    {
      InitializeComponent();
      // Made after InitializeComponent because the job is handed this form; it is started only in
      // MainForm_Load.
      this.backgroundJob = new BackgroundJob(this);
    }

    #endregion

    #region Events

    private void MainForm_Load(object sender, EventArgs e)
    {
      // The acknowledgement tables: exported as syncCxAck_t, received from the partner.
      CxPool.CxSync.AddExportTable("syncCxAck_s", "1.0", TrackingOptions.Insert, 0, false);
      CxPool.CxSync.AddImportTable("syncCxAck_t", "1.0", 0);

      // ShowSettings runs after Start and reads the job's mandatConfigData, so the tab shows
      // whatever the job holds at that moment.
      this.backgroundJob.Start();
      ShowSettings();
    }

    private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (!this.closeConfirmed)
      {
        // The save question comes only when something changed. If the user then answers No to
        // closing, the settings stay saved even though the form stays open.
        if (this.settingsChanged && DialogResult.Yes == CxCommon.ShowQuestion(Resources.AskSave))
        {
          SaveSettings();
        }
        if (DialogResult.Yes != CxCommon.ShowQuestion(Resources.AskClose))
        {
          e.Cancel = true;
          return;
        }
      }
      // Reached when the close is confirmed, or at once after an uninstall, because closeConfirmed
      // skips both prompts.
      this.notifyIcon.Visible = false;
      this.backgroundJob.Stop();
    }

    private void OnSettingChanged(object sender, EventArgs e)
    {
      this.settingsChanged = true;
    }

    private void OnSync(object sender, EventArgs e)
    {
      // A sync that is already pending gets a message instead of a second start.
      if (BackgroundJob.ESyncStatus.Pending == this.backgroundJob.SyncStatus)
      {
        CxCommon.ShowInformation(Resources.SyncPending);
      }
      else
      {
        this.backgroundJob.SynchronizeNow();
      }
    }

    private void OnStop(object sender, EventArgs e)
    {
      this.backgroundJob.StopSynchronize();
    }

    private void OnInstall(object sender, EventArgs e)
    {
      // The installer helper installs every .cab of the download folder.
      CxCommon.LaunchAppAsync(CxAppConfig.AppPath + "\\" + Globals.CABINSTALLER, "\"" + Helper.GetCabDestinationDir() + "\"");
      // Clearing the list keeps the button off: RefreshStatusTab re-enables it only when the job
      // has cab names again. The notify-icon menu item runs this same handler.
      this.backgroundJob.downloadedCabNames.Clear();
      this.buttonInstall.Enabled = false;
      this.notifyIcon.Visible = false;
    }

    private void OnShowApp(object sender, EventArgs e)
    {
      this.Show();
      this.Activate();
    }

    private void OnRead(object sender, EventArgs e)
    {
      // The using block disposes the dialog after it closes, whatever the result.
      using (ReadForm readForm = new ReadForm())
      {
        if (DialogResult.OK == readForm.ShowDialog())
        {
          // A scan without data leaves the settings as they are.
          if (readForm.Mandat != null) this.textMandat.Text = readForm.Mandat;
          if (readForm.Url != null) this.textUrl.Text = readForm.Url;
          if (readForm.ToPartnerID != null) this.textToPartnerID.Text = readForm.ToPartnerID;
          if (readForm.Alias != null) this.textAlias.Text = readForm.Alias;
        }
      }
    }

    private void OnSave(object sender, EventArgs e)
    {
      SaveSettings();
    }

    private void OnReInit(object sender, EventArgs e)
    {
      if (DialogResult.Yes == CxCommon.ShowQuestion(Resources.AskReInit))
      {
        CxPool.CxSync.ReinitializeExport();
        CxPool.CxSync.ReinitializeImport();
      }
    }

    private void OnUninstall(object sender, EventArgs e)
    {
      CxCommon.ShowInformation(Resources.InfoUninstall);
      if (DialogResult.Yes == CxCommon.ShowQuestion(Resources.AskUninstall))
      {
        // The uninstaller gets the quoted application folder, and the close then skips the prompts
        // and only stops the job.
        CxCommon.LaunchAppAsync(CxAppConfig.AppPath + "\\" + Globals.CABUNINSTALLER, "\"" + CxAppConfig.AppPath + "\"");
        this.closeConfirmed = true;
        this.Close();
      }
    }

    private void OnExit(object sender, EventArgs e)
    {
      this.Close();
    }

    #endregion

    #region Methods

    private void ShowSettings()
    {
      MandatConfigData data = this.backgroundJob.mandatConfigData;
      // Each assignment fires OnSettingChanged, which is why the flag is reset only after the last
      // one.
      this.textMandat.Text = data.Mandat;
      this.textAlias.Text = data.Alias;
      this.textPassword.Text = data.Password;
      this.textMyAlias.Text = data.MyAlias;
      this.textMyPartnerID.Text = data.MyPartnerID;
      this.textToPartnerID.Text = data.ToPartnerID;
      this.textUrl.Text = data.Url;
      this.textPort.Text = data.Port.ToString();
      // The IntervalIndex must lie between -1 and 12 (13 items), or the ComboBox throws
      // ArgumentOutOfRangeException.
      this.comboInterval.SelectedIndex = data.IntervalIndex;
      this.settingsChanged = false;
    }

    private void SaveSettings()
    {
      MandatConfigData data = this.backgroundJob.mandatConfigData;
      data.Mandat = this.textMandat.Text;
      data.Alias = this.textAlias.Text;
      data.Password = this.textPassword.Text;
      data.MyAlias = this.textMyAlias.Text;
      data.MyPartnerID = this.textMyPartnerID.Text;
      data.ToPartnerID = this.textToPartnerID.Text;
      data.Url = this.textUrl.Text;
      data.Port = CxCommon.ToInt(this.textPort.Text, Globals.CXSYNCGATEWAY_DEFAULT_PORT);
      data.IntervalIndex = this.comboInterval.SelectedIndex;
      data.SaveData();
      // reload, so that the window shows what is stored now (an empty partner id reads as the device id)
      data.LoadData();
      ShowSettings();
    }

    /// <summary>
    /// Called by the background job: shows the connection state, the last sync, import and export
    /// and the time to the next sync.
    /// </summary>
    public void RefreshStatusTab(BackgroundJob.ESyncStatus status, bool cabFileDownloaded, int checkConnectionTime, int minutesTillNextSync,
      DateTime lastSyncDate, DateTime lastImportDate, DateTime lastExportDate)
    {
      // The job calls this from another thread. BeginInvoke posts the same call with the captured
      // arguments to the UI thread and returns without waiting.
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(delegate { RefreshStatusTab(status, cabFileDownloaded, checkConnectionTime, minutesTillNextSync, lastSyncDate, lastImportDate, lastExportDate); }));
        return;
      }

      switch (status)
      {
        // A status outside these five cases leaves the connection text as it was.
        case BackgroundJob.ESyncStatus.Ready: this.textConnection.Text = Resources.textConnectionReady + " " + FormatDate(lastSyncDate); break;
        case BackgroundJob.ESyncStatus.NoConnection: this.textConnection.Text = Resources.textConnectionNone; break;
        case BackgroundJob.ESyncStatus.Pending: this.textConnection.Text = Resources.textConnectionPending; break;
        case BackgroundJob.ESyncStatus.InstallPending: this.textConnection.Text = Resources.textConnectionInstallPending; break;
        case BackgroundJob.ESyncStatus.Failed: this.textConnection.Text = Resources.textConnectionFailed; break;
      }
      this.textLastImport.Text = FormatDate(lastImportDate);
      this.textLastExport.Text = FormatDate(lastExportDate);

      if (checkConnectionTime <= 0)
      {
        // the start and the end of a sync carry no time to the next sync: the label stays
      }
      else if (minutesTillNextSync < 0)
      {
        this.labelNextSync1.Text = Resources.labelNextSync1 + " " + Resources.textNextSyncInaktiv;
      }
      else
      {
        // the minutes left, less the seconds gone of the current minute
        int seconds = Math.Max(0, minutesTillNextSync * 60 - checkConnectionTime % 60);
        // A worked example: 2 minutes left and checkConnectionTime 75 give 120 - 15 = 105 seconds,
        // so the minutes-seconds format shows 01 and 45. With 0 minutes left, Math.Max keeps the
        // result at 0, which uses the seconds format with 00.
        string format = seconds >= 3600 ? Resources.textNextSyncHM : (seconds >= 60 ? Resources.textNextSyncMS : Resources.textNextSyncS);
        this.labelNextSync1.Text = Resources.labelNextSync1 + " " + format.Replace("%hh", (seconds / 3600).ToString("00"))
          .Replace("%mm", (seconds / 60 % 60).ToString("00")).Replace("%ss", (seconds % 60).ToString("00"));
      }

      // Stop is only available while a sync is pending.
      this.buttonStop.Enabled = BackgroundJob.ESyncStatus.Pending == status;
      this.buttonInstall.Enabled = this.backgroundJob.downloadedCabNames != null && this.backgroundJob.downloadedCabNames.Count > 0;
      if (cabFileDownloaded)
      {
        this.notifyIcon.Visible = true;
        // The balloon is shown for 10000 ms, and the icon stays visible until an install or a
        // close hides it.
        this.notifyIcon.ShowBalloonTip(10000, this.Text, Resources.notifyInstallPending1 + " " + FormatDate(lastSyncDate), ToolTipIcon.Info);
      }
    }

    /// <summary>
    /// Called by the background job: an empty text starts a run of step steps, else the bar moves
    /// on by step and shows the text.
    /// </summary>
    public void StepProgress(int step, string text)
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new MethodInvoker(delegate { StepProgress(step, text); }));
        return;
      }

      if (string.IsNullOrEmpty(text))
      {
        // Maximum must not be negative, or the ProgressBar throws; Value is then reset to 0 for
        // the new run.
        this.progressBar.Maximum = step;
        this.progressBar.Value = 0;
        this.labelProgress.Text = string.Empty;
      }
      else
      {
        // The clamp keeps Value in range, since the ProgressBar throws otherwise; for example,
        // Maximum 5, Value 4 and step 3 give 5.
        this.progressBar.Value = Math.Min(this.progressBar.Value + step, this.progressBar.Maximum);
        this.labelProgress.Text = text;
      }
    }

    /// <summary>
    /// Sets the device clock to the gateway's UTC time; DateTime.MinValue means no time was sent.
    /// </summary>
    public void SetDeviceTime(DateTime utc)
    {
      // DateTime.MinValue stands for no time sent, so the clock stays unchanged.
      if (DateTime.MinValue == utc)
        return;

      SYSTEMTIME time = new SYSTEMTIME();
      // The fields are copied as given, with no conversion, so the caller has to pass a UTC time.
      time.wYear = (ushort)utc.Year;
      time.wMonth = (ushort)utc.Month;
      // The DayOfWeek enum counts from Sunday = 0, as wDayOfWeek does.
      time.wDayOfWeek = (ushort)utc.DayOfWeek;
      time.wDay = (ushort)utc.Day;
      time.wHour = (ushort)utc.Hour;
      time.wMinute = (ushort)utc.Minute;
      time.wSecond = (ushort)utc.Second;
      time.wMilliseconds = (ushort)utc.Millisecond;
      SetSystemTime(ref time);
    }

    private static string FormatDate(DateTime date)
    {
      // A missing date (MinValue) shows as "-"; any other date uses the current culture's short
      // date and time pattern.
      return DateTime.MinValue == date ? "-" : date.ToString("g");
    }

    #endregion
  }
}
