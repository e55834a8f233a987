/*
 * A WinForms panel for editing the one OLicense setting, the tool path. InitUI copies the
 * "olicense_monitorlm_path" config item into the text box, and SaveData writes the text back
 * unchanged. OlicenseConfig later reads that same key. No existence check is made here.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
	/// <summary>
	/// Olicense Main Admin GUI class
	/// </summary>
	public class OlicenseTypeConfigControl : LicenseServerTypeConfigControl
	{
		private System.ComponentModel.IContainer components = null;
		private Label label2;
		private Button btnSelectOlicenseFile;
		private Label label3;
		private Label labelOlicensePathNotExsist;
		private TextBox txtOlicenseFilePath;

		/// <summary>
		/// Initialize GUI
		/// </summary>
		public OlicenseTypeConfigControl(LicenseServerType typeConfig)
			: base(typeConfig)
		{
			InitializeComponent();
		}

		/// <summary>
		/// Initialize configuration UI
		/// </summary>
		public override void InitUI()
		{
			txtOlicenseFilePath.Text = _typeConfig.ConfigItems["olicense_monitorlm_path"];
		}

		/// <summary>
		/// Save the new configuration
		/// </summary>
		public override void SaveData()
		{
			_typeConfig.ConfigItems["olicense_monitorlm_path"] = txtOlicenseFilePath.Text;
		}

		/// <summary>
		/// The base SelectFile helper fills the given text box with the chosen path.
		/// </summary>
		private void btnSelectOlicenseFile_Click(object sender, EventArgs e)
		{
			SelectFile(txtOlicenseFilePath);
		}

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
			this.label2 = new Label();
			this.btnSelectOlicenseFile = new Button();
			this.label3 = new Label();
			this.labelOlicensePathNotExsist = new Label();
			this.txtOlicenseFilePath = new TextBox();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(2, 70);
			this.label2.Name = "label2";
			this.label2.Size = new Size(163, 13);
			this.label2.TabIndex = 95;
			this.label2.Text = "Executable file name: olixtool.exe";
			// 
			// btnSelectOlicenseFile
			// 
			this.btnSelectOlicenseFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnSelectOlicenseFile.Font = new Font("Microsoft Sans Serif", 8.25F);
			this.btnSelectOlicenseFile.Location = new Point(482, 5);
			this.btnSelectOlicenseFile.Name = "btnSelectOlicenseFile";
			this.btnSelectOlicenseFile.Size = new Size(27, 22);
			this.btnSelectOlicenseFile.TabIndex = 94;
			this.btnSelectOlicenseFile.Text = "...";
			this.btnSelectOlicenseFile.UseVisualStyleBackColor = true;
			this.btnSelectOlicenseFile.Click += new EventHandler(this.btnSelectOlicenseFile_Click);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(2, 10);
			this.label3.Name = "label3";
			this.label3.Size = new Size(119, 13);
			this.label3.TabIndex = 91;
			this.label3.Text = "Olicense executable file";
			// 
			// labelOlicensePathNotExsist
			// 
			this.labelOlicensePathNotExsist.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.labelOlicensePathNotExsist.AutoSize = true;
			this.labelOlicensePathNotExsist.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(177)));
			this.labelOlicensePathNotExsist.ForeColor = Color.Red;
			this.labelOlicensePathNotExsist.Location = new Point(358, 31);
			this.labelOlicensePathNotExsist.Name = "labelOlicensePathNotExsist";
			this.labelOlicensePathNotExsist.Size = new Size(120, 13);
			this.labelOlicensePathNotExsist.TabIndex = 93;
			this.labelOlicensePathNotExsist.Text = "Path does not exist!";
			this.labelOlicensePathNotExsist.Visible = false;
			// 
			// txtOlicenseFilePath
			// 
			this.txtOlicenseFilePath.AllowDrop = true;
			this.txtOlicenseFilePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtOlicenseFilePath.Location = new Point(128, 6);
			this.txtOlicenseFilePath.Name = "txtOlicenseFilePath";
			this.txtOlicenseFilePath.Size = new Size(349, 20);
			this.txtOlicenseFilePath.TabIndex = 92;
			// 
			// OlicenseTypeConfigControl
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnSelectOlicenseFile);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.labelOlicensePathNotExsist);
			this.Controls.Add(this.txtOlicenseFilePath);
			this.Name = "OlicenseTypeConfigControl";
			this.Size = new Size(748, 498);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
