namespace ObvaZo.Mobile.CxSync
{
  partial class ReadForm
  {
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.TextBox textRead;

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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReadForm));
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.textRead = new System.Windows.Forms.TextBox();
      this.SuspendLayout();
      // 
      // textRead
      // 
      resources.ApplyResources(this.textRead, "textRead");
      this.textRead.Name = "textRead";
      this.textRead.TextChanged += new System.EventHandler(this.OnReadChanged);
      // 
      // ReadForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      resources.ApplyResources(this, "$this");
      this.BackColor = System.Drawing.Color.LightYellow;
      this.Controls.Add(this.textRead);
      this.Menu = this.mainMenu1;
      this.MinimizeBox = false;
      this.Name = "ReadForm";
      this.Load += new System.EventHandler(this.ReadForm_Load);
      this.ResumeLayout(false);
    }

    #endregion
  }
}
