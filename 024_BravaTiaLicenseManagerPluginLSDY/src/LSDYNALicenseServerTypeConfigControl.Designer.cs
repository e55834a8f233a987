using BravaTia.LicenseManager.Plugin.Config.UI;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    partial class LSDYNALicenseServerTypeConfigControl
    { /// <summary> 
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
            this.label2 = new System.Windows.Forms.Label();
            this.txtQKillFilePath = new System.Windows.Forms.TextBox();
            this.btnSelectQKillFile = new System.Windows.Forms.Button();
            this.labelQKillPathNotExsist = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(35, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(124, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "lstc_qrun utility file";
            // 
            // txtQRunFilePath
            // 
            this.txtQRunFilePath.Location = new System.Drawing.Point(183, 22);
            this.txtQRunFilePath.Name = "txtQRunFilePath";
            this.txtQRunFilePath.Size = new System.Drawing.Size(464, 22);
            this.txtQRunFilePath.TabIndex = 1;
            // 
            // btnSelectQRunFile
            // 
            this.btnSelectQRunFile.Location = new System.Drawing.Point(653, 20);
            this.btnSelectQRunFile.Name = "btnSelectQRunFile";
            this.btnSelectQRunFile.Size = new System.Drawing.Size(36, 27);
            this.btnSelectQRunFile.TabIndex = 2;
            this.btnSelectQRunFile.Text = "...";
            this.btnSelectQRunFile.UseVisualStyleBackColor = true;
            this.btnSelectQRunFile.Click += new System.EventHandler(this.btnSelectLSDYNAFile_Click);
            // 
            // labelQRunPathNotExsist
            // 
            this.labelQRunPathNotExsist.AutoSize = true;
            this.labelQRunPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelQRunPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelQRunPathNotExsist.Location = new System.Drawing.Point(496, 57);
            this.labelQRunPathNotExsist.Name = "labelQRunPathNotExsist";
            this.labelQRunPathNotExsist.Size = new System.Drawing.Size(151, 17);
            this.labelQRunPathNotExsist.TabIndex = 3;
            this.labelQRunPathNotExsist.Text = "Path does not exist!";
            this.labelQRunPathNotExsist.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(35, 104);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(119, 17);
            this.label2.TabIndex = 4;
            this.label2.Text = "lstc_qkill utility file";
            // 
            // txtQKillFilePath
            // 
            this.txtQKillFilePath.Location = new System.Drawing.Point(183, 101);
            this.txtQKillFilePath.Name = "txtQKillFilePath";
            this.txtQKillFilePath.Size = new System.Drawing.Size(464, 22);
            this.txtQKillFilePath.TabIndex = 5;
            // 
            // btnSelectQKillFile
            // 
            this.btnSelectQKillFile.Location = new System.Drawing.Point(653, 99);
            this.btnSelectQKillFile.Name = "btnSelectQKillFile";
            this.btnSelectQKillFile.Size = new System.Drawing.Size(36, 27);
            this.btnSelectQKillFile.TabIndex = 6;
            this.btnSelectQKillFile.Text = "...";
            this.btnSelectQKillFile.UseVisualStyleBackColor = true;
            this.btnSelectQKillFile.Click += new System.EventHandler(this.btnSelectQKillFile_Click);
            // 
            // labelQKillPathNotExsist
            // 
            this.labelQKillPathNotExsist.AutoSize = true;
            this.labelQKillPathNotExsist.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelQKillPathNotExsist.ForeColor = System.Drawing.Color.Red;
            this.labelQKillPathNotExsist.Location = new System.Drawing.Point(496, 140);
            this.labelQKillPathNotExsist.Name = "labelQKillPathNotExsist";
            this.labelQKillPathNotExsist.Size = new System.Drawing.Size(151, 17);
            this.labelQKillPathNotExsist.TabIndex = 7;
            this.labelQKillPathNotExsist.Text = "Path does not exist!";
            this.labelQKillPathNotExsist.Visible = false;
            // 
            // LSDYNALicenseServerTypeConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelQKillPathNotExsist);
            this.Controls.Add(this.btnSelectQKillFile);
            this.Controls.Add(this.txtQKillFilePath);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.labelQRunPathNotExsist);
            this.Controls.Add(this.btnSelectQRunFile);
            this.Controls.Add(this.txtQRunFilePath);
            this.Controls.Add(this.label1);
            this.Name = "LSDYNALicenseServerTypeConfigControl";
            this.Size = new System.Drawing.Size(897, 464);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtQRunFilePath;
        private System.Windows.Forms.Button btnSelectQRunFile;
        private System.Windows.Forms.Label labelQRunPathNotExsist;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtQKillFilePath;
        private System.Windows.Forms.Button btnSelectQKillFile;
        private System.Windows.Forms.Label labelQKillPathNotExsist;
    }
}
