namespace BravaTia.LicenseManager.Plugin.RLM {
    partial class RLMTypeConfigControl {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.label8 = new System.Windows.Forms.Label();
            this.btnSelectRLMFile = new System.Windows.Forms.Button();
            this.label24 = new System.Windows.Forms.Label();
            this.labelRlmPathNotExsist = new System.Windows.Forms.Label();
            this.txtRlmExeFile = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 69);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(157, 13);
            this.label8.TabIndex = 88;
            this.label8.Text = "Executable file name: rlmutil.exe\r\n";
            // 
            // btnSelectRLMFile
            // 
            this.btnSelectRLMFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectRLMFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectRLMFile.Location = new System.Drawing.Point(483, 4);
            this.btnSelectRLMFile.Name = "btnSelectRLMFile";
            this.btnSelectRLMFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectRLMFile.TabIndex = 87;
            this.btnSelectRLMFile.Text = "...";
            this.btnSelectRLMFile.UseVisualStyleBackColor = true;
            this.btnSelectRLMFile.Click += new System.EventHandler(this.btnSelectRLMFile_Click);
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(3, 9);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(101, 13);
            this.label24.TabIndex = 83;
            this.label24.Text = "RLM executable file";
            // 
            // labelRlmPathNotExsist
            // 
            this.labelRlmPathNotExsist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelRlmPathNotExsist.AutoSize = true;
            this.labelRlmPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.labelRlmPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelRlmPathNotExsist.Location = new System.Drawing.Point(359, 30);
            this.labelRlmPathNotExsist.Name = "labelRlmPathNotExsist";
            this.labelRlmPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelRlmPathNotExsist.TabIndex = 86;
            this.labelRlmPathNotExsist.Text = "Path does not exist!";
            this.labelRlmPathNotExsist.Visible = false;
            // 
            // txtRlmExeFile
            // 
            this.txtRlmExeFile.AllowDrop = true;
            this.txtRlmExeFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRlmExeFile.Location = new System.Drawing.Point(120, 5);
            this.txtRlmExeFile.Name = "txtRlmExeFile";
            this.txtRlmExeFile.Size = new System.Drawing.Size(358, 20);
            this.txtRlmExeFile.TabIndex = 84;
            // 
            // RLMTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btnSelectRLMFile);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.labelRlmPathNotExsist);
            this.Controls.Add(this.txtRlmExeFile);
            this.Name = "RLMTypeConfigControl";
            this.Size = new System.Drawing.Size(748, 429);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button btnSelectRLMFile;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label labelRlmPathNotExsist;
        private System.Windows.Forms.TextBox txtRlmExeFile;
    }
}
