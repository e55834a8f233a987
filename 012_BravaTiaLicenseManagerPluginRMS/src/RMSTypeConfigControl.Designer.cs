namespace BravaTia.LicenseManager.Plugin.RMS
{
    partial class RMSTypeConfigControl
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
            this.label8 = new System.Windows.Forms.Label();
            this.btnSelectRMSFile = new System.Windows.Forms.Button();
            this.label24 = new System.Windows.Forms.Label();
            this.labelRmsPathNotExsist = new System.Windows.Forms.Label();
            this.txtRmsExeFile = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 69);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(158, 13);
            this.label8.TabIndex = 88;
            this.label8.Text = "Executable file name: lsmon.exe";
            // 
            // btnSelectRMSFile
            // 
            this.btnSelectRMSFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectRMSFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectRMSFile.Location = new System.Drawing.Point(483, 4);
            this.btnSelectRMSFile.Name = "btnSelectRMSFile";
            this.btnSelectRMSFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectRMSFile.TabIndex = 87;
            this.btnSelectRMSFile.Text = "...";
            this.btnSelectRMSFile.UseVisualStyleBackColor = true;
            this.btnSelectRMSFile.Click += new System.EventHandler(this.btnSelectRMSFile_Click);
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(3, 9);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(102, 13);
            this.label24.TabIndex = 83;
            this.label24.Text = "RMS executable file";
            // 
            // labelRmsPathNotExsist
            // 
            this.labelRmsPathNotExsist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelRmsPathNotExsist.AutoSize = true;
            this.labelRmsPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.labelRmsPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelRmsPathNotExsist.Location = new System.Drawing.Point(359, 30);
            this.labelRmsPathNotExsist.Name = "labelRmsPathNotExsist";
            this.labelRmsPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelRmsPathNotExsist.TabIndex = 86;
            this.labelRmsPathNotExsist.Text = "Path does not exist!";
            this.labelRmsPathNotExsist.Visible = false;
            // 
            // txtRmsExeFile
            // 
            this.txtRmsExeFile.AllowDrop = true;
            this.txtRmsExeFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRmsExeFile.Location = new System.Drawing.Point(120, 5);
            this.txtRmsExeFile.Name = "txtRmsExeFile";
            this.txtRmsExeFile.Size = new System.Drawing.Size(358, 20);
            this.txtRmsExeFile.TabIndex = 84;
            // 
            // RMSTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btnSelectRMSFile);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.labelRmsPathNotExsist);
            this.Controls.Add(this.txtRmsExeFile);
            this.Name = "RMSTypeConfigControl";
            this.Size = new System.Drawing.Size(748, 429);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button btnSelectRMSFile;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label labelRmsPathNotExsist;
        private System.Windows.Forms.TextBox txtRmsExeFile;
    }
}
