/*
 * Windows Forms control for the "lum_i4blt_path" setting. InitUI copies the stored value into the
 * text box, and SaveData writes the box's text back unchanged, so nothing is validated here. The
 * browse button fills the box through the base class's SelectFile.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    public class LUMTypeConfigControl : LicenseServerTypeConfigControl
    {
        private IContainer components;
        private Button btnSelectLumFile;
        private Label label74;
        private Label labelLumPathNotExsist;
        private TextBox txtLumExeFile;
        private Label label8;

        public LUMTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Init user interface based on default data structre
        /// </summary>
        public override void InitUI()
        {
            txtLumExeFile.Text = _typeConfig.ConfigItems["lum_i4blt_path"];
        }

        /// <summary>
        /// Save the data that is inserted / selected by the user
        /// </summary>
        public override void SaveData()
        {
            _typeConfig.ConfigItems["lum_i4blt_path"] = txtLumExeFile.Text;            
        }

        /// <summary>
        /// The text box is passed as the target for the chosen file.
        /// </summary>
        private void btnSelectLumFile_Click_1(object sender, EventArgs e)
        {
            SelectFile(txtLumExeFile);
        }

        /// <summary>
        /// Disposes designer-created components only when disposing is requested, then lets the
        /// base class dispose the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Anchors keep the browse button and the hidden red warning label on the
        /// right edge while the text box stretches with the control's width.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSelectLumFile = new Button();
            this.label74 = new Label();
            this.labelLumPathNotExsist = new Label();
            this.txtLumExeFile = new TextBox();
            this.label8 = new Label();
            this.SuspendLayout();
            // 
            // btnSelectLumFile
            // 
            this.btnSelectLumFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSelectLumFile.Font = new Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectLumFile.Location = new Point(450, 2);
            this.btnSelectLumFile.Name = "btnSelectLumFile";
            this.btnSelectLumFile.Size = new Size(27, 22);
            this.btnSelectLumFile.TabIndex = 82;
            this.btnSelectLumFile.Text = "...";
            this.btnSelectLumFile.UseVisualStyleBackColor = true;
            this.btnSelectLumFile.Click += new EventHandler(this.btnSelectLumFile_Click_1);
            // 
            // label74
            // 
            this.label74.AutoSize = true;
            this.label74.Location = new Point(11, 7);
            this.label74.Name = "label74";
            this.label74.Size = new Size(101, 13);
            this.label74.TabIndex = 78;
            this.label74.Text = "LUM executable file";
            // 
            // labelLumPathNotExsist
            // 
            this.labelLumPathNotExsist.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.labelLumPathNotExsist.AutoSize = true;
            this.labelLumPathNotExsist.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(177)));
            this.labelLumPathNotExsist.ForeColor = Color.Red;
            this.labelLumPathNotExsist.Location = new Point(326, 28);
            this.labelLumPathNotExsist.Name = "labelLumPathNotExsist";
            this.labelLumPathNotExsist.Size = new Size(120, 13);
            this.labelLumPathNotExsist.TabIndex = 81;
            this.labelLumPathNotExsist.Text = "Path does not exist!";
            this.labelLumPathNotExsist.Visible = false;
            // 
            // txtLumExeFile
            // 
            this.txtLumExeFile.AllowDrop = true;
            this.txtLumExeFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtLumExeFile.Location = new Point(128, 3);
            this.txtLumExeFile.Name = "txtLumExeFile";
            this.txtLumExeFile.Size = new Size(317, 20);
            this.txtLumExeFile.TabIndex = 79;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(3, 69);
            this.label8.Name = "label8";
            this.label8.Size = new Size(150, 13);
            this.label8.TabIndex = 89;
            this.label8.Text = "Executable file name: i4blt.exe";
            // 
            // LUMTypeConfigControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btnSelectLumFile);
            this.Controls.Add(this.label74);
            this.Controls.Add(this.labelLumPathNotExsist);
            this.Controls.Add(this.txtLumExeFile);
            this.Name = "LUMTypeConfigControl";
            this.Size = new Size(519, 282);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
