/*
 * Provides the settings panel for the SlickEdit server type: a text box and browse button for the
 * selicutil path, loaded from and saved to the type's config items under the shared path key. A
 * red warning label appears when a save is attempted with a path that does not exist.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    public class SlickEditLicenseServerTypeConfigControl : LicenseServerTypeConfigControl
    {
        public SlickEditLicenseServerTypeConfigControl(LicenseServerType type)
            : base(type)
        {
            InitializeComponent();
        }

        public override void InitUI()
        {
            // Fills the box from the stored path, which starts as the default registered by the
            // server type.
            txtSelicUtilFilePath.Text = _typeConfig.ConfigItems[LicenseServerTypeSlickEdit.SelicUtilPathKey];
        }

        public override void SaveData()
        {
            // Only an existing file is stored. Otherwise the previous value stays in the config
            // and only the warning label changes; the caller gets no result either way.
            if (File.Exists(txtSelicUtilFilePath.Text))
            {
                lblFileNotExist.Visible = false;
                _typeConfig.ConfigItems[LicenseServerTypeSlickEdit.SelicUtilPathKey] = txtSelicUtilFilePath.Text;
            }
            else
            {
                lblFileNotExist.Visible = true;
            }
        }

        private void btnSelectSelicUtilFile_Click(object sender, EventArgs e)
        {
            // Hands the text box to the base class's SelectFile helper.
            SelectFile(txtSelicUtilFilePath);
        }

        #region component

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtSelicUtilFilePath;
        private System.Windows.Forms.Button btnSelectSelicUtilFile;
        private System.Windows.Forms.Label lblFileNotExist;

        /// <summary>
        /// Lays out the four controls. The warning label starts hidden, and the browse button's
        /// Click is wired to btnSelectSelicUtilFile_Click here, so removing that line disconnects
        /// the button.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.txtSelicUtilFilePath = new System.Windows.Forms.TextBox();
            this.btnSelectSelicUtilFile = new System.Windows.Forms.Button();
            this.lblFileNotExist = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(31, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(116, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "SelicUtil utility file";
            // 
            // txtSelicUtilFilePath
            // 
            this.txtSelicUtilFilePath.Location = new System.Drawing.Point(183, 22);
            this.txtSelicUtilFilePath.Name = "txtSelicUtilFilePath";
            this.txtSelicUtilFilePath.Size = new System.Drawing.Size(464, 22);
            this.txtSelicUtilFilePath.TabIndex = 1;
            // 
            // btnSelectSelicUtilFile
            // 
            this.btnSelectSelicUtilFile.Location = new System.Drawing.Point(653, 20);
            this.btnSelectSelicUtilFile.Name = "btnSelectSelicUtilFile";
            this.btnSelectSelicUtilFile.Size = new System.Drawing.Size(36, 27);
            this.btnSelectSelicUtilFile.TabIndex = 2;
            this.btnSelectSelicUtilFile.Text = "...";
            this.btnSelectSelicUtilFile.UseVisualStyleBackColor = true;
            this.btnSelectSelicUtilFile.Click += new System.EventHandler(this.btnSelectSelicUtilFile_Click);
            // 
            // lblFileNotExist
            // 
            this.lblFileNotExist.AutoSize = true;
            this.lblFileNotExist.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFileNotExist.ForeColor = System.Drawing.Color.Red;
            this.lblFileNotExist.Location = new System.Drawing.Point(496, 59);
            this.lblFileNotExist.Name = "lblFileNotExist";
            this.lblFileNotExist.Size = new System.Drawing.Size(151, 17);
            this.lblFileNotExist.TabIndex = 3;
            this.lblFileNotExist.Text = "Path does not exist!";
            this.lblFileNotExist.Visible = false;
            // 
            // SlickEditLicenseServerTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblFileNotExist);
            this.Controls.Add(this.btnSelectSelicUtilFile);
            this.Controls.Add(this.txtSelicUtilFilePath);
            this.Controls.Add(this.label1);
            this.Name = "SlickEditLicenseServerTypeConfigControl";
            this.Size = new System.Drawing.Size(897, 464);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
