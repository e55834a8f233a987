namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    partial class BetaLMTypeConfigControl : BravaTia.LicenseManager.Plugin.Config.UI.LicenseServerTypeConfigControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.btnSelectBetaLMFile = new System.Windows.Forms.Button();
            this.lblFlexPathDoesNotExist = new System.Windows.Forms.Label();
            this.txtLMPath = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnSelectBetaLMFile
            // 
            this.btnSelectBetaLMFile.Anchor = ((System.Windows.Forms.AnchorStyles)((
            System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectBetaLMFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectBetaLMFile.Location = new System.Drawing.Point(487, 6);
            this.btnSelectBetaLMFile.Name = "btnSelectBetaLMFile";
            this.btnSelectBetaLMFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectBetaLMFile.TabIndex = 87;
            this.btnSelectBetaLMFile.Text = "...";
            this.btnSelectBetaLMFile.UseVisualStyleBackColor = true;
            this.btnSelectBetaLMFile.Click += new System.EventHandler(this.btnSelectBetaLMFile_Click);
            // 
            // lblFlexPathDoesNotExist
            // 
            this.lblFlexPathDoesNotExist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblFlexPathDoesNotExist.AutoSize = true;
            this.lblFlexPathDoesNotExist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.lblFlexPathDoesNotExist.ForeColor = System.Drawing.Color.Red;
            this.lblFlexPathDoesNotExist.Location = new System.Drawing.Point(364, 27);
            this.lblFlexPathDoesNotExist.Name = "lblFlexPathDoesNotExist";
            this.lblFlexPathDoesNotExist.Size = new System.Drawing.Size(120, 13);
            this.lblFlexPathDoesNotExist.TabIndex = 82;
            this.lblFlexPathDoesNotExist.Text = "Path does not exist!";
            this.lblFlexPathDoesNotExist.Visible = false;
            this.lblFlexPathDoesNotExist.Click += new System.EventHandler(this.lblFlexPathDoesNotExist_Click);
            // 
            // txtLMPath
            // 
            this.txtLMPath.AllowDrop = true;
            this.txtLMPath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLMPath.Location = new System.Drawing.Point(145, 6);
            this.txtLMPath.Name = "txtLMPath";
            this.txtLMPath.Size = new System.Drawing.Size(336, 20);
            this.txtLMPath.TabIndex = 80;
            this.txtLMPath.TextChanged += new System.EventHandler(this.txtLMPath_TextChanged);
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(3, 9);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(115, 13);
            this.label14.TabIndex = 79;
            this.label14.Text = "BetaLM executable file";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 69);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(191, 13);
            this.label8.TabIndex = 90;
            this.label8.Text = "Executable file name: beta_lm_stat.exe";
            // 
            // BetaLMTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btnSelectBetaLMFile);
            this.Controls.Add(this.lblFlexPathDoesNotExist);
            this.Controls.Add(this.txtLMPath);
            this.Controls.Add(this.label14);
            this.Name = "BetaLMTypeConfigControl";
            this.Size = new System.Drawing.Size(641, 301);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Button btnSelectBetaLMFile;
        private System.Windows.Forms.Label lblFlexPathDoesNotExist;
        private System.Windows.Forms.TextBox txtLMPath;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label8;
    }
}
