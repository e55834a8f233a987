namespace BravaTia.Server.Controls
{
    partial class ServersPanel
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServersPanel));
            this.splitContainerServers = new System.Windows.Forms.SplitContainer();
            this.treeViewServers = new System.Windows.Forms.TreeView();
            this.panel2Center = new System.Windows.Forms.Panel();
            this.dataGridViewHosts = new System.Windows.Forms.DataGridView();
            this.ColumnHostName = new DataGridViewLowerCaseTextBoxColumn();
            this.ColumnPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Password = new System.Windows.Forms.DataGridViewButtonColumn();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnCheck = new System.Windows.Forms.Button();
            this.btnHelpCheckLM = new System.Windows.Forms.Button();
            this.btnHelpLicenseManagerHost = new System.Windows.Forms.Button();
            this.lblError = new System.Windows.Forms.Label();
            this.panel2Bottom = new System.Windows.Forms.Panel();
            this.chkServerSideSampling = new System.Windows.Forms.CheckBox();
            this.lblVendor = new System.Windows.Forms.Label();
            this.txtVendorName = new System.Windows.Forms.TextBox();
            this.panelAdvanced = new System.Windows.Forms.Panel();
            this.lblClockSyncWarning = new System.Windows.Forms.Label();
            this.btnHelpServerSideSampling = new System.Windows.Forms.Button();
            this.btnRelatedServersExistHelp = new System.Windows.Forms.Button();
            this.chkRelatedServersExist = new System.Windows.Forms.CheckBox();
            this.chkHasLicenseFile = new System.Windows.Forms.CheckBox();
            this.btnReadLicenseFileHelp = new System.Windows.Forms.Button();
            this.panel2Top = new System.Windows.Forms.Panel();
            this.btnHelpEnableTokenSupport = new System.Windows.Forms.Button();
            this.txtClusterName = new System.Windows.Forms.TextBox();
            this.chkDSLSShowAllocations = new System.Windows.Forms.CheckBox();
            this.chkEnableTokenSupport = new System.Windows.Forms.CheckBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.txtDescription = new System.Windows.Forms.TextBox();
            this.lblTimeZone = new System.Windows.Forms.Label();
            this.cmbTimeZones = new ComboBoxToolTip();
            this.lblCluster = new System.Windows.Forms.Label();
            this.chkEnabled = new System.Windows.Forms.CheckBox();
            this.lblSampleRate = new System.Windows.Forms.Label();
            this.numericUpDownSampleRate = new System.Windows.Forms.NumericUpDown();
            this.lblSeconds = new System.Windows.Forms.Label();
            this.lblType = new System.Windows.Forms.Label();
            this.cmbType = new System.Windows.Forms.ComboBox();
            this.chkIsTriad = new System.Windows.Forms.CheckBox();
            this.BtnAdd = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.lblPortsExceededWarning = new System.Windows.Forms.Label();
            this.pnlServersBottom = new System.Windows.Forms.Panel();
            this.pnlSplitContainer = new System.Windows.Forms.Panel();
            this.btnHelpLicenseServers = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerServers)).BeginInit();
            this.splitContainerServers.Panel1.SuspendLayout();
            this.splitContainerServers.Panel2.SuspendLayout();
            this.splitContainerServers.SuspendLayout();
            this.panel2Center.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewHosts)).BeginInit();
            this.panel2Bottom.SuspendLayout();
            this.panel2Top.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSampleRate)).BeginInit();
            this.pnlServersBottom.SuspendLayout();
            this.pnlSplitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnTitle
            // 
            this.btnTitle.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnTitle.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnTitle.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnTitle.Size = new System.Drawing.Size(847, 39);
            // 
            // splitContainerServers
            // 
            this.splitContainerServers.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainerServers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerServers.Location = new System.Drawing.Point(0, 0);
            this.splitContainerServers.Name = "splitContainerServers";
            // 
            // splitContainerServers.Panel1
            // 
            this.splitContainerServers.Panel1.Controls.Add(this.treeViewServers);
            // 
            // splitContainerServers.Panel2
            // 
            this.splitContainerServers.Panel2.AutoScroll = true;
            this.splitContainerServers.Panel2.AutoScrollMinSize = new System.Drawing.Size(0, 400);
            this.splitContainerServers.Panel2.Controls.Add(this.panel2Center);
            this.splitContainerServers.Panel2.Controls.Add(this.panel2Bottom);
            this.splitContainerServers.Panel2.Controls.Add(this.panel2Top);
            this.splitContainerServers.Panel2.Enabled = false;
            this.splitContainerServers.Size = new System.Drawing.Size(847, 617);
            this.splitContainerServers.SplitterDistance = 279;
            this.splitContainerServers.TabIndex = 6;
            // 
            // treeViewServers
            // 
            this.treeViewServers.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeViewServers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewServers.HideSelection = false;
            this.treeViewServers.ItemHeight = 25;
            this.treeViewServers.Location = new System.Drawing.Point(0, 0);
            this.treeViewServers.Name = "treeViewServers";
            this.treeViewServers.Size = new System.Drawing.Size(277, 615);
            this.treeViewServers.TabIndex = 0;
            this.treeViewServers.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewServers_AfterSelect);
            // 
            // panel2Center
            // 
            this.panel2Center.Controls.Add(this.dataGridViewHosts);
            this.panel2Center.Controls.Add(this.btnDelete);
            this.panel2Center.Controls.Add(this.btnCheck);
            this.panel2Center.Controls.Add(this.btnHelpCheckLM);
            this.panel2Center.Controls.Add(this.btnHelpLicenseManagerHost);
            this.panel2Center.Controls.Add(this.lblError);
            this.panel2Center.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2Center.Location = new System.Drawing.Point(0, 174);
            this.panel2Center.Name = "panel2Center";
            this.panel2Center.Size = new System.Drawing.Size(562, 243);
            this.panel2Center.TabIndex = 80;
            // 
            // dataGridViewHosts
            // 
            this.dataGridViewHosts.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.dataGridViewHosts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridViewHosts.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewHosts.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColumnHostName,
            this.ColumnPort,
            this.ColumnID,
            this.Password});
            this.dataGridViewHosts.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.dataGridViewHosts.Location = new System.Drawing.Point(81, 12);
            this.dataGridViewHosts.Name = "dataGridViewHosts";
            this.dataGridViewHosts.Size = new System.Drawing.Size(453, 203);
            this.dataGridViewHosts.TabIndex = 8;
            this.dataGridViewHosts.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewHosts_CellContentClick);
            this.dataGridViewHosts.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewHosts_CellEndEdit);
            this.dataGridViewHosts.CellLeave += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewHosts_CellLeave);
            this.dataGridViewHosts.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.dataGridViewHosts_CellValidating);
            this.dataGridViewHosts.RowsAdded += new System.Windows.Forms.DataGridViewRowsAddedEventHandler(this.dataGridViewHosts_RowsAdded);
            this.dataGridViewHosts.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.dataGridViewHosts_RowsRemoved);
            this.dataGridViewHosts.RowValidated += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridViewHosts_RowValidated);
            this.dataGridViewHosts.RowValidating += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.dataGridViewHosts_RowValidating);
            // 
            // ColumnHostName
            // 
            this.ColumnHostName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.ColumnHostName.HeaderText = "Hostname";
            this.ColumnHostName.Name = "ColumnHostName";
            // 
            // ColumnPort
            // 
            this.ColumnPort.HeaderText = "Port";
            this.ColumnPort.Name = "ColumnPort";
            this.ColumnPort.Width = 70;
            // 
            // ColumnID
            // 
            this.ColumnID.HeaderText = "ID";
            this.ColumnID.Name = "ColumnID";
            this.ColumnID.Visible = false;
            // 
            // Password
            // 
            this.Password.HeaderText = "Password";
            this.Password.Name = "Password";
            this.Password.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.Password.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.Password.Visible = false;
            // 
            // btnDelete
            // 
            this.btnDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnDelete.Location = new System.Drawing.Point(25, 164);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(50, 23);
            this.btnDelete.TabIndex = 9;
            this.btnDelete.Text = "Delete";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnCheck
            // 
            this.btnCheck.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCheck.Location = new System.Drawing.Point(25, 193);
            this.btnCheck.Name = "btnCheck";
            this.btnCheck.Size = new System.Drawing.Size(50, 23);
            this.btnCheck.TabIndex = 10;
            this.btnCheck.Text = "Test";
            this.btnCheck.UseVisualStyleBackColor = true;
            this.btnCheck.Click += new System.EventHandler(this.btnCheck_Click);
            // 
            // btnHelpCheckLM
            // 
            this.btnHelpCheckLM.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnHelpCheckLM.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpCheckLM.FlatAppearance.BorderSize = 0;
            this.btnHelpCheckLM.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpCheckLM.ForeColor = System.Drawing.Color.White;
            this.btnHelpCheckLM.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpCheckLM.Image")));
            this.btnHelpCheckLM.Location = new System.Drawing.Point(3, 195);
            this.btnHelpCheckLM.Name = "btnHelpCheckLM";
            this.btnHelpCheckLM.Size = new System.Drawing.Size(19, 19);
            this.btnHelpCheckLM.TabIndex = 69;
            this.btnHelpCheckLM.TabStop = false;
            this.btnHelpCheckLM.UseVisualStyleBackColor = true;
            this.btnHelpCheckLM.Click += new System.EventHandler(this.btnHelpCheckLM_Click);
            // 
            // btnHelpLicenseManagerHost
            // 
            this.btnHelpLicenseManagerHost.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpLicenseManagerHost.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpLicenseManagerHost.FlatAppearance.BorderSize = 0;
            this.btnHelpLicenseManagerHost.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpLicenseManagerHost.ForeColor = System.Drawing.Color.White;
            this.btnHelpLicenseManagerHost.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpLicenseManagerHost.Image")));
            this.btnHelpLicenseManagerHost.Location = new System.Drawing.Point(540, 12);
            this.btnHelpLicenseManagerHost.Name = "btnHelpLicenseManagerHost";
            this.btnHelpLicenseManagerHost.Size = new System.Drawing.Size(19, 19);
            this.btnHelpLicenseManagerHost.TabIndex = 68;
            this.btnHelpLicenseManagerHost.TabStop = false;
            this.btnHelpLicenseManagerHost.UseVisualStyleBackColor = true;
            this.btnHelpLicenseManagerHost.Click += new System.EventHandler(this.btnHelpLicenseManagerHost_Click);
            // 
            // lblError
            // 
            this.lblError.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblError.AutoSize = true;
            this.lblError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(81, 223);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(139, 13);
            this.lblError.TabIndex = 13;
            this.lblError.Text = "Value must be numeric!";
            this.lblError.Visible = false;
            // 
            // panel2Bottom
            // 
            this.panel2Bottom.Controls.Add(this.chkServerSideSampling);
            this.panel2Bottom.Controls.Add(this.lblVendor);
            this.panel2Bottom.Controls.Add(this.txtVendorName);
            this.panel2Bottom.Controls.Add(this.panelAdvanced);
            this.panel2Bottom.Controls.Add(this.lblClockSyncWarning);
            this.panel2Bottom.Controls.Add(this.btnHelpServerSideSampling);
            this.panel2Bottom.Controls.Add(this.btnRelatedServersExistHelp);
            this.panel2Bottom.Controls.Add(this.chkRelatedServersExist);
            this.panel2Bottom.Controls.Add(this.chkHasLicenseFile);
            this.panel2Bottom.Controls.Add(this.btnReadLicenseFileHelp);
            this.panel2Bottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2Bottom.Location = new System.Drawing.Point(0, 417);
            this.panel2Bottom.Name = "panel2Bottom";
            this.panel2Bottom.Size = new System.Drawing.Size(562, 198);
            this.panel2Bottom.TabIndex = 81;
            // 
            // chkServerSideSampling
            // 
            this.chkServerSideSampling.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkServerSideSampling.AutoSize = true;
            this.chkServerSideSampling.Location = new System.Drawing.Point(15, 6);
            this.chkServerSideSampling.Name = "chkServerSideSampling";
            this.chkServerSideSampling.Size = new System.Drawing.Size(79, 17);
            this.chkServerSideSampling.TabIndex = 11;
            this.chkServerSideSampling.Text = "Use Broker";
            this.chkServerSideSampling.UseVisualStyleBackColor = true;
            this.chkServerSideSampling.CheckedChanged += new System.EventHandler(this.chkServerSideSampling_CheckedChanged);
            // 
            // lblVendor
            // 
            this.lblVendor.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblVendor.AutoSize = true;
            this.lblVendor.Location = new System.Drawing.Point(15, 87);
            this.lblVendor.Name = "lblVendor";
            this.lblVendor.Size = new System.Drawing.Size(75, 13);
            this.lblVendor.TabIndex = 73;
            this.lblVendor.Text = "Vendor Name:";
            this.lblVendor.Visible = false;
            // 
            // txtVendorName
            // 
            this.txtVendorName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtVendorName.Location = new System.Drawing.Point(96, 83);
            this.txtVendorName.Name = "txtVendorName";
            this.txtVendorName.Size = new System.Drawing.Size(152, 20);
            this.txtVendorName.TabIndex = 79;
            this.txtVendorName.Visible = false;
            this.txtVendorName.TextChanged += new System.EventHandler(this.txtVendorName_TextChanged);
            // 
            // panelAdvanced
            // 
            this.panelAdvanced.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelAdvanced.Location = new System.Drawing.Point(0, 152);
            this.panelAdvanced.Name = "panelAdvanced";
            this.panelAdvanced.Size = new System.Drawing.Size(562, 46);
            this.panelAdvanced.TabIndex = 76;
            this.panelAdvanced.Visible = false;
            // 
            // lblClockSyncWarning
            // 
            this.lblClockSyncWarning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblClockSyncWarning.AutoSize = true;
            this.lblClockSyncWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblClockSyncWarning.ForeColor = System.Drawing.Color.Blue;
            this.lblClockSyncWarning.Location = new System.Drawing.Point(12, 36);
            this.lblClockSyncWarning.Name = "lblClockSyncWarning";
            this.lblClockSyncWarning.Size = new System.Drawing.Size(458, 13);
            this.lblClockSyncWarning.TabIndex = 78;
            this.lblClockSyncWarning.Text = "Please make sure BravaTia Server and License Server clocks are synchronized.";
            this.lblClockSyncWarning.Visible = false;
            // 
            // btnHelpServerSideSampling
            // 
            this.btnHelpServerSideSampling.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnHelpServerSideSampling.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpServerSideSampling.FlatAppearance.BorderSize = 0;
            this.btnHelpServerSideSampling.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpServerSideSampling.ForeColor = System.Drawing.Color.White;
            this.btnHelpServerSideSampling.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpServerSideSampling.Image")));
            this.btnHelpServerSideSampling.Location = new System.Drawing.Point(274, 5);
            this.btnHelpServerSideSampling.Name = "btnHelpServerSideSampling";
            this.btnHelpServerSideSampling.Size = new System.Drawing.Size(19, 19);
            this.btnHelpServerSideSampling.TabIndex = 72;
            this.btnHelpServerSideSampling.TabStop = false;
            this.btnHelpServerSideSampling.UseVisualStyleBackColor = true;
            this.btnHelpServerSideSampling.Click += new System.EventHandler(this.btnHelpServerSideSampling_Click);
            // 
            // btnRelatedServersExistHelp
            // 
            this.btnRelatedServersExistHelp.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRelatedServersExistHelp.FlatAppearance.BorderSize = 0;
            this.btnRelatedServersExistHelp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRelatedServersExistHelp.ForeColor = System.Drawing.Color.White;
            this.btnRelatedServersExistHelp.Image = ((System.Drawing.Image)(resources.GetObject("btnRelatedServersExistHelp.Image")));
            this.btnRelatedServersExistHelp.Location = new System.Drawing.Point(273, 63);
            this.btnRelatedServersExistHelp.Name = "btnRelatedServersExistHelp";
            this.btnRelatedServersExistHelp.Size = new System.Drawing.Size(19, 19);
            this.btnRelatedServersExistHelp.TabIndex = 77;
            this.btnRelatedServersExistHelp.TabStop = false;
            this.btnRelatedServersExistHelp.UseVisualStyleBackColor = true;
            this.btnRelatedServersExistHelp.Click += new System.EventHandler(this.btnRelatedServersExistHelp_Click);
            // 
            // chkRelatedServersExist
            // 
            this.chkRelatedServersExist.AutoSize = true;
            this.chkRelatedServersExist.Location = new System.Drawing.Point(30, 64);
            this.chkRelatedServersExist.Name = "chkRelatedServersExist";
            this.chkRelatedServersExist.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            this.chkRelatedServersExist.Size = new System.Drawing.Size(224, 17);
            this.chkRelatedServersExist.TabIndex = 76;
            this.chkRelatedServersExist.Text = "Allow server fallback for denied license";
            this.chkRelatedServersExist.UseVisualStyleBackColor = true;
            this.chkRelatedServersExist.CheckedChanged += new System.EventHandler(this.chkRelatedServersExist_CheckedChanged);
            // 
            // chkHasLicenseFile
            // 
            this.chkHasLicenseFile.AutoSize = true;
            this.chkHasLicenseFile.Enabled = false;
            this.chkHasLicenseFile.Location = new System.Drawing.Point(30, 34);
            this.chkHasLicenseFile.Name = "chkHasLicenseFile";
            this.chkHasLicenseFile.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            this.chkHasLicenseFile.Size = new System.Drawing.Size(112, 17);
            this.chkHasLicenseFile.TabIndex = 13;
            this.chkHasLicenseFile.Text = "Use license file";
            this.chkHasLicenseFile.UseVisualStyleBackColor = true;
            this.chkHasLicenseFile.CheckedChanged += new System.EventHandler(this.chkHasLicenseFile_CheckedChanged);
            // 
            // btnReadLicenseFileHelp
            // 
            this.btnReadLicenseFileHelp.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnReadLicenseFileHelp.FlatAppearance.BorderSize = 0;
            this.btnReadLicenseFileHelp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnReadLicenseFileHelp.ForeColor = System.Drawing.Color.White;
            this.btnReadLicenseFileHelp.Image = ((System.Drawing.Image)(resources.GetObject("btnReadLicenseFileHelp.Image")));
            this.btnReadLicenseFileHelp.Location = new System.Drawing.Point(273, 33);
            this.btnReadLicenseFileHelp.Name = "btnReadLicenseFileHelp";
            this.btnReadLicenseFileHelp.Size = new System.Drawing.Size(19, 19);
            this.btnReadLicenseFileHelp.TabIndex = 75;
            this.btnReadLicenseFileHelp.TabStop = false;
            this.btnReadLicenseFileHelp.UseVisualStyleBackColor = true;
            this.btnReadLicenseFileHelp.Click += new System.EventHandler(this.btnReadLicenseFileHelp_Click);
            // 
            // panel2Top
            // 
            this.panel2Top.Controls.Add(this.btnHelpEnableTokenSupport);
            this.panel2Top.Controls.Add(this.txtClusterName);
            this.panel2Top.Controls.Add(this.chkDSLSShowAllocations);
            this.panel2Top.Controls.Add(this.chkEnableTokenSupport);
            this.panel2Top.Controls.Add(this.lblDescription);
            this.panel2Top.Controls.Add(this.txtDescription);
            this.panel2Top.Controls.Add(this.lblTimeZone);
            this.panel2Top.Controls.Add(this.cmbTimeZones);
            this.panel2Top.Controls.Add(this.lblCluster);
            this.panel2Top.Controls.Add(this.chkEnabled);
            this.panel2Top.Controls.Add(this.lblSampleRate);
            this.panel2Top.Controls.Add(this.numericUpDownSampleRate);
            this.panel2Top.Controls.Add(this.lblSeconds);
            this.panel2Top.Controls.Add(this.lblType);
            this.panel2Top.Controls.Add(this.cmbType);
            this.panel2Top.Controls.Add(this.chkIsTriad);
            this.panel2Top.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2Top.Location = new System.Drawing.Point(0, 0);
            this.panel2Top.Name = "panel2Top";
            this.panel2Top.Size = new System.Drawing.Size(562, 174);
            this.panel2Top.TabIndex = 79;
            // 
            // btnHelpEnableTokenSupport
            // 
            this.btnHelpEnableTokenSupport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnHelpEnableTokenSupport.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpEnableTokenSupport.FlatAppearance.BorderSize = 0;
            this.btnHelpEnableTokenSupport.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpEnableTokenSupport.ForeColor = System.Drawing.Color.White;
            this.btnHelpEnableTokenSupport.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpEnableTokenSupport.Image")));
            this.btnHelpEnableTokenSupport.Location = new System.Drawing.Point(151, 129);
            this.btnHelpEnableTokenSupport.Name = "btnHelpEnableTokenSupport";
            this.btnHelpEnableTokenSupport.Size = new System.Drawing.Size(19, 19);
            this.btnHelpEnableTokenSupport.TabIndex = 79;
            this.btnHelpEnableTokenSupport.TabStop = false;
            this.btnHelpEnableTokenSupport.UseVisualStyleBackColor = true;
            this.btnHelpEnableTokenSupport.Click += new System.EventHandler(this.btnHelpEnableTokenSupport_Click);
            // 
            // txtClusterName
            // 
            this.txtClusterName.Location = new System.Drawing.Point(224, 152);
            this.txtClusterName.Name = "txtClusterName";
            this.txtClusterName.Size = new System.Drawing.Size(152, 20);
            this.txtClusterName.TabIndex = 7;
            this.txtClusterName.Visible = false;
            this.txtClusterName.TextChanged += new System.EventHandler(this.txtClusterName_TextChanged);
            // 
            // chkDSLSShowAllocations
            // 
            this.chkDSLSShowAllocations.AutoSize = true;
            this.chkDSLSShowAllocations.Location = new System.Drawing.Point(15, 131);
            this.chkDSLSShowAllocations.Name = "chkDSLSShowAllocations";
            this.chkDSLSShowAllocations.Size = new System.Drawing.Size(215, 17);
            this.chkDSLSShowAllocations.TabIndex = 5;
            this.chkDSLSShowAllocations.Text = "Show named users allocations as usage";
            this.chkDSLSShowAllocations.UseVisualStyleBackColor = true;
            this.chkDSLSShowAllocations.Visible = false;
            this.chkDSLSShowAllocations.CheckedChanged += new System.EventHandler(this.chkDSLSShowAllocations_CheckedChanged);
            // 
            // chkEnableTokenSupport
            // 
            this.chkEnableTokenSupport.AutoSize = true;
            this.chkEnableTokenSupport.Location = new System.Drawing.Point(15, 131);
            this.chkEnableTokenSupport.Name = "chkEnableTokenSupport";
            this.chkEnableTokenSupport.Size = new System.Drawing.Size(133, 17);
            this.chkEnableTokenSupport.TabIndex = 5;
            this.chkEnableTokenSupport.Text = "Enable Token Support";
            this.chkEnableTokenSupport.UseVisualStyleBackColor = true;
            this.chkEnableTokenSupport.Visible = false;
            this.chkEnableTokenSupport.CheckedChanged += new System.EventHandler(this.chkEnableTokenSupport_CheckedChanged);
            // 
            // lblDescription
            // 
            this.lblDescription.AutoSize = true;
            this.lblDescription.Location = new System.Drawing.Point(12, 44);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(60, 13);
            this.lblDescription.TabIndex = 0;
            this.lblDescription.Text = "Description";
            // 
            // txtDescription
            // 
            this.txtDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtDescription.Location = new System.Drawing.Point(86, 40);
            this.txtDescription.Name = "txtDescription";
            this.txtDescription.Size = new System.Drawing.Size(448, 20);
            this.txtDescription.TabIndex = 2;
            this.txtDescription.TextChanged += new System.EventHandler(this.txtDescription_TextChanged);
            this.txtDescription.Leave += new System.EventHandler(this.txtDescription_TextLeaved);
            // 
            // lblTimeZone
            // 
            this.lblTimeZone.AutoSize = true;
            this.lblTimeZone.Location = new System.Drawing.Point(12, 76);
            this.lblTimeZone.Name = "lblTimeZone";
            this.lblTimeZone.Size = new System.Drawing.Size(58, 13);
            this.lblTimeZone.TabIndex = 2;
            this.lblTimeZone.Text = "Time Zone";
            // 
            // cmbTimeZones
            // 
            this.cmbTimeZones.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbTimeZones.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTimeZones.FormattingEnabled = true;
            this.cmbTimeZones.Location = new System.Drawing.Point(86, 72);
            this.cmbTimeZones.Name = "cmbTimeZones";
            this.cmbTimeZones.Size = new System.Drawing.Size(448, 21);
            this.cmbTimeZones.TabIndex = 3;
            this.cmbTimeZones.SelectedValueChanged += new System.EventHandler(this.cmbTimeZones_SelectedValueChanged);
            // 
            // lblCluster
            // 
            this.lblCluster.AutoSize = true;
            this.lblCluster.Location = new System.Drawing.Point(151, 156);
            this.lblCluster.Name = "lblCluster";
            this.lblCluster.Size = new System.Drawing.Size(73, 13);
            this.lblCluster.TabIndex = 73;
            this.lblCluster.Text = "Cluster Name:";
            this.lblCluster.Visible = false;
            // 
            // chkEnabled
            // 
            this.chkEnabled.AutoSize = true;
            this.chkEnabled.Location = new System.Drawing.Point(15, 10);
            this.chkEnabled.Name = "chkEnabled";
            this.chkEnabled.Size = new System.Drawing.Size(65, 17);
            this.chkEnabled.TabIndex = 0;
            this.chkEnabled.Text = "Enabled";
            this.chkEnabled.UseVisualStyleBackColor = true;
            this.chkEnabled.CheckedChanged += new System.EventHandler(this.chkEnabled_CheckedChanged);
            // 
            // lblSampleRate
            // 
            this.lblSampleRate.AutoSize = true;
            this.lblSampleRate.Location = new System.Drawing.Point(12, 107);
            this.lblSampleRate.Name = "lblSampleRate";
            this.lblSampleRate.Size = new System.Drawing.Size(68, 13);
            this.lblSampleRate.TabIndex = 5;
            this.lblSampleRate.Text = "Sample Rate";
            // 
            // numericUpDownSampleRate
            // 
            this.numericUpDownSampleRate.Location = new System.Drawing.Point(86, 104);
            this.numericUpDownSampleRate.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.numericUpDownSampleRate.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numericUpDownSampleRate.Name = "numericUpDownSampleRate";
            this.numericUpDownSampleRate.Size = new System.Drawing.Size(120, 20);
            this.numericUpDownSampleRate.TabIndex = 4;
            this.numericUpDownSampleRate.Value = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.numericUpDownSampleRate.ValueChanged += new System.EventHandler(this.numericUpDownSampleRate_ValueChanged);
            // 
            // lblSeconds
            // 
            this.lblSeconds.AutoSize = true;
            this.lblSeconds.Location = new System.Drawing.Point(212, 108);
            this.lblSeconds.Name = "lblSeconds";
            this.lblSeconds.Size = new System.Drawing.Size(49, 13);
            this.lblSeconds.TabIndex = 7;
            this.lblSeconds.Text = "Seconds";
            // 
            // lblType
            // 
            this.lblType.AutoSize = true;
            this.lblType.Location = new System.Drawing.Point(165, 11);
            this.lblType.Name = "lblType";
            this.lblType.Size = new System.Drawing.Size(31, 13);
            this.lblType.TabIndex = 8;
            this.lblType.Text = "Type";
            // 
            // cmbType
            // 
            this.cmbType.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbType.FormattingEnabled = true;
            this.cmbType.Location = new System.Drawing.Point(212, 8);
            this.cmbType.Name = "cmbType";
            this.cmbType.Size = new System.Drawing.Size(322, 21);
            this.cmbType.Sorted = true;
            this.cmbType.TabIndex = 1;
            this.cmbType.SelectedValueChanged += new System.EventHandler(this.cmbType_SelectedValueChanged);
            // 
            // chkIsTriad
            // 
            this.chkIsTriad.AutoSize = true;
            this.chkIsTriad.Location = new System.Drawing.Point(15, 154);
            this.chkIsTriad.Name = "chkIsTriad";
            this.chkIsTriad.Size = new System.Drawing.Size(126, 17);
            this.chkIsTriad.TabIndex = 6;
            this.chkIsTriad.Text = "Is Triad Configuration";
            this.chkIsTriad.UseVisualStyleBackColor = true;
            this.chkIsTriad.CheckedChanged += new System.EventHandler(this.chkIsTriad_CheckedChanged);
            // 
            // BtnAdd
            // 
            this.BtnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.BtnAdd.Location = new System.Drawing.Point(38, 9);
            this.BtnAdd.Name = "BtnAdd";
            this.BtnAdd.Size = new System.Drawing.Size(59, 24);
            this.BtnAdd.TabIndex = 7;
            this.BtnAdd.Text = "Add";
            this.BtnAdd.UseVisualStyleBackColor = true;
            this.BtnAdd.Click += new System.EventHandler(this.BtnAdd_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRemove.Location = new System.Drawing.Point(106, 9);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(59, 24);
            this.btnRemove.TabIndex = 8;
            this.btnRemove.Text = "Remove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // lblPortsExceededWarning
            // 
            this.lblPortsExceededWarning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblPortsExceededWarning.AutoSize = true;
            this.lblPortsExceededWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.lblPortsExceededWarning.ForeColor = System.Drawing.Color.Red;
            this.lblPortsExceededWarning.Location = new System.Drawing.Point(260, 12);
            this.lblPortsExceededWarning.Name = "lblPortsExceededWarning";
            this.lblPortsExceededWarning.Size = new System.Drawing.Size(356, 13);
            this.lblPortsExceededWarning.TabIndex = 14;
            this.lblPortsExceededWarning.Text = "Number of licensed port exceeded. Please disable some ports";
            this.lblPortsExceededWarning.Visible = false;
            // 
            // pnlServersBottom
            // 
            this.pnlServersBottom.Controls.Add(this.lblPortsExceededWarning);
            this.pnlServersBottom.Controls.Add(this.BtnAdd);
            this.pnlServersBottom.Controls.Add(this.btnRemove);
            this.pnlServersBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlServersBottom.Location = new System.Drawing.Point(0, 656);
            this.pnlServersBottom.Name = "pnlServersBottom";
            this.pnlServersBottom.Size = new System.Drawing.Size(847, 42);
            this.pnlServersBottom.TabIndex = 15;
            // 
            // pnlSplitContainer
            // 
            this.pnlSplitContainer.Controls.Add(this.splitContainerServers);
            this.pnlSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlSplitContainer.Location = new System.Drawing.Point(0, 39);
            this.pnlSplitContainer.Name = "pnlSplitContainer";
            this.pnlSplitContainer.Size = new System.Drawing.Size(847, 617);
            this.pnlSplitContainer.TabIndex = 16;
            // 
            // btnHelpLicenseServers
            // 
            this.btnHelpLicenseServers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpLicenseServers.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnHelpLicenseServers.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnHelpLicenseServers.BackgroundImage")));
            this.btnHelpLicenseServers.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btnHelpLicenseServers.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpLicenseServers.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(238)))), ((int)(((byte)(238)))), ((int)(((byte)(238)))));
            this.btnHelpLicenseServers.FlatAppearance.BorderSize = 0;
            this.btnHelpLicenseServers.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(238)))), ((int)(((byte)(238)))), ((int)(((byte)(238)))));
            this.btnHelpLicenseServers.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(238)))), ((int)(((byte)(238)))), ((int)(((byte)(238)))));
            this.btnHelpLicenseServers.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpLicenseServers.ForeColor = System.Drawing.Color.Transparent;
            this.btnHelpLicenseServers.Location = new System.Drawing.Point(815, 8);
            this.btnHelpLicenseServers.Name = "btnHelpLicenseServers";
            this.btnHelpLicenseServers.Size = new System.Drawing.Size(23, 23);
            this.btnHelpLicenseServers.TabIndex = 70;
            this.btnHelpLicenseServers.TabStop = false;
            this.btnHelpLicenseServers.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnHelpLicenseServers.UseVisualStyleBackColor = false;
            this.btnHelpLicenseServers.Click += new System.EventHandler(this.btnHelpLicenseServers_Click);
            // 
            // ServersPanel
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.btnHelpLicenseServers);
            this.Controls.Add(this.pnlSplitContainer);
            this.Controls.Add(this.pnlServersBottom);
            this.Name = "ServersPanel";
            this.Size = new System.Drawing.Size(847, 698);
            this.Load += new System.EventHandler(this.ServersPanel_Load);
            this.Controls.SetChildIndex(this.btnTitle, 0);
            this.Controls.SetChildIndex(this.pnlServersBottom, 0);
            this.Controls.SetChildIndex(this.pnlSplitContainer, 0);
            this.Controls.SetChildIndex(this.btnHelpLicenseServers, 0);
            this.splitContainerServers.Panel1.ResumeLayout(false);
            this.splitContainerServers.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerServers)).EndInit();
            this.splitContainerServers.ResumeLayout(false);
            this.panel2Center.ResumeLayout(false);
            this.panel2Center.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewHosts)).EndInit();
            this.panel2Bottom.ResumeLayout(false);
            this.panel2Bottom.PerformLayout();
            this.panel2Top.ResumeLayout(false);
            this.panel2Top.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSampleRate)).EndInit();
            this.pnlServersBottom.ResumeLayout(false);
            this.pnlServersBottom.PerformLayout();
            this.pnlSplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainerServers;
        private System.Windows.Forms.TreeView treeViewServers;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.ComboBox cmbType;
        private System.Windows.Forms.Label lblType;
        private System.Windows.Forms.Label lblSeconds;
        private System.Windows.Forms.NumericUpDown numericUpDownSampleRate;
        private System.Windows.Forms.Label lblSampleRate;
        private System.Windows.Forms.CheckBox chkEnabled;
        private ComboBoxToolTip cmbTimeZones;
        private System.Windows.Forms.Label lblTimeZone;
        private System.Windows.Forms.TextBox txtDescription;
        private System.Windows.Forms.Button BtnAdd;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.CheckBox chkIsTriad;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.CheckBox chkHasLicenseFile;
        private System.Windows.Forms.CheckBox chkServerSideSampling;
        private System.Windows.Forms.Button btnHelpServerSideSampling;
        private System.Windows.Forms.TextBox txtClusterName;
        private System.Windows.Forms.Label lblCluster;
        private System.Windows.Forms.Label lblPortsExceededWarning;
        private System.Windows.Forms.Button btnReadLicenseFileHelp;
        private System.Windows.Forms.Panel panelAdvanced;
        private System.Windows.Forms.Panel pnlServersBottom;
        private System.Windows.Forms.Panel pnlSplitContainer;
        private System.Windows.Forms.Label lblClockSyncWarning;
        private System.Windows.Forms.CheckBox chkDSLSShowAllocations;
        private System.Windows.Forms.CheckBox chkEnableTokenSupport;
        private System.Windows.Forms.Button btnHelpLicenseServers;
        private System.Windows.Forms.TextBox txtVendorName;
        private System.Windows.Forms.Label lblVendor;
        private System.Windows.Forms.Panel panel2Center;
        private System.Windows.Forms.DataGridView dataGridViewHosts;
        private DataGridViewLowerCaseTextBoxColumn ColumnHostName;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnPort;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnID;
        private System.Windows.Forms.DataGridViewButtonColumn Password;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnCheck;
        private System.Windows.Forms.Button btnHelpCheckLM;
        private System.Windows.Forms.Button btnHelpLicenseManagerHost;
        private System.Windows.Forms.Panel panel2Bottom;
        private System.Windows.Forms.Panel panel2Top;
        private System.Windows.Forms.Button btnRelatedServersExistHelp;
        private System.Windows.Forms.CheckBox chkRelatedServersExist;
        private System.Windows.Forms.Button btnHelpEnableTokenSupport;
    }
}
