namespace BravaTia.Server
{
    partial class ConfigurationForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationForm));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.button11 = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.btnChangePortConfiguration = new System.Windows.Forms.Button();
            this.linkLabelAboutBravaTia = new System.Windows.Forms.LinkLabel();
            this.btnActiveDirectory = new System.Windows.Forms.Button();
            this.btnLicenseServerBases = new System.Windows.Forms.Button();
            this.btnAdvanced = new System.Windows.Forms.Button();
            this.btnLicenseManager = new System.Windows.Forms.Button();
            this.pnlApplyCancel = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.panelBackground = new System.Windows.Forms.Panel();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.lblOpenLMID = new System.Windows.Forms.Label();
            this.lblOpenLMIDValue = new System.Windows.Forms.Label();
            this.tabControlPanels = new BravaTia.Server.Controls.TabControlNoHeaders();
            this.tabPageLicenseServerBases = new System.Windows.Forms.TabPage();
            this.panelServers = new BravaTia.Server.Controls.ServersPanel(this);
            this.tabPageAdvance = new System.Windows.Forms.TabPage();
            this.panelAdvanced = new System.Windows.Forms.Panel();
            this.btnHelpDataCompletion = new System.Windows.Forms.Button();
            this.pnlImportExport = new System.Windows.Forms.Panel();
            this.btnExport = new System.Windows.Forms.Button();
            this.btnImport = new System.Windows.Forms.Button();
            this.button15 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.btnHelpUpdateFeatures_PackagesTable = new System.Windows.Forms.Button();
            this.button14 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.btnUpdateFeaturePackage = new System.Windows.Forms.Button();
            this.lblUpdateFeaturePackage = new System.Windows.Forms.Label();
            this.button12 = new System.Windows.Forms.Button();
            this.button10 = new System.Windows.Forms.Button();
            this.btnHelpUpdateProductFeatureTable = new System.Windows.Forms.Button();
            this.btnUpdateProductFeatureTable = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label36 = new System.Windows.Forms.Label();
            this.btnHelpSupportSpaciousUserName = new System.Windows.Forms.Button();
            this.chkSupportSpaciousUserNames = new System.Windows.Forms.CheckBox();
            this.btnHelpComplyGermanyPrivacyLaw = new System.Windows.Forms.Button();
            this.btnHelpResolveWorkstation = new System.Windows.Forms.Button();
            this.button53 = new System.Windows.Forms.Button();
            this.chkFixGermanyPrivacyLaw = new System.Windows.Forms.CheckBox();
            this.chkGermanyPrivacyLaw = new System.Windows.Forms.CheckBox();
            this.timeToResolveDNS = new System.Windows.Forms.DateTimePicker();
            this.chkResolveDNS = new System.Windows.Forms.CheckBox();
            this.button44 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.tabPagePorts = new System.Windows.Forms.TabPage();
            this.panelPorts = new BravaTia.Server.Controls.PortsPanel(this);
            this.tabPageLDAP = new System.Windows.Forms.TabPage();
            this.panelActiveDirectory = new BravaTia.Server.Controls.LDAP.LdapConfigControl();
            this.tabPagePluginConfig = new System.Windows.Forms.TabPage();
            this.tabControlLMs = new System.Windows.Forms.TabControl();
            this.btnTitle = new System.Windows.Forms.Button();
            this.dataGridViewTextBoxColumn4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.pnlApplyCancel.SuspendLayout();
            this.tabControlPanels.SuspendLayout();
            this.tabPageLicenseServerBases.SuspendLayout();
            this.tabPageAdvance.SuspendLayout();
            this.panelAdvanced.SuspendLayout();
            this.pnlImportExport.SuspendLayout();
            this.tabPagePorts.SuspendLayout();
            this.tabPageLDAP.SuspendLayout();
            this.tabPagePluginConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // The resx images are not in the repository: blank placeholders, one per key below.
            this.imageList1.Images.AddRange(new System.Drawing.Image[] { new System.Drawing.Bitmap(16, 16), new System.Drawing.Bitmap(16, 16) });
            this.imageList1.Images.SetKeyName(0, "del.gif");
            this.imageList1.Images.SetKeyName(1, "check.gif");
            // 
            // button11
            // 
            this.button11.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button11.Enabled = false;
            this.button11.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button11.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button11.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button11.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button11.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button11.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button11.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button11.Location = new System.Drawing.Point(3, 143);
            this.button11.Name = "button11";
            this.button11.Size = new System.Drawing.Size(542, 2);
            this.button11.TabIndex = 27;
            this.button11.TabStop = false;
            this.button11.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button11.UseVisualStyleBackColor = false;
            // 
            // splitContainer1
            // 
            this.splitContainer1.AllowDrop = true;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(5, 5);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer1.Panel1.Controls.Add(this.lblOpenLMIDValue);
            this.splitContainer1.Panel1.Controls.Add(this.lblOpenLMID);
            this.splitContainer1.Panel1.Controls.Add(this.btnChangePortConfiguration);
            this.splitContainer1.Panel1.Controls.Add(this.linkLabelAboutBravaTia);
            this.splitContainer1.Panel1.Controls.Add(this.btnActiveDirectory);
            this.splitContainer1.Panel1.Controls.Add(this.btnLicenseServerBases);
            this.splitContainer1.Panel1.Controls.Add(this.btnAdvanced);
            this.splitContainer1.Panel1.Controls.Add(this.btnLicenseManager);
            this.splitContainer1.Panel1.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.AllowDrop = true;
            this.splitContainer1.Panel2.Controls.Add(this.tabControlPanels);
            this.splitContainer1.Panel2.Controls.Add(this.pnlApplyCancel);
            this.splitContainer1.Panel2.Controls.Add(this.panelBackground);
            this.splitContainer1.Panel2.Controls.Add(this.linkLabel1);
            this.splitContainer1.Panel2.Padding = new System.Windows.Forms.Padding(0, 10, 0, 0);
            this.splitContainer1.Size = new System.Drawing.Size(970, 712);
            this.splitContainer1.SplitterDistance = 184;
            this.splitContainer1.TabIndex = 0;
            // 
            // btnChangePortConfiguration
            // 
            this.btnChangePortConfiguration.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnChangePortConfiguration.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnChangePortConfiguration.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnChangePortConfiguration.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnChangePortConfiguration.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnChangePortConfiguration.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnChangePortConfiguration.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.btnChangePortConfiguration.Image = ((System.Drawing.Image)(resources.GetObject("btnChangePortConfiguration.Image")));
            this.btnChangePortConfiguration.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnChangePortConfiguration.Location = new System.Drawing.Point(6, 100);
            this.btnChangePortConfiguration.Name = "btnChangePortConfiguration";
            this.btnChangePortConfiguration.Size = new System.Drawing.Size(173, 39);
            this.btnChangePortConfiguration.TabIndex = 24;
            this.btnChangePortConfiguration.Text = "Port Settings";
            this.btnChangePortConfiguration.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnChangePortConfiguration.UseVisualStyleBackColor = false;
            this.btnChangePortConfiguration.Click += new System.EventHandler(this.btnChangePortConfiguration_Click);
            // 
            // linkLabelAboutBravaTia
            // 
            this.linkLabelAboutBravaTia.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.linkLabelAboutBravaTia.AutoSize = true;
            this.linkLabelAboutBravaTia.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.linkLabelAboutBravaTia.Location = new System.Drawing.Point(6, 677);
            this.linkLabelAboutBravaTia.Name = "linkLabelAboutBravaTia";
            this.linkLabelAboutBravaTia.Size = new System.Drawing.Size(79, 13);
            this.linkLabelAboutBravaTia.TabIndex = 32;
            this.linkLabelAboutBravaTia.TabStop = true;
            this.linkLabelAboutBravaTia.Text = "About BravaTia";
            this.linkLabelAboutBravaTia.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelAboutBravaTia_LinkClicked);
            // 
            // btnActiveDirectory
            // 
            this.btnActiveDirectory.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnActiveDirectory.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnActiveDirectory.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnActiveDirectory.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnActiveDirectory.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnActiveDirectory.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnActiveDirectory.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.btnActiveDirectory.Image = ((System.Drawing.Image)(resources.GetObject("btnActiveDirectory.Image")));
            this.btnActiveDirectory.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnActiveDirectory.Location = new System.Drawing.Point(6, 145);
            this.btnActiveDirectory.Name = "btnActiveDirectory";
            this.btnActiveDirectory.Size = new System.Drawing.Size(173, 39);
            this.btnActiveDirectory.TabIndex = 25;
            this.btnActiveDirectory.Text = "LDAP";
            this.btnActiveDirectory.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnActiveDirectory.UseVisualStyleBackColor = false;
            this.btnActiveDirectory.Click += new System.EventHandler(this.btnActiveDirectory_Click);
            // 
            // btnLicenseServerBases
            // 
            this.btnLicenseServerBases.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnLicenseServerBases.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnLicenseServerBases.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnLicenseServerBases.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnLicenseServerBases.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLicenseServerBases.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnLicenseServerBases.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.btnLicenseServerBases.Image = ((System.Drawing.Image)(resources.GetObject("btnLicenseServerBases.Image")));
            this.btnLicenseServerBases.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnLicenseServerBases.Location = new System.Drawing.Point(6, 10);
            this.btnLicenseServerBases.Name = "btnLicenseServerBases";
            this.btnLicenseServerBases.Size = new System.Drawing.Size(173, 39);
            this.btnLicenseServerBases.TabIndex = 22;
            this.btnLicenseServerBases.Text = "License Servers";
            this.btnLicenseServerBases.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnLicenseServerBases.UseVisualStyleBackColor = false;
            this.btnLicenseServerBases.Click += new System.EventHandler(this.btnLicenseServerBases_Click);
            // 
            // btnAdvanced
            // 
            this.btnAdvanced.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnAdvanced.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnAdvanced.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnAdvanced.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnAdvanced.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAdvanced.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnAdvanced.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.btnAdvanced.Image = ((System.Drawing.Image)(resources.GetObject("btnAdvanced.Image")));
            this.btnAdvanced.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAdvanced.Location = new System.Drawing.Point(6, 55);
            this.btnAdvanced.Name = "btnAdvanced";
            this.btnAdvanced.Size = new System.Drawing.Size(173, 39);
            this.btnAdvanced.TabIndex = 23;
            this.btnAdvanced.Text = "Advanced";
            this.btnAdvanced.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAdvanced.UseVisualStyleBackColor = false;
            this.btnAdvanced.Click += new System.EventHandler(this.btnAdvanced_Click);
            // 
            // btnLicenseManager
            // 
            this.btnLicenseManager.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnLicenseManager.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnLicenseManager.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnLicenseManager.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnLicenseManager.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLicenseManager.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnLicenseManager.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.btnLicenseManager.Image = ((System.Drawing.Image)(resources.GetObject("btnLicenseManager.Image")));
            this.btnLicenseManager.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnLicenseManager.Location = new System.Drawing.Point(6, 190);
            this.btnLicenseManager.Name = "btnLicenseManager";
            this.btnLicenseManager.Size = new System.Drawing.Size(173, 39);
            this.btnLicenseManager.TabIndex = 27;
            this.btnLicenseManager.Text = "LM Tools";
            this.btnLicenseManager.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnLicenseManager.UseVisualStyleBackColor = false;
            this.btnLicenseManager.Click += new System.EventHandler(this.btnLicenseManager_Click);
            // 
            // pnlApplyCancel
            // 
            this.pnlApplyCancel.Controls.Add(this.btnCancel);
            this.pnlApplyCancel.Controls.Add(this.btnSave);
            this.pnlApplyCancel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlApplyCancel.Location = new System.Drawing.Point(0, 669);
            this.pnlApplyCancel.Margin = new System.Windows.Forms.Padding(2);
            this.pnlApplyCancel.Name = "pnlApplyCancel";
            this.pnlApplyCancel.Padding = new System.Windows.Forms.Padding(2);
            this.pnlApplyCancel.Size = new System.Drawing.Size(782, 43);
            this.pnlApplyCancel.TabIndex = 22;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(693, 8);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(76, 24);
            this.btnCancel.TabIndex = 21;
            this.btnCancel.Text = "Close";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(609, 8);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(76, 24);
            this.btnSave.TabIndex = 20;
            this.btnSave.Text = "Apply";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // panelBackground
            // 
            this.panelBackground.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(221)))), ((int)(((byte)(205)))));
            this.panelBackground.Location = new System.Drawing.Point(0, 355);
            this.panelBackground.Name = "panelBackground";
            this.panelBackground.Padding = new System.Windows.Forms.Padding(2);
            this.panelBackground.Size = new System.Drawing.Size(782, 309);
            this.panelBackground.TabIndex = 0;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(5, 639);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(156, 13);
            this.linkLabel1.TabIndex = 10;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Get help from BravaTia web site";
            this.linkLabel1.Visible = false;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // lblOpenLMID
            // 
            this.lblOpenLMID.AutoSize = true;
            this.lblOpenLMID.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblOpenLMID.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.lblOpenLMID.Location = new System.Drawing.Point(9, 245);
            this.lblOpenLMID.Name = "lblOpenLMID";
            this.lblOpenLMID.Size = new System.Drawing.Size(77, 16);
            this.lblOpenLMID.TabIndex = 33;
            this.lblOpenLMID.Text = "BravaTia ID";
            // 
            // lblOpenLMIDValue
            // 
            this.lblOpenLMIDValue.AutoSize = true;
            this.lblOpenLMIDValue.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblOpenLMIDValue.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.lblOpenLMIDValue.Location = new System.Drawing.Point(103, 245);
            this.lblOpenLMIDValue.Name = "lblOpenLMIDValue";
            this.lblOpenLMIDValue.Size = new System.Drawing.Size(72, 16);
            this.lblOpenLMIDValue.TabIndex = 34;
            this.lblOpenLMIDValue.Text = "00000000";
            // 
            // tabControlPanels
            // 
            this.tabControlPanels.Controls.Add(this.tabPageLicenseServerBases);
            this.tabControlPanels.Controls.Add(this.tabPageAdvance);
            this.tabControlPanels.Controls.Add(this.tabPagePorts);
            this.tabControlPanels.Controls.Add(this.tabPageLDAP);
            this.tabControlPanels.Controls.Add(this.tabPagePluginConfig);
            this.tabControlPanels.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlPanels.Location = new System.Drawing.Point(0, 10);
            this.tabControlPanels.Margin = new System.Windows.Forms.Padding(0);
            this.tabControlPanels.Name = "tabControlPanels";
            this.tabControlPanels.Padding = new System.Drawing.Point(0, 0);
            this.tabControlPanels.SelectedIndex = 0;
            this.tabControlPanels.Size = new System.Drawing.Size(782, 659);
            this.tabControlPanels.TabIndex = 23;
            // 
            // tabPageLicenseServerBases
            // 
            this.tabPageLicenseServerBases.AutoScroll = true;
            this.tabPageLicenseServerBases.Controls.Add(this.panelServers);
            this.tabPageLicenseServerBases.Location = new System.Drawing.Point(4, 22);
            this.tabPageLicenseServerBases.Name = "tabPageLicenseServerBases";
            this.tabPageLicenseServerBases.Size = new System.Drawing.Size(774, 633);
            this.tabPageLicenseServerBases.TabIndex = 0;
            this.tabPageLicenseServerBases.Text = "tabPageLicenseServerBases";
            this.tabPageLicenseServerBases.UseVisualStyleBackColor = true;
            // 
            // panelServers
            // 
            this.panelServers.BackColor = System.Drawing.Color.White;
            this.panelServers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelServers.IsAfterLoad = false;
            this.panelServers.IsReadLicenseFileLicensed = false;
            this.panelServers.Location = new System.Drawing.Point(0, 0);
            this.panelServers.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
            this.panelServers.Name = "panelServers";
            this.panelServers.NumberLicensedPorts = 0;
            this.panelServers.Size = new System.Drawing.Size(774, 633);
            this.panelServers.TabIndex = 1;
            this.panelServers.Title = "License Servers Settings: set up managed license servers";
            // 
            // tabPageAdvance
            // 
            this.tabPageAdvance.Controls.Add(this.panelAdvanced);
            this.tabPageAdvance.Location = new System.Drawing.Point(4, 22);
            this.tabPageAdvance.Name = "tabPageAdvance";
            this.tabPageAdvance.Size = new System.Drawing.Size(774, 633);
            this.tabPageAdvance.TabIndex = 1;
            this.tabPageAdvance.Text = "tabPageAdvance";
            this.tabPageAdvance.UseVisualStyleBackColor = true;
            this.tabPageAdvance.AutoScroll = true;
            this.tabPageAdvance.AutoScrollMinSize = new System.Drawing.Size(0, 400);
            // 
            // panelAdvanced
            // 
            this.panelAdvanced.BackColor = System.Drawing.Color.White;
            this.panelAdvanced.Controls.Add(this.btnHelpDataCompletion);
            this.panelAdvanced.Controls.Add(this.pnlImportExport);
            this.panelAdvanced.Controls.Add(this.button15);
            this.panelAdvanced.Controls.Add(this.label2);
            this.panelAdvanced.Controls.Add(this.btnHelpUpdateFeatures_PackagesTable);
            this.panelAdvanced.Controls.Add(this.button14);
            this.panelAdvanced.Controls.Add(this.label3);
            this.panelAdvanced.Controls.Add(this.btnUpdateFeaturePackage);
            this.panelAdvanced.Controls.Add(this.lblUpdateFeaturePackage);
            this.panelAdvanced.Controls.Add(this.button12);
            this.panelAdvanced.Controls.Add(this.button10);
            this.panelAdvanced.Controls.Add(this.btnHelpUpdateProductFeatureTable);
            this.panelAdvanced.Controls.Add(this.btnUpdateProductFeatureTable);
            this.panelAdvanced.Controls.Add(this.label1);
            this.panelAdvanced.Controls.Add(this.label36);
            this.panelAdvanced.Controls.Add(this.btnHelpSupportSpaciousUserName);
            this.panelAdvanced.Controls.Add(this.chkSupportSpaciousUserNames);
            this.panelAdvanced.Controls.Add(this.btnHelpComplyGermanyPrivacyLaw);
            this.panelAdvanced.Controls.Add(this.btnHelpResolveWorkstation);
            this.panelAdvanced.Controls.Add(this.button53);
            this.panelAdvanced.Controls.Add(this.chkFixGermanyPrivacyLaw);
            this.panelAdvanced.Controls.Add(this.chkGermanyPrivacyLaw);
            this.panelAdvanced.Controls.Add(this.timeToResolveDNS);
            this.panelAdvanced.Controls.Add(this.chkResolveDNS);
            this.panelAdvanced.Controls.Add(this.button44);
            this.panelAdvanced.Controls.Add(this.button1);
            this.panelAdvanced.Controls.Add(this.button3);
            this.panelAdvanced.Controls.Add(this.button2);
            this.panelAdvanced.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelAdvanced.Location = new System.Drawing.Point(0, 0);
            this.panelAdvanced.Name = "panelAdvanced";
            this.panelAdvanced.Size = new System.Drawing.Size(192, 74);
            this.panelAdvanced.TabIndex = 6;
            // 
            // btnHelpDataCompletion
            // 
            this.btnHelpDataCompletion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpDataCompletion.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpDataCompletion.FlatAppearance.BorderSize = 0;
            this.btnHelpDataCompletion.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpDataCompletion.ForeColor = System.Drawing.Color.White;
            this.btnHelpDataCompletion.Location = new System.Drawing.Point(-73, 507);
            this.btnHelpDataCompletion.Name = "btnHelpDataCompletion";
            this.btnHelpDataCompletion.Size = new System.Drawing.Size(19, 19);
            this.btnHelpDataCompletion.TabIndex = 99;
            this.btnHelpDataCompletion.TabStop = false;
            this.btnHelpDataCompletion.UseVisualStyleBackColor = true;
            // 
            // pnlImportExport
            // 
            this.pnlImportExport.Controls.Add(this.btnExport);
            this.pnlImportExport.Controls.Add(this.btnImport);
            this.pnlImportExport.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlImportExport.Location = new System.Drawing.Point(0, 21);
            this.pnlImportExport.Name = "pnlImportExport";
            this.pnlImportExport.Size = new System.Drawing.Size(192, 53);
            this.pnlImportExport.TabIndex = 95;
            // 
            // btnExport
            // 
            this.btnExport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExport.Location = new System.Drawing.Point(105, 12);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(75, 23);
            this.btnExport.TabIndex = 12;
            this.btnExport.Text = "Export...";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // btnImport
            // 
            this.btnImport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnImport.Location = new System.Drawing.Point(18, 12);
            this.btnImport.Name = "btnImport";
            this.btnImport.Size = new System.Drawing.Size(75, 23);
            this.btnImport.TabIndex = 94;
            this.btnImport.Text = "Import...";
            this.btnImport.UseVisualStyleBackColor = true;
            this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
            // 
            // button15
            // 
            this.button15.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button15.Cursor = System.Windows.Forms.Cursors.Hand;
            this.button15.FlatAppearance.BorderSize = 0;
            this.button15.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button15.ForeColor = System.Drawing.Color.White;
            this.button15.Image = ((System.Drawing.Image)(resources.GetObject("button15.Image")));
            this.button15.Location = new System.Drawing.Point(138, 223);
            this.button15.Name = "button15";
            this.button15.Size = new System.Drawing.Size(19, 19);
            this.button15.TabIndex = 92;
            this.button15.TabStop = false;
            this.button15.UseVisualStyleBackColor = true;
            this.button15.Click += new System.EventHandler(this.btnHelpUpdateFeatures_PackagesTable_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.Red;
            this.label2.Location = new System.Drawing.Point(186, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(251, 13);
            this.label2.TabIndex = 93;
            this.label2.Text = "(Please consult support before checking this option)";
            // 
            // btnHelpUpdateFeatures_PackagesTable
            // 
            this.btnHelpUpdateFeatures_PackagesTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpUpdateFeatures_PackagesTable.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpUpdateFeatures_PackagesTable.FlatAppearance.BorderSize = 0;
            this.btnHelpUpdateFeatures_PackagesTable.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpUpdateFeatures_PackagesTable.ForeColor = System.Drawing.Color.White;
            this.btnHelpUpdateFeatures_PackagesTable.Location = new System.Drawing.Point(138, 223);
            this.btnHelpUpdateFeatures_PackagesTable.Name = "btnHelpUpdateFeatures_PackagesTable";
            this.btnHelpUpdateFeatures_PackagesTable.Size = new System.Drawing.Size(19, 19);
            this.btnHelpUpdateFeatures_PackagesTable.TabIndex = 92;
            this.btnHelpUpdateFeatures_PackagesTable.TabStop = false;
            this.btnHelpUpdateFeatures_PackagesTable.UseVisualStyleBackColor = true;
            this.btnHelpUpdateFeatures_PackagesTable.Click += new System.EventHandler(this.btnHelpUpdateFeatures_PackagesTable_Click);
            // 
            // button14
            // 
            this.button14.Location = new System.Drawing.Point(158, 222);
            this.button14.Name = "button14";
            this.button14.Size = new System.Drawing.Size(178, 21);
            this.button14.TabIndex = 90;
            this.button14.Text = "Update features/packages table...";
            this.button14.UseVisualStyleBackColor = true;
            this.button14.Click += new System.EventHandler(this.btnUpdateFeaturePackage_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(22, 223);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(135, 13);
            this.label3.TabIndex = 89;
            this.label3.Text = "Update features/packages";
            // 
            // btnUpdateFeaturePackage
            // 
            this.btnUpdateFeaturePackage.Location = new System.Drawing.Point(158, 222);
            this.btnUpdateFeaturePackage.Name = "btnUpdateFeaturePackage";
            this.btnUpdateFeaturePackage.Size = new System.Drawing.Size(178, 21);
            this.btnUpdateFeaturePackage.TabIndex = 90;
            this.btnUpdateFeaturePackage.Text = "Update features/packages table...";
            this.btnUpdateFeaturePackage.UseVisualStyleBackColor = true;
            this.btnUpdateFeaturePackage.Click += new System.EventHandler(this.btnUpdateFeaturePackage_Click);
            // 
            // lblUpdateFeaturePackage
            // 
            this.lblUpdateFeaturePackage.AutoSize = true;
            this.lblUpdateFeaturePackage.Location = new System.Drawing.Point(22, 223);
            this.lblUpdateFeaturePackage.Name = "lblUpdateFeaturePackage";
            this.lblUpdateFeaturePackage.Size = new System.Drawing.Size(135, 13);
            this.lblUpdateFeaturePackage.TabIndex = 89;
            this.lblUpdateFeaturePackage.Text = "Update features/packages";
            // 
            // button12
            // 
            this.button12.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button12.Cursor = System.Windows.Forms.Cursors.Hand;
            this.button12.FlatAppearance.BorderSize = 0;
            this.button12.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button12.ForeColor = System.Drawing.Color.White;
            this.button12.Image = ((System.Drawing.Image)(resources.GetObject("button12.Image")));
            this.button12.Location = new System.Drawing.Point(138, 172);
            this.button12.Name = "button12";
            this.button12.Size = new System.Drawing.Size(19, 19);
            this.button12.TabIndex = 87;
            this.button12.TabStop = false;
            this.button12.UseVisualStyleBackColor = true;
            this.button12.Click += new System.EventHandler(this.btnHelpUpdateProductFeatureTable_Click);
            // 
            // button10
            // 
            this.button10.Location = new System.Drawing.Point(158, 174);
            this.button10.Name = "button10";
            this.button10.Size = new System.Drawing.Size(178, 21);
            this.button10.TabIndex = 85;
            this.button10.Text = "Update product feature table...";
            this.button10.UseVisualStyleBackColor = true;
            this.button10.Click += new System.EventHandler(this.btnUpdateProductFeatureTable_Click);
            // 
            // btnHelpUpdateProductFeatureTable
            // 
            this.btnHelpUpdateProductFeatureTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpUpdateProductFeatureTable.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpUpdateProductFeatureTable.FlatAppearance.BorderSize = 0;
            this.btnHelpUpdateProductFeatureTable.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpUpdateProductFeatureTable.ForeColor = System.Drawing.Color.White;
            this.btnHelpUpdateProductFeatureTable.Location = new System.Drawing.Point(138, 172);
            this.btnHelpUpdateProductFeatureTable.Name = "btnHelpUpdateProductFeatureTable";
            this.btnHelpUpdateProductFeatureTable.Size = new System.Drawing.Size(19, 19);
            this.btnHelpUpdateProductFeatureTable.TabIndex = 87;
            this.btnHelpUpdateProductFeatureTable.TabStop = false;
            this.btnHelpUpdateProductFeatureTable.UseVisualStyleBackColor = true;
            this.btnHelpUpdateProductFeatureTable.Click += new System.EventHandler(this.btnHelpUpdateProductFeatureTable_Click);
            // 
            // btnUpdateProductFeatureTable
            // 
            this.btnUpdateProductFeatureTable.Location = new System.Drawing.Point(158, 174);
            this.btnUpdateProductFeatureTable.Name = "btnUpdateProductFeatureTable";
            this.btnUpdateProductFeatureTable.Size = new System.Drawing.Size(178, 21);
            this.btnUpdateProductFeatureTable.TabIndex = 85;
            this.btnUpdateProductFeatureTable.Text = "Update product feature table...";
            this.btnUpdateProductFeatureTable.UseVisualStyleBackColor = true;
            this.btnUpdateProductFeatureTable.Click += new System.EventHandler(this.btnUpdateProductFeatureTable_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(22, 177);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 13);
            this.label1.TabIndex = 79;
            this.label1.Text = "Update products feature";
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Location = new System.Drawing.Point(22, 177);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(122, 13);
            this.label36.TabIndex = 79;
            this.label36.Text = "Update products feature";
            // 
            // btnHelpSupportSpaciousUserName
            // 
            this.btnHelpSupportSpaciousUserName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpSupportSpaciousUserName.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpSupportSpaciousUserName.FlatAppearance.BorderSize = 0;
            this.btnHelpSupportSpaciousUserName.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpSupportSpaciousUserName.ForeColor = System.Drawing.Color.White;
            this.btnHelpSupportSpaciousUserName.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpSupportSpaciousUserName.Image")));
            this.btnHelpSupportSpaciousUserName.Location = new System.Drawing.Point(138, 50);
            this.btnHelpSupportSpaciousUserName.Name = "btnHelpSupportSpaciousUserName";
            this.btnHelpSupportSpaciousUserName.Size = new System.Drawing.Size(19, 19);
            this.btnHelpSupportSpaciousUserName.TabIndex = 75;
            this.btnHelpSupportSpaciousUserName.TabStop = false;
            this.btnHelpSupportSpaciousUserName.UseVisualStyleBackColor = true;
            this.btnHelpSupportSpaciousUserName.Click += new System.EventHandler(this.btnHelpSupportSpaciousUserName_Click);
            // 
            // chkSupportSpaciousUserNames
            // 
            this.chkSupportSpaciousUserNames.AutoSize = true;
            this.chkSupportSpaciousUserNames.Location = new System.Drawing.Point(26, 52);
            this.chkSupportSpaciousUserNames.Name = "chkSupportSpaciousUserNames";
            this.chkSupportSpaciousUserNames.Size = new System.Drawing.Size(163, 17);
            this.chkSupportSpaciousUserNames.TabIndex = 9;
            this.chkSupportSpaciousUserNames.Text = "Support space in user names";
            this.chkSupportSpaciousUserNames.UseVisualStyleBackColor = true;
            // 
            // btnHelpComplyGermanyPrivacyLaw
            // 
            this.btnHelpComplyGermanyPrivacyLaw.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpComplyGermanyPrivacyLaw.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpComplyGermanyPrivacyLaw.FlatAppearance.BorderSize = 0;
            this.btnHelpComplyGermanyPrivacyLaw.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpComplyGermanyPrivacyLaw.ForeColor = System.Drawing.Color.White;
            this.btnHelpComplyGermanyPrivacyLaw.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpComplyGermanyPrivacyLaw.Image")));
            this.btnHelpComplyGermanyPrivacyLaw.Location = new System.Drawing.Point(138, 130);
            this.btnHelpComplyGermanyPrivacyLaw.Name = "btnHelpComplyGermanyPrivacyLaw";
            this.btnHelpComplyGermanyPrivacyLaw.Size = new System.Drawing.Size(19, 19);
            this.btnHelpComplyGermanyPrivacyLaw.TabIndex = 69;
            this.btnHelpComplyGermanyPrivacyLaw.TabStop = false;
            this.btnHelpComplyGermanyPrivacyLaw.UseVisualStyleBackColor = true;
            this.btnHelpComplyGermanyPrivacyLaw.Click += new System.EventHandler(this.btnHelpComplyGermanyPrivacyLaw_Click);
            // 
            // btnHelpResolveWorkstation
            // 
            this.btnHelpResolveWorkstation.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpResolveWorkstation.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpResolveWorkstation.FlatAppearance.BorderSize = 0;
            this.btnHelpResolveWorkstation.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpResolveWorkstation.ForeColor = System.Drawing.Color.White;
            this.btnHelpResolveWorkstation.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpResolveWorkstation.Image")));
            this.btnHelpResolveWorkstation.Location = new System.Drawing.Point(138, 87);
            this.btnHelpResolveWorkstation.Name = "btnHelpResolveWorkstation";
            this.btnHelpResolveWorkstation.Size = new System.Drawing.Size(19, 19);
            this.btnHelpResolveWorkstation.TabIndex = 68;
            this.btnHelpResolveWorkstation.TabStop = false;
            this.btnHelpResolveWorkstation.UseVisualStyleBackColor = true;
            this.btnHelpResolveWorkstation.Click += new System.EventHandler(this.btnHelpResolveWorkstation_Click);
            // 
            // button53
            // 
            this.button53.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.button53.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button53.Enabled = false;
            this.button53.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button53.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button53.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button53.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button53.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button53.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button53.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button53.Location = new System.Drawing.Point(18, 78);
            this.button53.Name = "button53";
            this.button53.Size = new System.Drawing.Size(147, 2);
            this.button53.TabIndex = 66;
            this.button53.TabStop = false;
            this.button53.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button53.UseVisualStyleBackColor = false;
            // 
            // chkFixGermanyPrivacyLaw
            // 
            this.chkFixGermanyPrivacyLaw.AutoSize = true;
            this.chkFixGermanyPrivacyLaw.Location = new System.Drawing.Point(260, 132);
            this.chkFixGermanyPrivacyLaw.Name = "chkFixGermanyPrivacyLaw";
            this.chkFixGermanyPrivacyLaw.Size = new System.Drawing.Size(109, 17);
            this.chkFixGermanyPrivacyLaw.TabIndex = 6;
            this.chkFixGermanyPrivacyLaw.Text = "Set as permanent";
            this.chkFixGermanyPrivacyLaw.UseVisualStyleBackColor = true;
            this.chkFixGermanyPrivacyLaw.CheckedChanged += new System.EventHandler(this.chkFixGermanyPrivacyLaw_CheckedChanged);
            // 
            // chkGermanyPrivacyLaw
            // 
            this.chkGermanyPrivacyLaw.AutoSize = true;
            this.chkGermanyPrivacyLaw.Location = new System.Drawing.Point(26, 132);
            this.chkGermanyPrivacyLaw.Name = "chkGermanyPrivacyLaw";
            this.chkGermanyPrivacyLaw.Size = new System.Drawing.Size(229, 17);
            this.chkGermanyPrivacyLaw.TabIndex = 5;
            this.chkGermanyPrivacyLaw.Text = "Store users usage information anonymously";
            this.chkGermanyPrivacyLaw.UseVisualStyleBackColor = true;
            // 
            // timeToResolveDNS
            // 
            this.timeToResolveDNS.CustomFormat = "HH:mm:ss";
            this.timeToResolveDNS.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.timeToResolveDNS.Location = new System.Drawing.Point(256, 87);
            this.timeToResolveDNS.Name = "timeToResolveDNS";
            this.timeToResolveDNS.ShowUpDown = true;
            this.timeToResolveDNS.Size = new System.Drawing.Size(96, 20);
            this.timeToResolveDNS.TabIndex = 3;
            // 
            // chkResolveDNS
            // 
            this.chkResolveDNS.AutoSize = true;
            this.chkResolveDNS.Location = new System.Drawing.Point(26, 89);
            this.chkResolveDNS.Name = "chkResolveDNS";
            this.chkResolveDNS.Size = new System.Drawing.Size(222, 17);
            this.chkResolveDNS.TabIndex = 2;
            this.chkResolveDNS.Text = "Resolve workstations names every day at";
            this.chkResolveDNS.UseVisualStyleBackColor = true;
            this.chkResolveDNS.CheckedChanged += new System.EventHandler(this.chkResolveDNS_CheckedChanged);
            // 
            // button44
            // 
            this.button44.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.button44.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button44.Enabled = false;
            this.button44.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button44.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button44.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button44.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button44.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button44.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button44.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button44.Location = new System.Drawing.Point(18, 115);
            this.button44.Name = "button44";
            this.button44.Size = new System.Drawing.Size(147, 2);
            this.button44.TabIndex = 56;
            this.button44.TabStop = false;
            this.button44.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button44.UseVisualStyleBackColor = false;
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button1.Enabled = false;
            this.button1.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button1.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button1.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button1.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button1.Location = new System.Drawing.Point(18, 210);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(147, 2);
            this.button1.TabIndex = 55;
            this.button1.TabStop = false;
            this.button1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button1.UseVisualStyleBackColor = false;
            // 
            // button3
            // 
            this.button3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.button3.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button3.Enabled = false;
            this.button3.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(228)))), ((int)(((byte)(228)))), ((int)(((byte)(228)))));
            this.button3.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button3.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button3.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button3.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button3.Location = new System.Drawing.Point(18, 158);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(147, 2);
            this.button3.TabIndex = 10;
            this.button3.TabStop = false;
            this.button3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button3.UseVisualStyleBackColor = false;
            // 
            // button2
            // 
            this.button2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.button2.Dock = System.Windows.Forms.DockStyle.Top;
            this.button2.Enabled = false;
            this.button2.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.button2.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.button2.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button2.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.button2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.button2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button2.Location = new System.Drawing.Point(0, 0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(192, 39);
            this.button2.TabIndex = 1;
            this.button2.Text = "Advanced Settings: set up BravaTia advanced properties";
            this.button2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button2.UseVisualStyleBackColor = false;
            // 
            // tabPagePorts
            // 
            this.tabPagePorts.Controls.Add(this.panelPorts);
            this.tabPagePorts.Location = new System.Drawing.Point(4, 22);
            this.tabPagePorts.Name = "tabPagePorts";
            this.tabPagePorts.Size = new System.Drawing.Size(774, 633);
            this.tabPagePorts.TabIndex = 2;
            this.tabPagePorts.Text = "tabPagePorts";
            this.tabPagePorts.UseVisualStyleBackColor = true;
            this.tabPagePorts.AutoScroll = true;
            this.tabPagePorts.AutoScrollMinSize = new System.Drawing.Size(0, 400);
            // 
            // panelPorts
            // 
            this.panelPorts.BackColor = System.Drawing.Color.White;
            this.panelPorts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelPorts.Location = new System.Drawing.Point(0, 0);
            this.panelPorts.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.panelPorts.Name = "panelPorts";
            this.panelPorts.Size = new System.Drawing.Size(192, 74);
            this.panelPorts.TabIndex = 0;
            this.panelPorts.Title = "Change Port: change port configuration";
            // 
            // tabPageLDAP
            // 
            this.tabPageLDAP.Controls.Add(this.panelActiveDirectory);
            this.tabPageLDAP.Location = new System.Drawing.Point(4, 22);
            this.tabPageLDAP.Name = "tabPageLDAP";
            this.tabPageLDAP.Size = new System.Drawing.Size(774, 633);
            this.tabPageLDAP.TabIndex = 3;
            this.tabPageLDAP.Text = "tabPageLDAP";
            this.tabPageLDAP.UseVisualStyleBackColor = true;
            this.tabPageLDAP.AutoScroll = true;
            this.tabPageLDAP.AutoScrollMinSize = new System.Drawing.Size(0, 630);
            // 
            // panelActiveDirectory
            // 
            this.panelActiveDirectory.BackColor = System.Drawing.Color.White;
            this.panelActiveDirectory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelActiveDirectory.IsLDAPLicensed = false;
            this.panelActiveDirectory.Location = new System.Drawing.Point(0, 0);
            this.panelActiveDirectory.Margin = new System.Windows.Forms.Padding(6, 8, 6, 8);
            this.panelActiveDirectory.Name = "panelActiveDirectory";
            this.panelActiveDirectory.Size = new System.Drawing.Size(192, 74);
            this.panelActiveDirectory.TabIndex = 0;
            this.panelActiveDirectory.Title = "LDAP: set up directory services preferences";
            // 
            // tabPagePluginConfig
            // 
            this.tabPagePluginConfig.Controls.Add(this.tabControlLMs);
            this.tabPagePluginConfig.Controls.Add(this.btnTitle);
            this.tabPagePluginConfig.Location = new System.Drawing.Point(4, 22);
            this.tabPagePluginConfig.Margin = new System.Windows.Forms.Padding(0);
            this.tabPagePluginConfig.Name = "tabPagePluginConfig";
            this.tabPagePluginConfig.Size = new System.Drawing.Size(774, 633);
            this.tabPagePluginConfig.TabIndex = 6;
            this.tabPagePluginConfig.Text = "tabPagePluginsConfig";
            this.tabPagePluginConfig.UseVisualStyleBackColor = true;
            this.tabPagePluginConfig.AutoScroll = true;
            this.tabPagePluginConfig.AutoScrollMinSize = new System.Drawing.Size(0, 400);
            // 
            // tabControlLMs
            // 
            this.tabControlLMs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlLMs.Location = new System.Drawing.Point(0, 39);
            this.tabControlLMs.Name = "tabControlLMs";
            this.tabControlLMs.SelectedIndex = 0;
            this.tabControlLMs.Size = new System.Drawing.Size(192, 35);
            this.tabControlLMs.TabIndex = 6;
            // 
            // btnTitle
            // 
            this.btnTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(243)))), ((int)(((byte)(243)))));
            this.btnTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnTitle.Enabled = false;
            this.btnTitle.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(197)))), ((int)(((byte)(183)))));
            this.btnTitle.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.btnTitle.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnTitle.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnTitle.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.btnTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.btnTitle.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnTitle.Location = new System.Drawing.Point(0, 0);
            this.btnTitle.Margin = new System.Windows.Forms.Padding(0);
            this.btnTitle.Name = "btnTitle";
            this.btnTitle.Size = new System.Drawing.Size(192, 39);
            this.btnTitle.TabIndex = 3;
            this.btnTitle.TabStop = false;
            this.btnTitle.Text = "License Servers Settings: set up managed license servers";
            this.btnTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnTitle.UseVisualStyleBackColor = false;
            // 
            // dataGridViewTextBoxColumn4
            // 
            this.dataGridViewTextBoxColumn4.HeaderText = "Executable Name";
            this.dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
            this.dataGridViewTextBoxColumn4.Width = 150;
            // 
            // ConfigurationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(980, 806);
            this.Controls.Add(this.splitContainer1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ConfigurationForm";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.Text = "BravaTia - Options";
            this.Load += new System.EventHandler(this.ConfigurationForm_Load);
            this.Resize += new System.EventHandler(this.ConfigurationForm_Resize);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.pnlApplyCancel.ResumeLayout(false);
            this.tabControlPanels.ResumeLayout(false);
            this.tabPageLicenseServerBases.ResumeLayout(false);
            this.tabPageAdvance.ResumeLayout(false);
            this.panelAdvanced.ResumeLayout(false);
            this.panelAdvanced.PerformLayout();
            this.pnlImportExport.ResumeLayout(false);
            this.tabPagePorts.ResumeLayout(false);
            this.tabPageLDAP.ResumeLayout(false);
            this.tabPagePluginConfig.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Button btnLicenseManager;
        private System.Windows.Forms.Button btnActiveDirectory;
        private BravaTia.Server.Controls.ServersPanel panelServers;
        private System.Windows.Forms.Panel panelBackground;
        private BravaTia.Server.Controls.LDAP.LdapConfigControl panelActiveDirectory;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnAdvanced;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.Button btnLicenseServerBases;
        private BravaTia.Server.Controls.PortsPanel panelPorts;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.LinkLabel linkLabelAboutBravaTia;
        private System.Windows.Forms.Button btnChangePortConfiguration;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private System.Windows.Forms.Button button11;
        private System.Windows.Forms.Panel pnlApplyCancel;
        private BravaTia.Server.Controls.TabControlNoHeaders tabControlPanels;
        private System.Windows.Forms.TabPage tabPageLicenseServerBases;
        private System.Windows.Forms.TabPage tabPageAdvance;
        private System.Windows.Forms.TabPage tabPagePorts;
        private System.Windows.Forms.TabPage tabPageLDAP;
        private System.Windows.Forms.TabPage tabPagePluginConfig;
        protected System.Windows.Forms.Button btnTitle;
        private System.Windows.Forms.TabControl tabControlLMs;
        private System.Windows.Forms.Panel panelAdvanced;
        private System.Windows.Forms.Button btnHelpDataCompletion;
        private System.Windows.Forms.Panel pnlImportExport;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.Button btnImport;
        private System.Windows.Forms.Button button15;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnHelpUpdateFeatures_PackagesTable;
        private System.Windows.Forms.Button button14;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnUpdateFeaturePackage;
        private System.Windows.Forms.Label lblUpdateFeaturePackage;
        private System.Windows.Forms.Button button12;
        private System.Windows.Forms.Button button10;
        private System.Windows.Forms.Button btnHelpUpdateProductFeatureTable;
        private System.Windows.Forms.Button btnUpdateProductFeatureTable;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.Button btnHelpSupportSpaciousUserName;
        private System.Windows.Forms.CheckBox chkSupportSpaciousUserNames;
        private System.Windows.Forms.Button btnHelpComplyGermanyPrivacyLaw;
        private System.Windows.Forms.Button btnHelpResolveWorkstation;
        private System.Windows.Forms.Button button53;
        private System.Windows.Forms.CheckBox chkFixGermanyPrivacyLaw;
        private System.Windows.Forms.CheckBox chkGermanyPrivacyLaw;
        private System.Windows.Forms.DateTimePicker timeToResolveDNS;
        private System.Windows.Forms.CheckBox chkResolveDNS;
        private System.Windows.Forms.Button button44;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label lblOpenLMID;
        private System.Windows.Forms.Label lblOpenLMIDValue;
    }
}
