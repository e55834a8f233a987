/*
 * Settings panel for the monitor tool path. InitUI copies the stored "mathlm_monitorlm_path" value
 * into the text box, and SaveData writes the text back unchanged, so edits persist only after
 * SaveData runs. The browse button fills the same box through the base class's file picker.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using BravaTia.LicenseManager.Plugin.Config.UI;
    using BravaTia.Shared.Public;

    public class MathLMLicenseServerTypeConfigControl : LicenseServerTypeConfigControl
    {
        private IContainer components;
        private Label label2;
        private Button btnSelectMathLMFile;
        private Label label3;
        private Label labelMathLMPathNotExsist;
        private TextBox txtMathLMFilePath;

        public MathLMLicenseServerTypeConfigControl(LicenseServerType typeConfig)
            : base(typeConfig)
        {
            InitializeComponent();
        }

        public override void InitUI()
        {
            this.txtMathLMFilePath.Text = this._typeConfig.ConfigItems["mathlm_monitorlm_path"];
        }

        public override void SaveData()
        {
            this._typeConfig.ConfigItems["mathlm_monitorlm_path"] = this.txtMathLMFilePath.Text;
        }

        private void btnSelectMathLMFile_Click(object sender, EventArgs e)
        {
            this.SelectFile(this.txtMathLMFilePath);
        }

        /// <summary>
        /// Disposes the designer components only on explicit disposal, then lets the base class
        /// release the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            label2 = new Label();
            btnSelectMathLMFile = new Button();
            label3 = new Label();
            labelMathLMPathNotExsist = new Label();
            txtMathLMFilePath = new TextBox();
            SuspendLayout();
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(2, 64);
            label2.Name = "label2";
            label2.Size = new Size(175, 13);
            label2.TabIndex = 85;
            label2.Text = "Executable file name: monitorlm.exe";
            // 
            // btnSelectMathLMFile
            // 
            btnSelectMathLMFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSelectMathLMFile.Font = new Font("Microsoft Sans Serif", 8.25F);
            btnSelectMathLMFile.Location = new Point(482, -1);
            btnSelectMathLMFile.Name = "btnSelectMathLMFile";
            btnSelectMathLMFile.Size = new Size(27, 22);
            btnSelectMathLMFile.TabIndex = 84;
            btnSelectMathLMFile.Text = "...";
            btnSelectMathLMFile.UseVisualStyleBackColor = true;
            btnSelectMathLMFile.Click += new EventHandler(btnSelectMathLMFile_Click);
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(2, 4);
            label3.Name = "label3";
            label3.Size = new Size(120, 13);
            label3.TabIndex = 80;
            label3.Text = "Math LM executable file";
            // 
            // labelMathLMPathNotExsist
            // 
            labelMathLMPathNotExsist.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            labelMathLMPathNotExsist.AutoSize = true;
            labelMathLMPathNotExsist.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 177);
            labelMathLMPathNotExsist.ForeColor = Color.Red;
            labelMathLMPathNotExsist.Location = new Point(358, 25);
            labelMathLMPathNotExsist.Name = "labelMathLMPathNotExsist";
            labelMathLMPathNotExsist.Size = new Size(120, 13);
            labelMathLMPathNotExsist.TabIndex = 83;
            labelMathLMPathNotExsist.Text = "Path does not exist!";
            labelMathLMPathNotExsist.Visible = false;
            // 
            // txtMathLMFilePath
            // 
            txtMathLMFilePath.AllowDrop = true;
            txtMathLMFilePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtMathLMFilePath.Location = new Point(128, 0);
            txtMathLMFilePath.Name = "txtMathLMFilePath";
            txtMathLMFilePath.Size = new Size(349, 20);
            txtMathLMFilePath.TabIndex = 81;
            // 
            // MathLMLicenseServerTypeConfigControl
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(label2);
            Controls.Add(btnSelectMathLMFile);
            Controls.Add(label3);
            Controls.Add(labelMathLMPathNotExsist);
            Controls.Add(txtMathLMFilePath);
            Name = "MathLMLicenseServerTypeConfigControl";
            Size = new Size(673, 377);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
