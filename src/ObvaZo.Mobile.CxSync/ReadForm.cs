/*
 * Waits for XML text to be typed or scanned into the text box, then pulls connection settings out
 * of a Data element. Each text change is checked, and once a closing Data tag appears ParseXML
 * fills the fields, which callers read through the properties. A successful parse sets the dialog
 * result to OK; an error is reported and the result set to Cancel.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using ObvaZo.Mobile.CxPool;

namespace ObvaZo.Mobile.CxSync
{
  public partial class ReadForm : Form
  {
    #region Fields

    string mandat;
    string url;
    string toPartnerID;
    string alias;

    #endregion

    #region Properties

    public string Mandat
    {
      get { return this.mandat; }
    }

    public string Alias
    {
      get { return this.alias; }
    }

    public string ToPartnerID
    {
      get { return this.toPartnerID; }
    }
    
    public string Url
    {
      get { return this.url; }
    }

    #endregion

    #region Constructors

    public ReadForm()
    {
      InitializeComponent();
    }

    #endregion

    #region Events

    private void ReadForm_Load(object sender, EventArgs e)
    {
      this.textRead.Text = string.Empty;
      this.textRead.Focus();
    }

    private void OnReadChanged(object sender, EventArgs e)
    {
      // Parsing waits for the closing tag, since partial input would fail to parse.
      if (this.textRead.Text.Contains("</Data>"))
      {
        try
        {
          ParseXML();
          this.DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
          CxCommon.HandleError(this, ex);
          this.DialogResult = DialogResult.Cancel;
        }
      }
    }

    #endregion

    #region Methods

    private void ParseXML()
    {
      string xml = string.Empty;

      // Any text before the XML declaration is dropped; with no declaration the method returns,
      // leaving every field unset.
      if (this.textRead.Text.StartsWith(@"<?xml version="))
      {
        xml = this.textRead.Text;
      }
      else if (this.textRead.Text.Contains(@"<?xml version="))
      {
        int pos = this.textRead.Text.IndexOf(@"<?xml version=");
        xml = this.textRead.Text.Substring(pos, this.textRead.Text.Length - pos);
      }

      if (xml == string.Empty)
        return;

      XmlReaderSettings xrs = new XmlReaderSettings();
      xrs.IgnoreComments = true;
      xrs.IgnoreProcessingInstructions = true;
      xrs.IgnoreWhitespace = true;

      using (XmlReader reader = XmlReader.Create(new StringReader(xml), xrs))
      {
        //move to the root element
        reader.MoveToContent();

        // Only a root named Data is read; any other root leaves the fields unset.
        if (reader.IsStartElement("Data") && reader.NodeType == XmlNodeType.Element)
        {
          url = reader.GetAttribute("URL");
          toPartnerID = reader.GetAttribute("Partner");
          alias = reader.GetAttribute("Alias");

          // Read moves to the first child, so for <Data URL="u">M</Data> mandat becomes "M"; a
          // non-text child leaves mandat unset.
          reader.Read();
          if (XmlNodeType.Text == reader.NodeType)
          {
            mandat = reader.Value;
          }
        }
      }
    }

    #endregion
  }
}
