namespace ObvaZo.Mobile.CxSync
{
  partial class MainForm
  {
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.MenuItem menuItemExit;
    private System.Windows.Forms.MenuItem menuItemMenu;
    private System.Windows.Forms.MenuItem menuItemReInit;
    private System.Windows.Forms.MenuItem menuItemUninstall;
    private System.Windows.Forms.TabControl tabControl;
    private System.Windows.Forms.TabPage tabStatus;
    private System.Windows.Forms.TabPage tabSettings;
    private System.Windows.Forms.NotifyIcon notifyIcon;
    private System.Windows.Forms.ContextMenu contextMenuNotify;
    private System.Windows.Forms.MenuItem menuItemNotifyShow;
    private System.Windows.Forms.MenuItem menuItemNotifyInstall;
    private System.Windows.Forms.Label labelConnection;
    private System.Windows.Forms.Label textConnection;
    private System.Windows.Forms.Label labelLastImport;
    private System.Windows.Forms.Label textLastImport;
    private System.Windows.Forms.Label labelLastExport;
    private System.Windows.Forms.Label textLastExport;
    private System.Windows.Forms.Label labelNextSync1;
    private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.Label labelProgress;
    private System.Windows.Forms.Button buttonSync;
    private System.Windows.Forms.Button buttonStop;
    private System.Windows.Forms.Button buttonInstall;
    private System.Windows.Forms.Label labelMandat;
    private System.Windows.Forms.TextBox textMandat;
    private System.Windows.Forms.Label labelAlias;
    private System.Windows.Forms.TextBox textAlias;
    private System.Windows.Forms.Label labelPassword;
    private System.Windows.Forms.TextBox textPassword;
    private System.Windows.Forms.Label labelMyAlias;
    private System.Windows.Forms.TextBox textMyAlias;
    private System.Windows.Forms.Label labelMyPartnerID;
    private System.Windows.Forms.TextBox textMyPartnerID;
    private System.Windows.Forms.Label labelToPartnerID;
    private System.Windows.Forms.TextBox textToPartnerID;
    private System.Windows.Forms.Label labelUrl;
    private System.Windows.Forms.TextBox textUrl;
    private System.Windows.Forms.Label labelPort;
    private System.Windows.Forms.TextBox textPort;
    private System.Windows.Forms.Label labelInterval;
    private System.Windows.Forms.ComboBox comboInterval;
    private System.Windows.Forms.Button buttonRead;
    private System.Windows.Forms.Button buttonSave;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
      this.components = new System.ComponentModel.Container();
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.menuItemExit = new System.Windows.Forms.MenuItem();
      this.menuItemMenu = new System.Windows.Forms.MenuItem();
      this.menuItemReInit = new System.Windows.Forms.MenuItem();
      this.menuItemUninstall = new System.Windows.Forms.MenuItem();
      this.tabControl = new System.Windows.Forms.TabControl();
      this.tabStatus = new System.Windows.Forms.TabPage();
      this.tabSettings = new System.Windows.Forms.TabPage();
      this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
      this.contextMenuNotify = new System.Windows.Forms.ContextMenu();
      this.menuItemNotifyShow = new System.Windows.Forms.MenuItem();
      this.menuItemNotifyInstall = new System.Windows.Forms.MenuItem();
      this.labelConnection = new System.Windows.Forms.Label();
      this.textConnection = new System.Windows.Forms.Label();
      this.labelLastImport = new System.Windows.Forms.Label();
      this.textLastImport = new System.Windows.Forms.Label();
      this.labelLastExport = new System.Windows.Forms.Label();
      this.textLastExport = new System.Windows.Forms.Label();
      this.labelNextSync1 = new System.Windows.Forms.Label();
      this.progressBar = new System.Windows.Forms.ProgressBar();
      this.labelProgress = new System.Windows.Forms.Label();
      this.buttonSync = new System.Windows.Forms.Button();
      this.buttonStop = new System.Windows.Forms.Button();
      this.buttonInstall = new System.Windows.Forms.Button();
      this.labelMandat = new System.Windows.Forms.Label();
      this.textMandat = new System.Windows.Forms.TextBox();
      this.labelAlias = new System.Windows.Forms.Label();
      this.textAlias = new System.Windows.Forms.TextBox();
      this.labelPassword = new System.Windows.Forms.Label();
      this.textPassword = new System.Windows.Forms.TextBox();
      this.labelMyAlias = new System.Windows.Forms.Label();
      this.textMyAlias = new System.Windows.Forms.TextBox();
      this.labelMyPartnerID = new System.Windows.Forms.Label();
      this.textMyPartnerID = new System.Windows.Forms.TextBox();
      this.labelToPartnerID = new System.Windows.Forms.Label();
      this.textToPartnerID = new System.Windows.Forms.TextBox();
      this.labelUrl = new System.Windows.Forms.Label();
      this.textUrl = new System.Windows.Forms.TextBox();
      this.labelPort = new System.Windows.Forms.Label();
      this.textPort = new System.Windows.Forms.TextBox();
      this.labelInterval = new System.Windows.Forms.Label();
      this.comboInterval = new System.Windows.Forms.ComboBox();
      this.buttonRead = new System.Windows.Forms.Button();
      this.buttonSave = new System.Windows.Forms.Button();
      this.tabControl.SuspendLayout();
      this.tabStatus.SuspendLayout();
      this.tabSettings.SuspendLayout();
      this.SuspendLayout();
      // 
      // mainMenu1
      // 
      this.mainMenu1.MenuItems.Add(this.menuItemExit);
      this.mainMenu1.MenuItems.Add(this.menuItemMenu);
      this.menuItemMenu.MenuItems.Add(this.menuItemReInit);
      this.menuItemMenu.MenuItems.Add(this.menuItemUninstall);
      resources.ApplyResources(this.menuItemExit, "menuItemExit");
      this.menuItemExit.Click += new System.EventHandler(this.OnExit);
      resources.ApplyResources(this.menuItemMenu, "menuItemMenu");
      resources.ApplyResources(this.menuItemReInit, "menuItemReInit");
      this.menuItemReInit.Click += new System.EventHandler(this.OnReInit);
      resources.ApplyResources(this.menuItemUninstall, "menuItemUninstall");
      this.menuItemUninstall.Click += new System.EventHandler(this.OnUninstall);
      // 
      // tabControl
      // 
      this.tabControl.Controls.Add(this.tabStatus);
      this.tabControl.Controls.Add(this.tabSettings);
      resources.ApplyResources(this.tabControl, "tabControl");
      this.tabControl.Name = "tabControl";
      this.tabControl.SelectedIndex = 0;
      // 
      // tabStatus
      // 
      this.tabStatus.BackColor = System.Drawing.Color.LightYellow;
      this.tabStatus.Controls.Add(this.buttonInstall);
      this.tabStatus.Controls.Add(this.buttonStop);
      this.tabStatus.Controls.Add(this.buttonSync);
      this.tabStatus.Controls.Add(this.labelProgress);
      this.tabStatus.Controls.Add(this.progressBar);
      this.tabStatus.Controls.Add(this.labelNextSync1);
      this.tabStatus.Controls.Add(this.textLastExport);
      this.tabStatus.Controls.Add(this.labelLastExport);
      this.tabStatus.Controls.Add(this.textLastImport);
      this.tabStatus.Controls.Add(this.labelLastImport);
      this.tabStatus.Controls.Add(this.textConnection);
      this.tabStatus.Controls.Add(this.labelConnection);
      resources.ApplyResources(this.tabStatus, "tabStatus");
      this.tabStatus.Name = "tabStatus";
      // 
      // labelConnection
      // 
      resources.ApplyResources(this.labelConnection, "labelConnection");
      this.labelConnection.Name = "labelConnection";
      // 
      // textConnection
      // 
      resources.ApplyResources(this.textConnection, "textConnection");
      this.textConnection.Name = "textConnection";
      // 
      // labelLastImport
      // 
      resources.ApplyResources(this.labelLastImport, "labelLastImport");
      this.labelLastImport.Name = "labelLastImport";
      // 
      // textLastImport
      // 
      resources.ApplyResources(this.textLastImport, "textLastImport");
      this.textLastImport.Name = "textLastImport";
      // 
      // labelLastExport
      // 
      resources.ApplyResources(this.labelLastExport, "labelLastExport");
      this.labelLastExport.Name = "labelLastExport";
      // 
      // textLastExport
      // 
      resources.ApplyResources(this.textLastExport, "textLastExport");
      this.textLastExport.Name = "textLastExport";
      // 
      // labelNextSync1
      // 
      resources.ApplyResources(this.labelNextSync1, "labelNextSync1");
      this.labelNextSync1.Name = "labelNextSync1";
      // 
      // progressBar
      // 
      resources.ApplyResources(this.progressBar, "progressBar");
      this.progressBar.Name = "progressBar";
      // 
      // labelProgress
      // 
      resources.ApplyResources(this.labelProgress, "labelProgress");
      this.labelProgress.Name = "labelProgress";
      // 
      // buttonSync
      // 
      resources.ApplyResources(this.buttonSync, "buttonSync");
      this.buttonSync.Name = "buttonSync";
      this.buttonSync.Click += new System.EventHandler(this.OnSync);
      // 
      // buttonStop
      // 
      resources.ApplyResources(this.buttonStop, "buttonStop");
      this.buttonStop.Enabled = false;
      this.buttonStop.Name = "buttonStop";
      this.buttonStop.Click += new System.EventHandler(this.OnStop);
      // 
      // buttonInstall
      // 
      resources.ApplyResources(this.buttonInstall, "buttonInstall");
      this.buttonInstall.Enabled = false;
      this.buttonInstall.Name = "buttonInstall";
      this.buttonInstall.Click += new System.EventHandler(this.OnInstall);
      // 
      // tabSettings
      // 
      this.tabSettings.BackColor = System.Drawing.Color.LightYellow;
      this.tabSettings.Controls.Add(this.buttonSave);
      this.tabSettings.Controls.Add(this.buttonRead);
      this.tabSettings.Controls.Add(this.comboInterval);
      this.tabSettings.Controls.Add(this.labelInterval);
      this.tabSettings.Controls.Add(this.textPort);
      this.tabSettings.Controls.Add(this.labelPort);
      this.tabSettings.Controls.Add(this.textUrl);
      this.tabSettings.Controls.Add(this.labelUrl);
      this.tabSettings.Controls.Add(this.textToPartnerID);
      this.tabSettings.Controls.Add(this.labelToPartnerID);
      this.tabSettings.Controls.Add(this.textMyPartnerID);
      this.tabSettings.Controls.Add(this.labelMyPartnerID);
      this.tabSettings.Controls.Add(this.textMyAlias);
      this.tabSettings.Controls.Add(this.labelMyAlias);
      this.tabSettings.Controls.Add(this.textPassword);
      this.tabSettings.Controls.Add(this.labelPassword);
      this.tabSettings.Controls.Add(this.textAlias);
      this.tabSettings.Controls.Add(this.labelAlias);
      this.tabSettings.Controls.Add(this.textMandat);
      this.tabSettings.Controls.Add(this.labelMandat);
      resources.ApplyResources(this.tabSettings, "tabSettings");
      this.tabSettings.Name = "tabSettings";
      // 
      // labelMandat
      // 
      resources.ApplyResources(this.labelMandat, "labelMandat");
      this.labelMandat.Name = "labelMandat";
      // 
      // textMandat
      // 
      resources.ApplyResources(this.textMandat, "textMandat");
      this.textMandat.Name = "textMandat";
      this.textMandat.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelAlias
      // 
      resources.ApplyResources(this.labelAlias, "labelAlias");
      this.labelAlias.Name = "labelAlias";
      // 
      // textAlias
      // 
      resources.ApplyResources(this.textAlias, "textAlias");
      this.textAlias.Name = "textAlias";
      this.textAlias.ReadOnly = true;
      this.textAlias.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelPassword
      // 
      resources.ApplyResources(this.labelPassword, "labelPassword");
      this.labelPassword.Name = "labelPassword";
      // 
      // textPassword
      // 
      resources.ApplyResources(this.textPassword, "textPassword");
      this.textPassword.Name = "textPassword";
      this.textPassword.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelMyAlias
      // 
      resources.ApplyResources(this.labelMyAlias, "labelMyAlias");
      this.labelMyAlias.Name = "labelMyAlias";
      // 
      // textMyAlias
      // 
      resources.ApplyResources(this.textMyAlias, "textMyAlias");
      this.textMyAlias.Name = "textMyAlias";
      this.textMyAlias.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelMyPartnerID
      // 
      resources.ApplyResources(this.labelMyPartnerID, "labelMyPartnerID");
      this.labelMyPartnerID.Name = "labelMyPartnerID";
      // 
      // textMyPartnerID
      // 
      resources.ApplyResources(this.textMyPartnerID, "textMyPartnerID");
      this.textMyPartnerID.Name = "textMyPartnerID";
      this.textMyPartnerID.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelToPartnerID
      // 
      resources.ApplyResources(this.labelToPartnerID, "labelToPartnerID");
      this.labelToPartnerID.Name = "labelToPartnerID";
      // 
      // textToPartnerID
      // 
      resources.ApplyResources(this.textToPartnerID, "textToPartnerID");
      this.textToPartnerID.Name = "textToPartnerID";
      this.textToPartnerID.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelUrl
      // 
      resources.ApplyResources(this.labelUrl, "labelUrl");
      this.labelUrl.Name = "labelUrl";
      // 
      // textUrl
      // 
      resources.ApplyResources(this.textUrl, "textUrl");
      this.textUrl.Name = "textUrl";
      this.textUrl.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelPort
      // 
      resources.ApplyResources(this.labelPort, "labelPort");
      this.labelPort.Name = "labelPort";
      // 
      // textPort
      // 
      resources.ApplyResources(this.textPort, "textPort");
      this.textPort.Name = "textPort";
      this.textPort.TextChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // labelInterval
      // 
      resources.ApplyResources(this.labelInterval, "labelInterval");
      this.labelInterval.Name = "labelInterval";
      // 
      // comboInterval
      // 
      resources.ApplyResources(this.comboInterval, "comboInterval");
      this.comboInterval.Name = "comboInterval";
      this.comboInterval.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboInterval.Items.AddRange(new object[] {
            resources.GetString("comboInterval.Items"),
            resources.GetString("comboInterval.Items1"),
            resources.GetString("comboInterval.Items2"),
            resources.GetString("comboInterval.Items3"),
            resources.GetString("comboInterval.Items4"),
            resources.GetString("comboInterval.Items5"),
            resources.GetString("comboInterval.Items6"),
            resources.GetString("comboInterval.Items7"),
            resources.GetString("comboInterval.Items8"),
            resources.GetString("comboInterval.Items9"),
            resources.GetString("comboInterval.Items10"),
            resources.GetString("comboInterval.Items11"),
            resources.GetString("comboInterval.Items12")});
      this.comboInterval.SelectedIndexChanged += new System.EventHandler(this.OnSettingChanged);
      // 
      // buttonRead
      // 
      resources.ApplyResources(this.buttonRead, "buttonRead");
      this.buttonRead.Name = "buttonRead";
      this.buttonRead.Click += new System.EventHandler(this.OnRead);
      // 
      // buttonSave
      // 
      resources.ApplyResources(this.buttonSave, "buttonSave");
      this.buttonSave.Name = "buttonSave";
      this.buttonSave.Click += new System.EventHandler(this.OnSave);
      // 
      // notifyIcon
      // 
      this.notifyIcon.ContextMenu = this.contextMenuNotify;
      this.notifyIcon.Icon = ObvaZo.Mobile.CxSync.Properties.Resources.NotificationIcon;
      resources.ApplyResources(this.notifyIcon, "notifyIcon");
      this.contextMenuNotify.MenuItems.Add(this.menuItemNotifyShow);
      this.contextMenuNotify.MenuItems.Add(this.menuItemNotifyInstall);
      this.menuItemNotifyShow.Text = ObvaZo.Mobile.CxSync.Properties.Resources.notifyShowApp;
      this.menuItemNotifyShow.Click += new System.EventHandler(this.OnShowApp);
      this.menuItemNotifyInstall.Text = ObvaZo.Mobile.CxSync.Properties.Resources.notifyInstallPending2;
      this.menuItemNotifyInstall.Click += new System.EventHandler(this.OnInstall);
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      resources.ApplyResources(this, "$this");
      this.BackColor = System.Drawing.Color.LightYellow;
      this.Controls.Add(this.tabControl);
      this.Menu = this.mainMenu1;
      this.MinimizeBox = false;
      this.Name = "MainForm";
      this.Load += new System.EventHandler(this.MainForm_Load);
      this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
      this.tabControl.ResumeLayout(false);
      this.tabStatus.ResumeLayout(false);
      this.tabSettings.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    #endregion
  }
}
