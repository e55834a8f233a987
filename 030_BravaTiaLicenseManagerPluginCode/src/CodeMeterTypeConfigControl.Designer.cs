namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    partial class CodeMeterTypeConfigControl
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
            this.btnSelectcmFile = new System.Windows.Forms.Button();
            this.label74 = new System.Windows.Forms.Label();
            this.labelcmPathNotExsist = new System.Windows.Forms.Label();
            this.txtcmExeFile = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnSelectcmFile
            // 
            this.btnSelectcmFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectcmFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectcmFile.Location = new System.Drawing.Point(473, 14);
            this.btnSelectcmFile.Name = "btnSelectcmFile";
            this.btnSelectcmFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectcmFile.TabIndex = 82;
            this.btnSelectcmFile.Text = "...";
            this.btnSelectcmFile.UseVisualStyleBackColor = true;
            this.btnSelectcmFile.Click += new System.EventHandler(this.btnSelectLmxFile_Click_1);
            // 
            // label74
            // 
            this.label74.AutoSize = true;
            this.label74.Location = new System.Drawing.Point(9, 16);
            this.label74.Name = "label74";
            this.label74.Size = new System.Drawing.Size(120, 13);
            this.label74.TabIndex = 78;
            this.label74.Text = "CMU[32] executable file";
            // 
            // labelcmPathNotExsist
            // 
            this.labelcmPathNotExsist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelcmPathNotExsist.AutoSize = true;
            this.labelcmPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.labelcmPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelcmPathNotExsist.Location = new System.Drawing.Point(347, 37);
            this.labelcmPathNotExsist.Name = "labelcmPathNotExsist";
            this.labelcmPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelcmPathNotExsist.TabIndex = 81;
            this.labelcmPathNotExsist.Text = "Path does not exist!";
            this.labelcmPathNotExsist.Visible = false;
            // 
            // txtcmExeFile
            // 
            this.txtcmExeFile.AllowDrop = true;
            this.txtcmExeFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtcmExeFile.Location = new System.Drawing.Point(150, 14);
            this.txtcmExeFile.Name = "txtcmExeFile";
            this.txtcmExeFile.Size = new System.Drawing.Size(317, 20);
            this.txtcmExeFile.TabIndex = 79;
            // 
            // CodeMeterTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnSelectcmFile);
            this.Controls.Add(this.label74);
            this.Controls.Add(this.labelcmPathNotExsist);
            this.Controls.Add(this.txtcmExeFile);
            this.Name = "CodeMeterTypeConfigControl";
            this.Size = new System.Drawing.Size(519, 282);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button btnSelectcmFile;
        private System.Windows.Forms.Label label74;
        private System.Windows.Forms.Label labelcmPathNotExsist;
        private System.Windows.Forms.TextBox txtcmExeFile;
    }
}
