/*
 * Edits one license-server-type setting in a WinForms panel: the path to the licman executable.
 * InitUI copies the stored value from the base class's config items into the text box. SaveData
 * writes the box's text back under the same key, so the value round-trips between the two calls.
 */
using System;
using System.Windows.Forms;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    public class LicmanTypeConfigControl : LicenseServerTypeConfigControl
    {
        private System.ComponentModel.IContainer components;
        private Label label8;
        private Button btnSelectLicmanFile;
        private Label label24;
        private Label labelLicmanPathNotExsist;
        private TextBox txtLicmanExeFile;

        public LicmanTypeConfigControl(Shared.Public.LicenseServerType typeConfig)
            : base(typeConfig)
        {
            InitializeComponent();
        }

        public override void InitUI()
        {
            txtLicmanExeFile.Text = _typeConfig.ConfigItems["licman_appl_path"];
        }

        public override void SaveData()
        {
            // Stores the text as typed; nothing here checks that the path exists.
            _typeConfig.ConfigItems["licman_appl_path"] = txtLicmanExeFile.Text;
        }

        private void btnSelectLicmanFile_Click(object sender, EventArgs e)
        {
            SelectFile(txtLicmanExeFile);
        }

        protected override void Dispose(bool disposing)
        {
            // When disposing is false, the call comes from the finalizer, so managed children are
            // left alone.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the five controls are built and added, then resumed once. The
        /// red warning label starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.label8 = new Label();
            this.btnSelectLicmanFile = new Button();
            this.label24 = new Label();
            this.labelLicmanPathNotExsist = new Label();
            this.txtLicmanExeFile = new TextBox();
            this.SuspendLayout();
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 69);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(157, 13);
            this.label8.TabIndex = 88;
            this.label8.Text = "Executable file name: licman20_appl\r\n";
            // 
            // btnSelectLicmanFile
            // 
            this.btnSelectLicmanFile.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnSelectLicmanFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectLicmanFile.Location = new System.Drawing.Point(483, 4);
            this.btnSelectLicmanFile.Name = "btnSelectLicmanFile";
            this.btnSelectLicmanFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectLicmanFile.TabIndex = 87;
            this.btnSelectLicmanFile.Text = "...";
            this.btnSelectLicmanFile.UseVisualStyleBackColor = true;
            this.btnSelectLicmanFile.Click += new EventHandler(this.btnSelectLicmanFile_Click);
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(3, 9);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(101, 13);
            this.label24.TabIndex = 83;
            this.label24.Text = "Licman executable file";
            // 
            // labelLicmanPathNotExsist
            // 
            this.labelLicmanPathNotExsist.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.labelLicmanPathNotExsist.AutoSize = true;
            this.labelLicmanPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.labelLicmanPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelLicmanPathNotExsist.Location = new System.Drawing.Point(359, 30);
            this.labelLicmanPathNotExsist.Name = "labelLicmanPathNotExsist";
            this.labelLicmanPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelLicmanPathNotExsist.TabIndex = 86;
            this.labelLicmanPathNotExsist.Text = "Path does not exist!";
            this.labelLicmanPathNotExsist.Visible = false;
            // 
            // txtLicmanExeFile
            // 
            this.txtLicmanExeFile.AllowDrop = true;
            this.txtLicmanExeFile.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.txtLicmanExeFile.Location = new System.Drawing.Point(120, 5);
            this.txtLicmanExeFile.Name = "txtLicmanExeFile";
            this.txtLicmanExeFile.Size = new System.Drawing.Size(358, 20);
            this.txtLicmanExeFile.TabIndex = 84;
            // 
            // LicmanTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btnSelectLicmanFile);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.labelLicmanPathNotExsist);
            this.Controls.Add(this.txtLicmanExeFile);
            this.Name = "LicmanTypeConfigControl";
            this.Size = new System.Drawing.Size(748, 429);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
