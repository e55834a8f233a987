namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    partial class UnifiedXmlTypeConfigControl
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
            // Only managed components are disposed, and only when called from Dispose rather than
            // a finalizer.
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
            this.btnSelectUnifiedXmlFile = new System.Windows.Forms.Button();
            this.label74 = new System.Windows.Forms.Label();
            this.labelUnifiedXmlPathNotExsist = new System.Windows.Forms.Label();
            this.txtUnifiedXmlExeFile = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnSelectUnifiedXmlFile
            // 
            this.btnSelectUnifiedXmlFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectUnifiedXmlFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.btnSelectUnifiedXmlFile.Location = new System.Drawing.Point(450, 2);
            this.btnSelectUnifiedXmlFile.Name = "btnSelectUnifiedXmlFile";
            this.btnSelectUnifiedXmlFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectUnifiedXmlFile.TabIndex = 82;
            this.btnSelectUnifiedXmlFile.Text = "...";
            this.btnSelectUnifiedXmlFile.UseVisualStyleBackColor = true;
            this.btnSelectUnifiedXmlFile.Click += new System.EventHandler(this.btnSelectUnifiedXmlFile_Click_1);
            // 
            // label74
            // 
            this.label74.AutoSize = true;
            this.label74.Location = new System.Drawing.Point(-3, 3);
            this.label74.Name = "label74";
            this.label74.Size = new System.Drawing.Size(128, 13);
            this.label74.TabIndex = 78;
            this.label74.Text = "UnifiedXml executable file";
            // 
            // labelUnifiedXmlPathNotExsist
            // 
            this.labelUnifiedXmlPathNotExsist.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelUnifiedXmlPathNotExsist.AutoSize = true;
            this.labelUnifiedXmlPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.labelUnifiedXmlPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelUnifiedXmlPathNotExsist.Location = new System.Drawing.Point(326, 28);
            this.labelUnifiedXmlPathNotExsist.Name = "labelUnifiedXmlPathNotExsist";
            this.labelUnifiedXmlPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelUnifiedXmlPathNotExsist.TabIndex = 81;
            this.labelUnifiedXmlPathNotExsist.Text = "Path does not exist!";
            this.labelUnifiedXmlPathNotExsist.Visible = false;
            // 
            // txtUnifiedXmlExeFile
            // 
            this.txtUnifiedXmlExeFile.AllowDrop = true;
            this.txtUnifiedXmlExeFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtUnifiedXmlExeFile.Location = new System.Drawing.Point(128, 3);
            this.txtUnifiedXmlExeFile.Name = "txtUnifiedXmlExeFile";
            this.txtUnifiedXmlExeFile.Size = new System.Drawing.Size(317, 20);
            this.txtUnifiedXmlExeFile.TabIndex = 79;
            // 
            // UnifiedXmlTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnSelectUnifiedXmlFile);
            this.Controls.Add(this.label74);
            this.Controls.Add(this.labelUnifiedXmlPathNotExsist);
            this.Controls.Add(this.txtUnifiedXmlExeFile);
            this.Name = "UnifiedXmlTypeConfigControl";
            this.Size = new System.Drawing.Size(519, 282);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button btnSelectUnifiedXmlFile;
        private System.Windows.Forms.Label label74;
        private System.Windows.Forms.Label labelUnifiedXmlPathNotExsist;
        private System.Windows.Forms.TextBox txtUnifiedXmlExeFile;
    }
}
