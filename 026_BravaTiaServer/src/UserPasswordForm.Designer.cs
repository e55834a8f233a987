namespace BravaTia.Server
{
    partial class UserPasswordForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserPasswordForm));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tbUserName = new System.Windows.Forms.TextBox();
            this.tbPwd = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.btCheck = new System.Windows.Forms.Button();
            this.btOK = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.button35 = new System.Windows.Forms.Button();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.panelUserPassword = new System.Windows.Forms.Panel();
            this.buttonOkServerPort = new System.Windows.Forms.Button();
            this.chkSecured = new System.Windows.Forms.CheckBox();
            this.panelButtons.SuspendLayout();
            this.panelUserPassword.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(91, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "User Name";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(91, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Password";
            this.label2.Visible = false;
            // 
            // tbUserName
            // 
            this.tbUserName.Location = new System.Drawing.Point(168, 9);
            this.tbUserName.Name = "tbUserName";
            this.tbUserName.Size = new System.Drawing.Size(125, 20);
            this.tbUserName.TabIndex = 6;
            // 
            // tbPwd
            // 
            this.tbPwd.Location = new System.Drawing.Point(168, 9);
            this.tbPwd.Name = "tbPwd";
            this.tbPwd.Size = new System.Drawing.Size(125, 20);
            this.tbPwd.TabIndex = 7;
            this.tbPwd.UseSystemPasswordChar = true;
            this.tbPwd.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(82, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "BravaTia Server";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(229, 16);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(26, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Port";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(258, 13);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(41, 20);
            this.txtPort.TabIndex = 2;
            this.txtPort.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
            // 
            // btCheck
            // 
            this.btCheck.Location = new System.Drawing.Point(380, 11);
            this.btCheck.Name = "btCheck";
            this.btCheck.Size = new System.Drawing.Size(53, 23);
            this.btCheck.TabIndex = 3;
            this.btCheck.Text = "Check...";
            this.btCheck.UseVisualStyleBackColor = true;
            this.btCheck.Click += new System.EventHandler(this.btCheck_Click);
            // 
            // btOK
            // 
            this.btOK.Location = new System.Drawing.Point(153, 13);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(57, 23);
            this.btOK.TabIndex = 8;
            this.btOK.Text = "NEXT";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(239, 13);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(57, 23);
            this.btCancel.TabIndex = 9;
            this.btCancel.Text = "Exit";
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(94, 13);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(125, 20);
            this.txtServer.TabIndex = 1;
            this.txtServer.TextChanged += new System.EventHandler(this.txtServer_TextChanged);
            // 
            // button35
            // 
            this.button35.BackColor = System.Drawing.Color.FromArgb(243, 243, 243);
            this.button35.Enabled = false;
            this.button35.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(228, 228, 228);
            this.button35.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(227, 227, 227);
            this.button35.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button35.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button35.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button35.ForeColor = System.Drawing.Color.FromArgb(102, 102, 102);
            this.button35.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button35.Location = new System.Drawing.Point(7, 68);
            this.button35.Name = "button35";
            this.button35.Size = new System.Drawing.Size(436, 2);
            this.button35.TabIndex = 7;
            this.button35.TabStop = false;
            this.button35.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button35.UseVisualStyleBackColor = false;
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.btCancel);
            this.panelButtons.Controls.Add(this.btOK);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelButtons.Location = new System.Drawing.Point(0, 47);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(449, 49);
            this.panelButtons.TabIndex = 8;
            this.panelButtons.Paint += new System.Windows.Forms.PaintEventHandler(this.panelButtons_Paint);
            // 
            // panelUserPassword
            // 
            this.panelUserPassword.Controls.Add(this.label1);
            this.panelUserPassword.Controls.Add(this.tbUserName);
            this.panelUserPassword.Controls.Add(this.label2);
            this.panelUserPassword.Controls.Add(this.tbPwd);
            this.panelUserPassword.Location = new System.Drawing.Point(0, 0);
            this.panelUserPassword.Name = "panelUserPassword";
            this.panelUserPassword.Size = new System.Drawing.Size(449, 37);
            this.panelUserPassword.TabIndex = 5;
            this.panelUserPassword.TabStop = true;
            // 
            // buttonOkServerPort
            // 
            this.buttonOkServerPort.Location = new System.Drawing.Point(196, 39);
            this.buttonOkServerPort.Name = "buttonOkServerPort";
            this.buttonOkServerPort.Size = new System.Drawing.Size(57, 23);
            this.buttonOkServerPort.TabIndex = 4;
            this.buttonOkServerPort.Text = "OK";
            this.buttonOkServerPort.UseVisualStyleBackColor = true;
            this.buttonOkServerPort.Click += new System.EventHandler(this.buttonOkServerPort_Click);
            // 
            // chkSecured
            // 
            this.chkSecured.AutoSize = true;
            this.chkSecured.Location = new System.Drawing.Point(309, 15);
            this.chkSecured.Name = "chkSecured";
            this.chkSecured.Size = new System.Drawing.Size(66, 17);
            this.chkSecured.TabIndex = 9;
            this.chkSecured.Text = "Secured";
            this.chkSecured.UseVisualStyleBackColor = true;
            this.chkSecured.CheckedChanged += new System.EventHandler(this.chkSecured_CheckedChanged);
            // 
            // UserPasswordForm
            // 
            this.AcceptButton = this.buttonOkServerPort;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(449, 96);
            this.Controls.Add(this.chkSecured);
            this.Controls.Add(this.buttonOkServerPort);
            this.Controls.Add(this.panelUserPassword);
            this.Controls.Add(this.panelButtons);
            this.Controls.Add(this.button35);
            this.Controls.Add(this.btCheck);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = System.Windows.Forms.ImeMode.AlphaFull;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserPasswordForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BravaTia Server Configuration Login";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.UserPasswordForm_Load);
            this.panelButtons.ResumeLayout(false);
            this.panelUserPassword.ResumeLayout(false);
            this.panelUserPassword.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbUserName;
        private System.Windows.Forms.TextBox tbPwd;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Button btCheck;
        private System.Windows.Forms.Button btOK;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button button35;
        private System.Windows.Forms.Panel panelButtons;
        private System.Windows.Forms.Panel panelUserPassword;
        private System.Windows.Forms.Button buttonOkServerPort;
        private System.Windows.Forms.CheckBox chkSecured;
    }
}
