/*
 * Flow-layout panel that shows a warning icon followed by a body-text label, whose text is looked
 * up from the localized string resources when the panel is built.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WD_SmartWare_Upgrader.Controls;
using WD_SmartWare_Upgrader.Properties;
using WD_SmartWare_Upgrader.Utilities;
using System.Windows.Forms.VisualStyles;
using System.Drawing.Imaging;

namespace WD_SmartWare_Upgrader.Panels
{
    public class NotInstalledPanel : FlowLayoutPanel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotInstalledPanel"/> class.
        /// </summary>
        public NotInstalledPanel()
            : base()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the localized text replaces the placeholder text
            // set there.
            lblSoftwareNotInstalled.Text = LocaleMgr.LookupStringResource("UPDATE_LABEL_SOFTWARENOTINSTALLEDDESCRIPTION");
        }

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdateCompletePanel));

            this.lblSoftwareNotInstalled = new WD_SmartWare_Upgrader.Controls.BodyTextLabel();
            this.leftSidePictureWarning = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            
            ((System.ComponentModel.ISupportInitialize)(this.leftSidePictureWarning)).BeginInit();
            
            
            // lblUpdatingSoftware
            // 
            this.lblSoftwareNotInstalled.AutoSize = true;
            this.lblSoftwareNotInstalled.Location = new System.Drawing.Point(177, 114);
            this.lblSoftwareNotInstalled.Name = "lblUpdatingSoftware";
            this.lblSoftwareNotInstalled.Text = "Copyright (C) 2009 Contoso Storage";

            this.leftSidePictureWarning.Anchor =  System.Windows.Forms.AnchorStyles.None;
            this.leftSidePictureWarning.Image = Properties.Resources.warning;
            this.leftSidePictureWarning.Location = new System.Drawing.Point(0, 0);
            this.leftSidePictureWarning.Margin = new System.Windows.Forms.Padding(0);
            this.leftSidePictureWarning.Name = "leftSidePictureWarning";
            this.leftSidePictureWarning.Size = new System.Drawing.Size(28, 25);
            this.leftSidePictureWarning.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.leftSidePictureWarning.TabIndex = 15;
            this.leftSidePictureWarning.TabStop = false;
            this.leftSidePictureWarning.Visible = true;

            this.Location = new System.Drawing.Point(20, 0);
            this.Name = "UpdatingPanel";
            this.Controls.Add(this.leftSidePictureWarning);
            this.Controls.Add(this.lblSoftwareNotInstalled);
            
            this.Name = "UpdateCompletePanel";
            this.Text = "UpdateCompletePanel";
            
            this.ResumeLayout(false);
            this.PerformLayout();
            
            ((System.ComponentModel.ISupportInitialize)(this.leftSidePictureWarning)).EndInit();
        }

        private IContainer components;
        private PictureBox leftSidePictureWarning;
        private BodyTextLabel lblSoftwareNotInstalled;
        #endregion
    }

}
