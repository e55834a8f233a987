/*
 * Edits the splm_path setting in a form. InitUI copies the stored value into the text box. The
 * button and the Validating handler help pick and check the file. SaveData writes the text back
 * either as a full path or as an empty string; an empty value is what makes SPLMConfig build no
 * command.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SPLM
{
    public class SPLMTypeConfigControl : LicenseServerTypeConfigControl
    {
        private System.ComponentModel.IContainer components = null;
        private Button btnSelectFlexLMFile;
        private Label lblFlexPathDoesNotExist;
        private TextBox txtLMPath;
        private Label label14;

        public SPLMTypeConfigControl(LicenseServerType typeConfig)
            : base(typeConfig)
        {
            InitializeComponent();
        }

        public override void InitUI()
        {
            string modelString = _typeConfig.ConfigItems["splm_path"];
            this.txtLMPath.Text = modelString;
        }

        public override void SaveData()
        {
            if (txtLMPath.Text.Trim() != string.Empty)
            {
                // Path.GetFullPath resolves a relative entry against the process's current
                // directory, so a bare file name becomes an absolute path under that directory.
                string splmPath = Path.GetFullPath(txtLMPath.Text);
                _typeConfig.ConfigItems["splm_path"] = splmPath;
            }
            else
            {
                // Whitespace-only input is stored as an empty string, not as typed.
                _typeConfig.ConfigItems["splm_path"] = string.Empty;
            }
        }

        private void btnSelectSPLMFile_Click(object sender, EventArgs e)
        {
            SelectFile(txtLMPath);
        }

        private void txtLMPath_Validating(object sender, CancelEventArgs e)
        {
            // Only warns: e.Cancel is not set, so focus can leave the box and the value can still
            // be saved.
            if (txtLMPath.Text.Trim() != string.Empty && !File.Exists(txtLMPath.Text))
            {
                MessageBox.Show("Path does not exist", "Error message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSelectFlexLMFile = new System.Windows.Forms.Button();
            this.lblFlexPathDoesNotExist = new System.Windows.Forms.Label();
            this.txtLMPath = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnSelectFlexLMFile
            // 
            this.btnSelectFlexLMFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectFlexLMFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectFlexLMFile.Location = new System.Drawing.Point(492, 14);
            this.btnSelectFlexLMFile.Name = "btnSelectFlexLMFile";
            this.btnSelectFlexLMFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectFlexLMFile.TabIndex = 87;
            this.btnSelectFlexLMFile.Text = "...";
            this.btnSelectFlexLMFile.UseVisualStyleBackColor = true;
            this.btnSelectFlexLMFile.Click += new System.EventHandler(this.btnSelectSPLMFile_Click);
            // 
            // lblFlexPathDoesNotExist
            // 
            this.lblFlexPathDoesNotExist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblFlexPathDoesNotExist.AutoSize = true;
            this.lblFlexPathDoesNotExist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.lblFlexPathDoesNotExist.ForeColor = System.Drawing.Color.Red;
            this.lblFlexPathDoesNotExist.Location = new System.Drawing.Point(369, 35);
            this.lblFlexPathDoesNotExist.Name = "lblFlexPathDoesNotExist";
            this.lblFlexPathDoesNotExist.Size = new System.Drawing.Size(120, 13);
            this.lblFlexPathDoesNotExist.TabIndex = 82;
            this.lblFlexPathDoesNotExist.Text = "Path does not exist!";
            this.lblFlexPathDoesNotExist.Visible = false;
            // 
            // txtLMPath
            // 
            this.txtLMPath.AllowDrop = true;
            this.txtLMPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLMPath.Location = new System.Drawing.Point(150, 14);
            this.txtLMPath.Name = "txtLMPath";
            this.txtLMPath.Size = new System.Drawing.Size(336, 20);
            this.txtLMPath.TabIndex = 80;
            this.txtLMPath.Validating += new System.ComponentModel.CancelEventHandler(this.txtLMPath_Validating);
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(9, 16);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(107, 13);
            this.label14.TabIndex = 79;
            this.label14.Text = "SPLM executable file";
            // 
            // SPLMTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnSelectFlexLMFile);
            this.Controls.Add(this.lblFlexPathDoesNotExist);
            this.Controls.Add(this.txtLMPath);
            this.Controls.Add(this.label14);
            this.Name = "SPLMTypeConfigControl";
            this.Size = new System.Drawing.Size(641, 301);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

    }
}
