/*
 * Shows an error text in a read-only text box on a topmost, light-yellow form that has no control
 * box. The caller sets ErrorMessage, the Load handler copies it into the text box, and the close
 * button closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObvaZo.Mobile.CxPool
{
    public class ErrorForm : System.Windows.Forms.Form
    {
        TextBox textError;
        System.Windows.Forms.Label label1;
        System.Windows.Forms.PictureBox pictureBox;
        System.Windows.Forms.Button buttonClose;
        
        public ErrorForm()
        {
            // Required for Windows Form Designer support
            InitializeComponent();
        }
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }
        
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorForm));
            this.textError = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textError
            // 
            resources.ApplyResources(this.textError, "textError");
            this.textError.Name = "textError";
            this.textError.ReadOnly = true;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // pictureBox
            // 
            resources.ApplyResources(this.pictureBox, "pictureBox");
            this.pictureBox.Name = "pictureBox";
            // 
            // buttonClose
            // 
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Click += new System.EventHandler(this.OnClose);
            // 
            // ErrorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.LightYellow;
            this.ControlBox = false;
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textError);
            this.MinimizeBox = false;
            this.Name = "ErrorForm";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ErrorForm_Load);
            this.ResumeLayout(false);
        }
        #endregion
        /// <summary>
        /// Only a value set before the form loads is shown, because the text box is filled once in
        /// the Load handler.
        /// </summary>
        string error = string.Empty;
        public string ErrorMessage
        {
            set{error = value;}
        }

        private void ErrorForm_Load(object sender, EventArgs e)
        {
            // A later change to ErrorMessage does not update the visible text.
            this.textError.Text = error;
        }

        private void OnClose(object sender, EventArgs e)
        {
            // The close button is the only way out, as the control box is turned off.
            this.Close();
        }
    }
}
