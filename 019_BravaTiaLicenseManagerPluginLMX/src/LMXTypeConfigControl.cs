/*
 * A WinForms control that edits the lmx_endutil_path setting of a license server type: InitUI
 * loads the stored path into the text box, the browse button fills the box through SelectFile, and
 * SaveData writes the text back.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System.ComponentModel;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.LMX
{
	/// <summary>
	/// license server config control
	/// </summary>
	public class LMXTypeConfigControl : LicenseServerTypeConfigControl
	{
		private IContainer components;
		private Button btnSelectLmxFile;
		private Label label74;
		private Label labelLumPathNotExsist;
		private TextBox txtLmxExeFile;
		private Label label8;

		public LMXTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig)
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Init UI
		/// </summary>
		public override void InitUI()
		{
			this.txtLmxExeFile.Text = this._typeConfig.ConfigItems["lmx_endutil_path"];
		}

		/// <summary>
		/// Save Data
		/// </summary>
		public override void SaveData()
		{
		    // The text is stored as typed, with no check that the file exists.
		    this._typeConfig.ConfigItems["lmx_endutil_path"] = this.txtLmxExeFile.Text;
		}

		private void btnSelectLmxFile_Click_1(object sender, System.EventArgs e)
		{
			this.SelectFile(this.txtLmxExeFile);
		}

		/// <summary>
		/// The components container is disposed only on an explicit Dispose call, before the base
		/// control is released.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.btnSelectLmxFile = new System.Windows.Forms.Button();
			this.label74 = new System.Windows.Forms.Label();
			this.labelLumPathNotExsist = new System.Windows.Forms.Label();
			this.txtLmxExeFile = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// btnSelectLmxFile
			// 
			this.btnSelectLmxFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSelectLmxFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.btnSelectLmxFile.Location = new System.Drawing.Point(450, 6);
			this.btnSelectLmxFile.Name = "btnSelectLmxFile";
			this.btnSelectLmxFile.Size = new System.Drawing.Size(27, 22);
			this.btnSelectLmxFile.TabIndex = 82;
			this.btnSelectLmxFile.Text = "...";
			this.btnSelectLmxFile.UseVisualStyleBackColor = true;
			this.btnSelectLmxFile.Click += new System.EventHandler(this.btnSelectLmxFile_Click_1);
			// 
			// label74
			// 
			this.label74.AutoSize = true;
			this.label74.Location = new System.Drawing.Point(3, 9);
			this.label74.Name = "label74";
			this.label74.Size = new System.Drawing.Size(103, 13);
			this.label74.TabIndex = 78;
			this.label74.Text = "LM-X executable file";
			// 
			// labelLumPathNotExsist
			// 
			this.labelLumPathNotExsist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.labelLumPathNotExsist.AutoSize = true;
			this.labelLumPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.labelLumPathNotExsist.ForeColor = System.Drawing.Color.Red;
			this.labelLumPathNotExsist.Location = new System.Drawing.Point(326, 32);
			this.labelLumPathNotExsist.Name = "labelLumPathNotExsist";
			this.labelLumPathNotExsist.Size = new System.Drawing.Size(120, 13);
			this.labelLumPathNotExsist.TabIndex = 81;
			this.labelLumPathNotExsist.Text = "Path does not exist!";
			this.labelLumPathNotExsist.Visible = false;
			// 
			// txtLmxExeFile
			// 
			this.txtLmxExeFile.AllowDrop = true;
			this.txtLmxExeFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.txtLmxExeFile.Location = new System.Drawing.Point(128, 7);
			this.txtLmxExeFile.Name = "txtLmxExeFile";
			this.txtLmxExeFile.Size = new System.Drawing.Size(317, 20);
			this.txtLmxExeFile.TabIndex = 79;
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(3, 69);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(177, 13);
			this.label8.TabIndex = 90;
			this.label8.Text = "Executable file name: lmxendutil.exe";
			// 
			// LMXTypeConfigControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.label8);
			this.Controls.Add(this.btnSelectLmxFile);
			this.Controls.Add(this.label74);
			this.Controls.Add(this.labelLumPathNotExsist);
			this.Controls.Add(this.txtLmxExeFile);
			this.Name = "LMXTypeConfigControl";
			this.Size = new System.Drawing.Size(519, 282);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
