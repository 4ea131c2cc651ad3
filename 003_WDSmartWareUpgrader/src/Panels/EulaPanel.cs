/*
 * Shows the license agreement in a browser control filling a one-cell table panel; the constructor
 * lays out the controls, then loads a file named by a localized string from the locale directory.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WD_SmartWare_Upgrader.Utilities;

namespace WD_SmartWare_Upgrader.Panels
{
    public class EulaPanel : TableLayoutPanel
    {
        private IContainer components = null;
        private WebBrowser webTopicContents;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
           ComponentResourceManager resources = new ComponentResourceManager( typeof( WD_SmartWare_Upgrader.Panels.EulaPanel ) );
            this.webTopicContents = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webTopicContents
            // 
            this.webTopicContents.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                        | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) ;
            this.webTopicContents.IsWebBrowserContextMenuEnabled = false;
            this.webTopicContents.Location = new System.Drawing.Point(0, 0);
            this.webTopicContents.Margin = new System.Windows.Forms.Padding(0);
            this.webTopicContents.Name = "webTopicContents";
            this.webTopicContents.Size = new System.Drawing.Size(425, 10);
            // 
            // ElauPanel
            // 
            this.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Inset;
            this.Location = new System.Drawing.Point(75, 0);
            this.Size = new System.Drawing.Size(425, 10);
            this.RowCount = 1;
            this.ColumnCount = 1;
            this.Controls.Add(this.webTopicContents);
            this.Name = "ElauPanel";
            this.Text = "EulaPanel";
            this.Controls.SetChildIndex(this.webTopicContents, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public EulaPanel()
        {
            InitializeComponent();
            String eulaFile = String.Format("{0}\\{1}", LocaleMgr.LocaleDir,LocaleMgr.LookupStringResource("INSTALL_LABEL_USEAGREE"));
            // The browser exists only after InitializeComponent runs, so the Url is set
            // afterwards; the joined path must be absolute, or the Uri constructor throws.
            webTopicContents.Url = new Uri(eulaFile);
        }
    }
}
