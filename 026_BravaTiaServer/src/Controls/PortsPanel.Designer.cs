namespace BravaTia.Server.Controls
{
    partial class PortsPanel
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PortsPanel));
            this.button41 = new System.Windows.Forms.Button();
            this.btnHelpLicenseMangersReportingPort = new System.Windows.Forms.Button();
            this.chkLMHttpSSL = new System.Windows.Forms.CheckBox();
            this.txtLMHttpPort = new System.Windows.Forms.TextBox();
            this.label54 = new System.Windows.Forms.Label();
            this.button39 = new System.Windows.Forms.Button();
            this.btnHelpUIServer = new System.Windows.Forms.Button();
            this.chkUIHttpServerSSL = new System.Windows.Forms.CheckBox();
            this.txtUIHttpServerPort = new System.Windows.Forms.TextBox();
            this.label28 = new System.Windows.Forms.Label();
            this.button13 = new System.Windows.Forms.Button();
            this.btnHelpServerPort = new System.Windows.Forms.Button();
            this.chkAgentHttpServerSSL = new System.Windows.Forms.CheckBox();
            this.txtServerPort = new System.Windows.Forms.TextBox();
            this.label25 = new System.Windows.Forms.Label();
            this.btnUIPortWarning = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txtBoxAPIServicePort = new System.Windows.Forms.TextBox();
            this.btnHelpAPIServicePort = new System.Windows.Forms.Button();
            this.chkApiSSL = new System.Windows.Forms.CheckBox();
            this.chkRouterSSL = new System.Windows.Forms.CheckBox();
            this.btnHelpRouterServicePort = new System.Windows.Forms.Button();
            this.txtRouterServicePort = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnTitle
            // 
            this.btnTitle.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnTitle.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnTitle.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnTitle.Text = "Change Port: change port configuration";
            // 
            // button41
            // 
            this.button41.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button41.Enabled = false;
            this.button41.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button41.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button41.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button41.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button41.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button41.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button41.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button41.Location = new System.Drawing.Point(12, 180);
            this.button41.Name = "button41";
            this.button41.Size = new System.Drawing.Size(542, 2);
            this.button41.TabIndex = 93;
            this.button41.TabStop = false;
            this.button41.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button41.UseVisualStyleBackColor = false;
            // 
            // btnHelpLicenseMangersReportingPort
            // 
            this.btnHelpLicenseMangersReportingPort.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpLicenseMangersReportingPort.FlatAppearance.BorderSize = 0;
            this.btnHelpLicenseMangersReportingPort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpLicenseMangersReportingPort.ForeColor = System.Drawing.Color.White;
            this.btnHelpLicenseMangersReportingPort.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpLicenseMangersReportingPort.Image")));
            this.btnHelpLicenseMangersReportingPort.Location = new System.Drawing.Point(355, 151);
            this.btnHelpLicenseMangersReportingPort.Name = "btnHelpLicenseMangersReportingPort";
            this.btnHelpLicenseMangersReportingPort.Size = new System.Drawing.Size(19, 19);
            this.btnHelpLicenseMangersReportingPort.TabIndex = 92;
            this.btnHelpLicenseMangersReportingPort.TabStop = false;
            this.btnHelpLicenseMangersReportingPort.UseVisualStyleBackColor = true;
            this.btnHelpLicenseMangersReportingPort.Click += new System.EventHandler(this.btnHelpLicenseMangersReportingPort_Click);
            // 
            // chkLMHttpSSL
            // 
            this.chkLMHttpSSL.AutoSize = true;
            this.chkLMHttpSSL.Location = new System.Drawing.Point(277, 152);
            this.chkLMHttpSSL.Name = "chkLMHttpSSL";
            this.chkLMHttpSSL.Size = new System.Drawing.Size(68, 17);
            this.chkLMHttpSSL.TabIndex = 81;
            this.chkLMHttpSSL.Text = "Use SSL";
            this.chkLMHttpSSL.UseVisualStyleBackColor = true;
            this.chkLMHttpSSL.CheckedChanged += new System.EventHandler(this.chkLMHttpSSL_CheckedChanged);
            this.chkLMHttpSSL.CheckedChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // txtLMHttpPort
            // 
            this.txtLMHttpPort.Location = new System.Drawing.Point(182, 151);
            this.txtLMHttpPort.Name = "txtLMHttpPort";
            this.txtLMHttpPort.Size = new System.Drawing.Size(75, 20);
            this.txtLMHttpPort.TabIndex = 80;
            this.txtLMHttpPort.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtLMHttpPort_KeyDown);
            this.txtLMHttpPort.TextChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // label54
            // 
            this.label54.AutoSize = true;
            this.label54.Location = new System.Drawing.Point(18, 153);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(158, 13);
            this.label54.TabIndex = 91;
            this.label54.Text = "License managers reporting port";
            // 
            // button39
            // 
            this.button39.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button39.Enabled = false;
            this.button39.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button39.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button39.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button39.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button39.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button39.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button39.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button39.Location = new System.Drawing.Point(10, 137);
            this.button39.Name = "button39";
            this.button39.Size = new System.Drawing.Size(542, 2);
            this.button39.TabIndex = 90;
            this.button39.TabStop = false;
            this.button39.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button39.UseVisualStyleBackColor = false;
            // 
            // btnHelpUIServer
            // 
            this.btnHelpUIServer.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpUIServer.FlatAppearance.BorderSize = 0;
            this.btnHelpUIServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpUIServer.ForeColor = System.Drawing.Color.White;
            this.btnHelpUIServer.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpUIServer.Image")));
            this.btnHelpUIServer.Location = new System.Drawing.Point(355, 104);
            this.btnHelpUIServer.Name = "btnHelpUIServer";
            this.btnHelpUIServer.Size = new System.Drawing.Size(19, 19);
            this.btnHelpUIServer.TabIndex = 88;
            this.btnHelpUIServer.TabStop = false;
            this.btnHelpUIServer.UseVisualStyleBackColor = true;
            this.btnHelpUIServer.Click += new System.EventHandler(this.btnHelpUIServer_Click);
            // 
            // chkUIHttpServerSSL
            // 
            this.chkUIHttpServerSSL.AutoSize = true;
            this.chkUIHttpServerSSL.Location = new System.Drawing.Point(277, 108);
            this.chkUIHttpServerSSL.Name = "chkUIHttpServerSSL";
            this.chkUIHttpServerSSL.Size = new System.Drawing.Size(68, 17);
            this.chkUIHttpServerSSL.TabIndex = 79;
            this.chkUIHttpServerSSL.Text = "Use SSL";
            this.chkUIHttpServerSSL.UseVisualStyleBackColor = true;
            this.chkUIHttpServerSSL.CheckedChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // txtUIHttpServerPort
            // 
            this.txtUIHttpServerPort.Location = new System.Drawing.Point(182, 105);
            this.txtUIHttpServerPort.Name = "txtUIHttpServerPort";
            this.txtUIHttpServerPort.Size = new System.Drawing.Size(75, 20);
            this.txtUIHttpServerPort.TabIndex = 78;
            this.txtUIHttpServerPort.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtUIHttpServerPort_KeyDown);
            this.txtUIHttpServerPort.Validating += new System.ComponentModel.CancelEventHandler(this.txtUIHttpServerPort_Validating);
            this.txtUIHttpServerPort.TextChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(18, 109);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(147, 13);
            this.label28.TabIndex = 87;
            this.label28.Text = "User interface http server port";
            // 
            // button13
            // 
            this.button13.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button13.Enabled = false;
            this.button13.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button13.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button13.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button13.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button13.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button13.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button13.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button13.Location = new System.Drawing.Point(11, 93);
            this.button13.Name = "button13";
            this.button13.Size = new System.Drawing.Size(542, 2);
            this.button13.TabIndex = 86;
            this.button13.TabStop = false;
            this.button13.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button13.UseVisualStyleBackColor = false;
            // 
            // btnHelpServerPort
            // 
            this.btnHelpServerPort.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpServerPort.FlatAppearance.BorderSize = 0;
            this.btnHelpServerPort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpServerPort.ForeColor = System.Drawing.Color.White;
            this.btnHelpServerPort.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpServerPort.Image")));
            this.btnHelpServerPort.Location = new System.Drawing.Point(355, 60);
            this.btnHelpServerPort.Name = "btnHelpServerPort";
            this.btnHelpServerPort.Size = new System.Drawing.Size(19, 19);
            this.btnHelpServerPort.TabIndex = 85;
            this.btnHelpServerPort.TabStop = false;
            this.btnHelpServerPort.UseVisualStyleBackColor = true;
            this.btnHelpServerPort.Click += new System.EventHandler(this.btnHelpServerPort_Click);
            // 
            // chkAgentHttpServerSSL
            // 
            this.chkAgentHttpServerSSL.AutoSize = true;
            this.chkAgentHttpServerSSL.Location = new System.Drawing.Point(277, 63);
            this.chkAgentHttpServerSSL.Name = "chkAgentHttpServerSSL";
            this.chkAgentHttpServerSSL.Size = new System.Drawing.Size(68, 17);
            this.chkAgentHttpServerSSL.TabIndex = 77;
            this.chkAgentHttpServerSSL.Text = "Use SSL";
            this.chkAgentHttpServerSSL.UseVisualStyleBackColor = true;
            this.chkAgentHttpServerSSL.CheckedChanged += new System.EventHandler(this.chkAgentHttpServerSSL_CheckedChanged);
            this.chkAgentHttpServerSSL.CheckedChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // txtServerPort
            // 
            this.txtServerPort.Location = new System.Drawing.Point(182, 60);
            this.txtServerPort.Name = "txtServerPort";
            this.txtServerPort.Size = new System.Drawing.Size(75, 20);
            this.txtServerPort.TabIndex = 76;
            this.txtServerPort.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtServerPort_KeyDown);
            this.txtServerPort.TextChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(19, 64);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(100, 13);
            this.label25.TabIndex = 84;
            this.label25.Text = "Agent reporting port";
            // 
            // btnUIPortWarning
            // 
            this.btnUIPortWarning.BackColor = System.Drawing.Color.White;
            this.btnUIPortWarning.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.btnUIPortWarning.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            this.btnUIPortWarning.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnUIPortWarning.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnUIPortWarning.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnUIPortWarning.ForeColor = System.Drawing.Color.Red;
            this.btnUIPortWarning.Image = ((System.Drawing.Image)(resources.GetObject("btnUIPortWarning.Image")));
            this.btnUIPortWarning.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnUIPortWarning.Location = new System.Drawing.Point(63, 308);
            this.btnUIPortWarning.Name = "btnUIPortWarning";
            this.btnUIPortWarning.Size = new System.Drawing.Size(369, 67);
            this.btnUIPortWarning.TabIndex = 97;
            this.btnUIPortWarning.TabStop = false;
            this.btnUIPortWarning.Text = "Note: changing port requires additional changes. Partial changing may result in BravaTia failure";
            this.btnUIPortWarning.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnUIPortWarning.UseVisualStyleBackColor = false;
            this.btnUIPortWarning.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(18, 197);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(84, 13);
            this.label1.TabIndex = 98;
            this.label1.Text = "API Service port";
            // 
            // txtBoxAPIServicePort
            // 
            this.txtBoxAPIServicePort.Location = new System.Drawing.Point(182, 194);
            this.txtBoxAPIServicePort.Name = "txtBoxAPIServicePort";
            this.txtBoxAPIServicePort.Size = new System.Drawing.Size(75, 20);
            this.txtBoxAPIServicePort.TabIndex = 99;
            this.txtBoxAPIServicePort.TextChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // btnHelpAPIServicePort
            // 
            this.btnHelpAPIServicePort.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpAPIServicePort.FlatAppearance.BorderSize = 0;
            this.btnHelpAPIServicePort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpAPIServicePort.ForeColor = System.Drawing.Color.White;
            this.btnHelpAPIServicePort.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpAPIServicePort.Image")));
            this.btnHelpAPIServicePort.Location = new System.Drawing.Point(355, 194);
            this.btnHelpAPIServicePort.Name = "btnHelpAPIServicePort";
            this.btnHelpAPIServicePort.Size = new System.Drawing.Size(19, 19);
            this.btnHelpAPIServicePort.TabIndex = 100;
            this.btnHelpAPIServicePort.TabStop = false;
            this.btnHelpAPIServicePort.UseVisualStyleBackColor = true;
            this.btnHelpAPIServicePort.Click += new System.EventHandler(this.btnHelpAPIServicePort_Click);
            // 
            // chkApiSSL
            // 
            this.chkApiSSL.AutoSize = true;
            this.chkApiSSL.Location = new System.Drawing.Point(277, 197);
            this.chkApiSSL.Name = "chkApiSSL";
            this.chkApiSSL.Size = new System.Drawing.Size(68, 17);
            this.chkApiSSL.TabIndex = 101;
            this.chkApiSSL.Text = "Use SSL";
            this.chkApiSSL.UseVisualStyleBackColor = true;
            this.chkApiSSL.CheckedChanged += new System.EventHandler(this.chkApiSSL_CheckedChanged);
            this.chkApiSSL.CheckedChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // chkRouterSSL
            // 
            this.chkRouterSSL.AutoSize = true;
            this.chkRouterSSL.Location = new System.Drawing.Point(277, 244);
            this.chkRouterSSL.Name = "chkRouterSSL";
            this.chkRouterSSL.Size = new System.Drawing.Size(68, 17);
            this.chkRouterSSL.TabIndex = 106;
            this.chkRouterSSL.Text = "Use SSL";
            this.chkRouterSSL.UseVisualStyleBackColor = true;
            this.chkRouterSSL.CheckedChanged += new System.EventHandler(this.chkRouterSSL_CheckedChanged);
            this.chkRouterSSL.CheckedChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // btnHelpRouterServicePort
            // 
            this.btnHelpRouterServicePort.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpRouterServicePort.FlatAppearance.BorderSize = 0;
            this.btnHelpRouterServicePort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpRouterServicePort.ForeColor = System.Drawing.Color.White;
            this.btnHelpRouterServicePort.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpRouterServicePort.Image")));
            this.btnHelpRouterServicePort.Location = new System.Drawing.Point(355, 241);
            this.btnHelpRouterServicePort.Name = "btnHelpRouterServicePort";
            this.btnHelpRouterServicePort.Size = new System.Drawing.Size(19, 19);
            this.btnHelpRouterServicePort.TabIndex = 105;
            this.btnHelpRouterServicePort.TabStop = false;
            this.btnHelpRouterServicePort.UseVisualStyleBackColor = true;
            this.btnHelpRouterServicePort.Click += new System.EventHandler(this.btnHelpRouterServicePort_Click);
            // 
            // txtRouterServicePort
            // 
            this.txtRouterServicePort.Location = new System.Drawing.Point(182, 241);
            this.txtRouterServicePort.Name = "txtRouterServicePort";
            this.txtRouterServicePort.Size = new System.Drawing.Size(75, 20);
            this.txtRouterServicePort.TabIndex = 104;
            this.txtRouterServicePort.TextChanged += new System.EventHandler(this._opener.ChangeThatNeedRestartOccurred);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(18, 244);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(99, 13);
            this.label2.TabIndex = 103;
            this.label2.Text = "Router Service port";
            // 
            // button2
            // 
            this.button2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button2.Enabled = false;
            this.button2.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button2.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button2.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button2.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button2.Location = new System.Drawing.Point(13, 227);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(542, 2);
            this.button2.TabIndex = 102;
            this.button2.TabStop = false;
            this.button2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button2.UseVisualStyleBackColor = false;
            // 
            // PortsPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkRouterSSL);
            this.Controls.Add(this.btnHelpRouterServicePort);
            this.Controls.Add(this.txtRouterServicePort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.chkApiSSL);
            this.Controls.Add(this.btnHelpAPIServicePort);
            this.Controls.Add(this.txtBoxAPIServicePort);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnUIPortWarning);
            this.Controls.Add(this.button41);
            this.Controls.Add(this.btnHelpLicenseMangersReportingPort);
            this.Controls.Add(this.chkLMHttpSSL);
            this.Controls.Add(this.txtLMHttpPort);
            this.Controls.Add(this.label54);
            this.Controls.Add(this.button39);
            this.Controls.Add(this.btnHelpUIServer);
            this.Controls.Add(this.chkUIHttpServerSSL);
            this.Controls.Add(this.txtUIHttpServerPort);
            this.Controls.Add(this.label28);
            this.Controls.Add(this.button13);
            this.Controls.Add(this.btnHelpServerPort);
            this.Controls.Add(this.chkAgentHttpServerSSL);
            this.Controls.Add(this.txtServerPort);
            this.Controls.Add(this.label25);
            this.Name = "PortsPanel";
            this.Title = "Change Port: change port configuration";
            this.Controls.SetChildIndex(this.btnTitle, 0);
            this.Controls.SetChildIndex(this.label25, 0);
            this.Controls.SetChildIndex(this.txtServerPort, 0);
            this.Controls.SetChildIndex(this.chkAgentHttpServerSSL, 0);
            this.Controls.SetChildIndex(this.btnHelpServerPort, 0);
            this.Controls.SetChildIndex(this.button13, 0);
            this.Controls.SetChildIndex(this.label28, 0);
            this.Controls.SetChildIndex(this.txtUIHttpServerPort, 0);
            this.Controls.SetChildIndex(this.chkUIHttpServerSSL, 0);
            this.Controls.SetChildIndex(this.btnHelpUIServer, 0);
            this.Controls.SetChildIndex(this.button39, 0);
            this.Controls.SetChildIndex(this.label54, 0);
            this.Controls.SetChildIndex(this.txtLMHttpPort, 0);
            this.Controls.SetChildIndex(this.chkLMHttpSSL, 0);
            this.Controls.SetChildIndex(this.btnHelpLicenseMangersReportingPort, 0);
            this.Controls.SetChildIndex(this.button41, 0);
            this.Controls.SetChildIndex(this.btnUIPortWarning, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.txtBoxAPIServicePort, 0);
            this.Controls.SetChildIndex(this.btnHelpAPIServicePort, 0);
            this.Controls.SetChildIndex(this.chkApiSSL, 0);
            this.Controls.SetChildIndex(this.button2, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.txtRouterServicePort, 0);
            this.Controls.SetChildIndex(this.btnHelpRouterServicePort, 0);
            this.Controls.SetChildIndex(this.chkRouterSSL, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button button41;
        private System.Windows.Forms.Button btnHelpLicenseMangersReportingPort;
        private System.Windows.Forms.CheckBox chkLMHttpSSL;
        private System.Windows.Forms.TextBox txtLMHttpPort;
        private System.Windows.Forms.Label label54;
        private System.Windows.Forms.Button button39;
        private System.Windows.Forms.Button btnHelpUIServer;
        private System.Windows.Forms.CheckBox chkUIHttpServerSSL;
        private System.Windows.Forms.TextBox txtUIHttpServerPort;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.Button button13;
        private System.Windows.Forms.Button btnHelpServerPort;
        private System.Windows.Forms.CheckBox chkAgentHttpServerSSL;
        private System.Windows.Forms.TextBox txtServerPort;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.Button btnUIPortWarning;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtBoxAPIServicePort;
        private System.Windows.Forms.Button btnHelpAPIServicePort;
        private System.Windows.Forms.CheckBox chkApiSSL;
        private System.Windows.Forms.CheckBox chkRouterSSL;
        private System.Windows.Forms.Button btnHelpRouterServicePort;
        private System.Windows.Forms.TextBox txtRouterServicePort;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button button2;
    }
}
