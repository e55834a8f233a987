namespace BravaTia.LicenseManager.Plugin.DSLS
{
    partial class DSLSTypeConfigControl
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
            this.btnSelectDslsFile = new System.Windows.Forms.Button();
            this.label24 = new System.Windows.Forms.Label();
            this.labelDslsPathNotExsist = new System.Windows.Forms.Label();
            this.txtDslsExeFile = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 69);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(174, 13);
            this.label8.TabIndex = 88;
            this.label8.Text = "Executable file name: DSLicsrv.exe";
            // 
            // btnSelectDslsFile
            // 
            this.btnSelectDslsFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectDslsFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectDslsFile.Location = new System.Drawing.Point(483, 4);
            this.btnSelectDslsFile.Name = "btnSelectDslsFile";
            this.btnSelectDslsFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectDslsFile.TabIndex = 87;
            this.btnSelectDslsFile.Text = "...";
            this.btnSelectDslsFile.UseVisualStyleBackColor = true;
            this.btnSelectDslsFile.Click += new System.EventHandler(this.btnSelectDslsFile_Click);
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(3, 9);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(98, 13);
            this.label24.TabIndex = 83;
            this.label24.Text = "Dsls executable file";
            // 
            // labelDslsPathNotExsist
            // 
            this.labelDslsPathNotExsist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDslsPathNotExsist.AutoSize = true;
            this.labelDslsPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.labelDslsPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelDslsPathNotExsist.Location = new System.Drawing.Point(359, 30);
            this.labelDslsPathNotExsist.Name = "labelDslsPathNotExsist";
            this.labelDslsPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelDslsPathNotExsist.TabIndex = 86;
            this.labelDslsPathNotExsist.Text = "Path does not exist!";
            this.labelDslsPathNotExsist.Visible = false;
            // 
            // txtDslsExeFile
            // 
            this.txtDslsExeFile.AllowDrop = true;
            this.txtDslsExeFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtDslsExeFile.Location = new System.Drawing.Point(120, 5);
            this.txtDslsExeFile.Name = "txtDslsExeFile";
            this.txtDslsExeFile.Size = new System.Drawing.Size(358, 20);
            this.txtDslsExeFile.TabIndex = 84;
            // 
            // DSLSTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label8);
            this.Controls.Add(this.btnSelectDslsFile);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.labelDslsPathNotExsist);
            this.Controls.Add(this.txtDslsExeFile);
            this.Name = "DSLSTypeConfigControl";
            this.Size = new System.Drawing.Size(748, 429);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button btnSelectDslsFile;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label labelDslsPathNotExsist;
        private System.Windows.Forms.TextBox txtDslsExeFile;
    }
}
