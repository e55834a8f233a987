namespace BravaTia.LicenseManager.Plugin.Flexlm
{
	partial class FlexlmTypeConfigControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnSelectFlexLMFile;
        private System.Windows.Forms.Label lblFlexPathDoesNotExist;
        private System.Windows.Forms.TextBox txtLMPath;
        private System.Windows.Forms.Label label14;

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
            this.btnSelectFlexLMFile.Click += new System.EventHandler(this.btnSelectFlexLMFile_Click);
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
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(9, 16);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(114, 13);
            this.label14.TabIndex = 79;
            this.label14.Text = "FLEXlm executable file";
            // 
            // FlexlmTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnSelectFlexLMFile);
            this.Controls.Add(this.lblFlexPathDoesNotExist);
            this.Controls.Add(this.txtLMPath);
            this.Controls.Add(this.label14);
            this.Name = "FlexlmTypeConfigControl";
            this.Size = new System.Drawing.Size(641, 301);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

    }
}
