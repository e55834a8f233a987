namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    partial class GreenHillsLicenseServerTypeConfigControl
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
            this.label1 = new System.Windows.Forms.Label();
            this.txtQRunFilePath = new System.Windows.Forms.TextBox();
            this.btnSelectQRunFile = new System.Windows.Forms.Button();
            this.labelQRunPathNotExsist = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(26, 20);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(126, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "lic_find_licenses utility file";
            // 
            // txtQRunFilePath
            // 
            this.txtQRunFilePath.Location = new System.Drawing.Point(163, 18);
            this.txtQRunFilePath.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.txtQRunFilePath.Name = "txtQRunFilePath";
            this.txtQRunFilePath.Size = new System.Drawing.Size(349, 20);
            this.txtQRunFilePath.TabIndex = 1;
            // 
            // btnSelectQRunFile
            // 
            this.btnSelectQRunFile.Location = new System.Drawing.Point(516, 16);
            this.btnSelectQRunFile.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.btnSelectQRunFile.Name = "btnSelectQRunFile";
            this.btnSelectQRunFile.Size = new System.Drawing.Size(27, 22);
            this.btnSelectQRunFile.TabIndex = 2;
            this.btnSelectQRunFile.Text = "...";
            this.btnSelectQRunFile.UseVisualStyleBackColor = true;
            this.btnSelectQRunFile.Click += new System.EventHandler(this.btnSelectGreenHillsFile_Click);
            // 
            // labelQRunPathNotExsist
            // 
            this.labelQRunPathNotExsist.AutoSize = true;
            this.labelQRunPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelQRunPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelQRunPathNotExsist.Location = new System.Drawing.Point(398, 46);
            this.labelQRunPathNotExsist.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelQRunPathNotExsist.Name = "labelQRunPathNotExsist";
            this.labelQRunPathNotExsist.Size = new System.Drawing.Size(120, 13);
            this.labelQRunPathNotExsist.TabIndex = 3;
            this.labelQRunPathNotExsist.Text = "Path does not exist!";
            this.labelQRunPathNotExsist.Visible = false;
            // 
            // GreenHillsLicenseServerTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelQRunPathNotExsist);
            this.Controls.Add(this.btnSelectQRunFile);
            this.Controls.Add(this.txtQRunFilePath);
            this.Controls.Add(this.label1);
            this.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.Name = "GreenHillsLicenseServerTypeConfigControl";
            this.Size = new System.Drawing.Size(673, 377);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtQRunFilePath;
        private System.Windows.Forms.Button btnSelectQRunFile;
        private System.Windows.Forms.Label labelQRunPathNotExsist;
    }
}
