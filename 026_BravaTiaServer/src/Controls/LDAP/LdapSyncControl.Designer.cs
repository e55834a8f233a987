namespace BravaTia.Server.Controls.LDAP
{
    partial class LdapSyncControl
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LdapSyncControl));
            this.grpGroups = new System.Windows.Forms.GroupBox();
            this.chkSetDefaultGroupUserAttribute = new System.Windows.Forms.CheckBox();
            this.chkSetDefaultGroupHierarchical = new System.Windows.Forms.CheckBox();
            this.chkSetDefaultGroupFlat = new System.Windows.Forms.CheckBox();
            this.btnHelpNoGroups = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.ckIncludeSchemaCustomObjects = new System.Windows.Forms.CheckBox();
            this.chkSetDefaultGroup = new System.Windows.Forms.CheckBox();
            this.ckDistributionGrp = new System.Windows.Forms.CheckBox();
            this.ckSecurityGrp = new System.Windows.Forms.CheckBox();
            this.ckOuGrp = new System.Windows.Forms.CheckBox();
            this.chkCreateGroupFromStartNode = new System.Windows.Forms.CheckBox();
            this.rbtNoGroup = new System.Windows.Forms.RadioButton();
            this.label5 = new System.Windows.Forms.Label();
            this.numGroupDepth = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.btnHelpAttributePattern = new System.Windows.Forms.Button();
            this.txtAttributePattern = new System.Windows.Forms.TextBox();
            this.label37 = new System.Windows.Forms.Label();
            this.cmbGroupAttributeSync = new System.Windows.Forms.ComboBox();
            this.rbtAttributeGroup = new System.Windows.Forms.RadioButton();
            this.rbtHierarchicalGroups = new System.Windows.Forms.RadioButton();
            this.txtFixedGroupName = new System.Windows.Forms.TextBox();
            this.rbtFlatGroup = new System.Windows.Forms.RadioButton();
            this.txtSyncTimeInterval = new System.Windows.Forms.NumericUpDown();
            this.btnHelpSynStartNode = new System.Windows.Forms.Button();
            this.btnSelectStartNode = new System.Windows.Forms.Button();
            this.label68 = new System.Windows.Forms.Label();
            this.txtStartNode = new System.Windows.Forms.TextBox();
            this.grpFlatSync = new System.Windows.Forms.GroupBox();
            this.btnHelpSyncUsersInDB = new System.Windows.Forms.Button();
            this.chkSyncOnlyUsersInDB = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbUserNameAttribute = new System.Windows.Forms.ComboBox();
            this.lnkLblAdvance = new System.Windows.Forms.LinkLabel();
            this.label4 = new System.Windows.Forms.Label();
            this.numUserDepth = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbUserAffiliation = new System.Windows.Forms.ComboBox();
            this.toolStrip2 = new System.Windows.Forms.ToolStrip();
            this.btnCancel = new System.Windows.Forms.ToolStripButton();
            this.btnConfirm = new System.Windows.Forms.ToolStripButton();
            this.btnPreview = new System.Windows.Forms.ToolStripButton();
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.chkEnabled = new System.Windows.Forms.CheckBox();
            this.toolTipMessage = new System.Windows.Forms.ToolTip(this.components);
            this.label7 = new System.Windows.Forms.Label();
            this.radioButtonSyncComputers = new System.Windows.Forms.RadioButton();
            this.radioButtonSyncUSers = new System.Windows.Forms.RadioButton();
            this.lnkLblHideAdvance = new System.Windows.Forms.LinkLabel();
            this.lblLicenseWarning = new System.Windows.Forms.Label();
            this.errorProviderSync = new System.Windows.Forms.ErrorProvider(this.components);
            this.grpSyncMethod = new System.Windows.Forms.GroupBox();
            this.lblSyncTimeIntervalError = new System.Windows.Forms.Label();
            this.cmbAtTime = new System.Windows.Forms.ComboBox();
            this.chkMonday = new System.Windows.Forms.CheckBox();
            this.chkTuesday = new System.Windows.Forms.CheckBox();
            this.chkWednesday = new System.Windows.Forms.CheckBox();
            this.chkThursday = new System.Windows.Forms.CheckBox();
            this.chkFriday = new System.Windows.Forms.CheckBox();
            this.chkSaturday = new System.Windows.Forms.CheckBox();
            this.rbtByTime = new System.Windows.Forms.RadioButton();
            this.btnHelpByTime = new System.Windows.Forms.Button();
            this.rbtByInterval = new System.Windows.Forms.RadioButton();
            this.labelEvery = new System.Windows.Forms.Label();
            this.btnByInterval = new System.Windows.Forms.Button();
            this.chkSunday = new System.Windows.Forms.CheckBox();
            this.labelHours = new System.Windows.Forms.Label();
            this.labeAt = new System.Windows.Forms.Label();
            this.labelStartSyncOn = new System.Windows.Forms.Label();
            this.labelStartFrom = new System.Windows.Forms.Label();
            this.cmbStartFrom = new System.Windows.Forms.ComboBox();
            this.messageControl = new MessageControl();
            this.grpGroups.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numGroupDepth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtSyncTimeInterval)).BeginInit();
            this.grpFlatSync.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numUserDepth)).BeginInit();
            this.toolStrip2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProviderSync)).BeginInit();
            this.grpSyncMethod.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpGroups
            // 
            this.grpGroups.Controls.Add(this.chkSetDefaultGroupUserAttribute);
            this.grpGroups.Controls.Add(this.chkSetDefaultGroupHierarchical);
            this.grpGroups.Controls.Add(this.chkSetDefaultGroupFlat);
            this.grpGroups.Controls.Add(this.btnHelpNoGroups);
            this.grpGroups.Controls.Add(this.label3);
            this.grpGroups.Controls.Add(this.ckIncludeSchemaCustomObjects);
            this.grpGroups.Controls.Add(this.chkSetDefaultGroup);
            this.grpGroups.Controls.Add(this.ckDistributionGrp);
            this.grpGroups.Controls.Add(this.ckSecurityGrp);
            this.grpGroups.Controls.Add(this.ckOuGrp);
            this.grpGroups.Controls.Add(this.chkCreateGroupFromStartNode);
            this.grpGroups.Controls.Add(this.rbtNoGroup);
            this.grpGroups.Controls.Add(this.label5);
            this.grpGroups.Controls.Add(this.numGroupDepth);
            this.grpGroups.Controls.Add(this.label6);
            this.grpGroups.Controls.Add(this.btnHelpAttributePattern);
            this.grpGroups.Controls.Add(this.txtAttributePattern);
            this.grpGroups.Controls.Add(this.label37);
            this.grpGroups.Controls.Add(this.cmbGroupAttributeSync);
            this.grpGroups.Controls.Add(this.rbtAttributeGroup);
            this.grpGroups.Controls.Add(this.rbtHierarchicalGroups);
            this.grpGroups.Controls.Add(this.txtFixedGroupName);
            this.grpGroups.Controls.Add(this.rbtFlatGroup);
            this.grpGroups.Location = new System.Drawing.Point(16, 412);
            this.grpGroups.Name = "grpGroups";
            this.grpGroups.Size = new System.Drawing.Size(544, 265);
            this.grpGroups.TabIndex = 105;
            this.grpGroups.TabStop = false;
            this.grpGroups.Text = "Rules for creating groups";
            this.grpGroups.Visible = false;
            // 
            // chkSetDefaultGroupUserAttribute
            // 
            this.chkSetDefaultGroupUserAttribute.AutoSize = true;
            this.chkSetDefaultGroupUserAttribute.Enabled = false;
            this.chkSetDefaultGroupUserAttribute.Location = new System.Drawing.Point(50, 234);
            this.chkSetDefaultGroupUserAttribute.Name = "chkSetDefaultGroupUserAttribute";
            this.chkSetDefaultGroupUserAttribute.Size = new System.Drawing.Size(111, 17);
            this.chkSetDefaultGroupUserAttribute.TabIndex = 138;
            this.chkSetDefaultGroupUserAttribute.Text = "Set Default Group";
            this.chkSetDefaultGroupUserAttribute.UseVisualStyleBackColor = true;
            this.chkSetDefaultGroupUserAttribute.CheckedChanged += new System.EventHandler(this.chkSetDefaultGroupForRule_CheckedChanged);
            // 
            // chkSetDefaultGroupHierarchical
            // 
            this.chkSetDefaultGroupHierarchical.AutoSize = true;
            this.chkSetDefaultGroupHierarchical.Enabled = false;
            this.chkSetDefaultGroupHierarchical.Location = new System.Drawing.Point(50, 160);
            this.chkSetDefaultGroupHierarchical.Name = "chkSetDefaultGroupHierarchical";
            this.chkSetDefaultGroupHierarchical.Size = new System.Drawing.Size(111, 17);
            this.chkSetDefaultGroupHierarchical.TabIndex = 137;
            this.chkSetDefaultGroupHierarchical.Text = "Set Default Group";
            this.chkSetDefaultGroupHierarchical.UseVisualStyleBackColor = true;
            this.chkSetDefaultGroupHierarchical.CheckedChanged += new System.EventHandler(this.chkSetDefaultGroupForRule_CheckedChanged);
            // 
            // chkSetDefaultGroupFlat
            // 
            this.chkSetDefaultGroupFlat.AutoSize = true;
            this.chkSetDefaultGroupFlat.Enabled = false;
            this.chkSetDefaultGroupFlat.Location = new System.Drawing.Point(50, 76);
            this.chkSetDefaultGroupFlat.Name = "chkSetDefaultGroupFlat";
            this.chkSetDefaultGroupFlat.Size = new System.Drawing.Size(111, 17);
            this.chkSetDefaultGroupFlat.TabIndex = 136;
            this.chkSetDefaultGroupFlat.Text = "Set Default Group";
            this.chkSetDefaultGroupFlat.UseVisualStyleBackColor = true;
            this.chkSetDefaultGroupFlat.CheckedChanged += new System.EventHandler(this.chkSetDefaultGroupForRule_CheckedChanged);
            // 
            // btnHelpNoGroups
            // 
            this.btnHelpNoGroups.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpNoGroups.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpNoGroups.FlatAppearance.BorderSize = 0;
            this.btnHelpNoGroups.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpNoGroups.ForeColor = System.Drawing.Color.White;
            this.btnHelpNoGroups.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpNoGroups.Image")));
            this.btnHelpNoGroups.Location = new System.Drawing.Point(85, 25);
            this.btnHelpNoGroups.Name = "btnHelpNoGroups";
            this.btnHelpNoGroups.Size = new System.Drawing.Size(19, 19);
            this.btnHelpNoGroups.TabIndex = 133;
            this.btnHelpNoGroups.TabStop = false;
            this.btnHelpNoGroups.UseVisualStyleBackColor = true;
            this.btnHelpNoGroups.Click += new System.EventHandler(this.ShowToolTip);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Enabled = false;
            this.label3.Location = new System.Drawing.Point(274, 162);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(73, 13);
            this.label3.TabIndex = 134;
            this.label3.Text = "Search Depth";
            // 
            // ckIncludeSchemaCustomObjects
            // 
            this.ckIncludeSchemaCustomObjects.AutoSize = true;
            this.ckIncludeSchemaCustomObjects.Location = new System.Drawing.Point(50, 136);
            this.ckIncludeSchemaCustomObjects.Name = "ckIncludeSchemaCustomObjects";
            this.ckIncludeSchemaCustomObjects.Size = new System.Drawing.Size(208, 17);
            this.ckIncludeSchemaCustomObjects.TabIndex = 96;
            this.ckIncludeSchemaCustomObjects.Text = "Include Schema Customization objects";
            this.ckIncludeSchemaCustomObjects.UseVisualStyleBackColor = true;
            // 
            // chkSetDefaultGroup
            // 
            this.chkSetDefaultGroup.AutoSize = true;
            this.chkSetDefaultGroup.Location = new System.Drawing.Point(589, 26);
            this.chkSetDefaultGroup.Name = "chkSetDefaultGroup";
            this.chkSetDefaultGroup.Size = new System.Drawing.Size(111, 17);
            this.chkSetDefaultGroup.TabIndex = 95;
            this.chkSetDefaultGroup.Text = "Set Default Group";
            this.chkSetDefaultGroup.UseVisualStyleBackColor = true;
            // 
            // ckDistributionGrp
            // 
            this.ckDistributionGrp.AutoSize = true;
            this.ckDistributionGrp.Checked = true;
            this.ckDistributionGrp.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckDistributionGrp.Location = new System.Drawing.Point(276, 113);
            this.ckDistributionGrp.Name = "ckDistributionGrp";
            this.ckDistributionGrp.Size = new System.Drawing.Size(115, 17);
            this.ckDistributionGrp.TabIndex = 94;
            this.ckDistributionGrp.Text = "Distribution Groups";
            this.ckDistributionGrp.UseVisualStyleBackColor = true;
            // 
            // ckSecurityGrp
            // 
            this.ckSecurityGrp.AutoSize = true;
            this.ckSecurityGrp.Checked = true;
            this.ckSecurityGrp.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckSecurityGrp.Location = new System.Drawing.Point(416, 113);
            this.ckSecurityGrp.Name = "ckSecurityGrp";
            this.ckSecurityGrp.Size = new System.Drawing.Size(101, 17);
            this.ckSecurityGrp.TabIndex = 93;
            this.ckSecurityGrp.Text = "Security Groups";
            this.ckSecurityGrp.UseVisualStyleBackColor = true;
            // 
            // ckOuGrp
            // 
            this.ckOuGrp.AutoSize = true;
            this.ckOuGrp.Checked = true;
            this.ckOuGrp.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckOuGrp.Location = new System.Drawing.Point(276, 136);
            this.ckOuGrp.Name = "ckOuGrp";
            this.ckOuGrp.Size = new System.Drawing.Size(42, 17);
            this.ckOuGrp.TabIndex = 92;
            this.ckOuGrp.Text = "OU";
            this.ckOuGrp.UseVisualStyleBackColor = true;
            // 
            // chkCreateGroupFromStartNode
            // 
            this.chkCreateGroupFromStartNode.AutoSize = true;
            this.chkCreateGroupFromStartNode.Enabled = false;
            this.chkCreateGroupFromStartNode.Location = new System.Drawing.Point(416, 136);
            this.chkCreateGroupFromStartNode.Name = "chkCreateGroupFromStartNode";
            this.chkCreateGroupFromStartNode.Size = new System.Drawing.Size(115, 17);
            this.chkCreateGroupFromStartNode.TabIndex = 17;
            this.chkCreateGroupFromStartNode.Text = "Include Start Node";
            this.chkCreateGroupFromStartNode.UseVisualStyleBackColor = true;
            // 
            // rbtNoGroup
            // 
            this.rbtNoGroup.AutoSize = true;
            this.rbtNoGroup.Checked = true;
            this.rbtNoGroup.Location = new System.Drawing.Point(12, 27);
            this.rbtNoGroup.Name = "rbtNoGroup";
            this.rbtNoGroup.Size = new System.Drawing.Size(76, 17);
            this.rbtNoGroup.TabIndex = 12;
            this.rbtNoGroup.TabStop = true;
            this.rbtNoGroup.Text = "No Groups";
            this.rbtNoGroup.UseVisualStyleBackColor = true;
            this.rbtNoGroup.CheckedChanged += new System.EventHandler(this.rbtNoGroup_CheckedChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Enabled = false;
            this.label5.Location = new System.Drawing.Point(416, 162);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(109, 13);
            this.label5.TabIndex = 91;
            this.label5.Text = "(0 - is unlimited depth)";
            // 
            // numGroupDepth
            // 
            this.numGroupDepth.Enabled = false;
            this.numGroupDepth.Location = new System.Drawing.Point(353, 158);
            this.numGroupDepth.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.numGroupDepth.Name = "numGroupDepth";
            this.numGroupDepth.Size = new System.Drawing.Size(52, 20);
            this.numGroupDepth.TabIndex = 133;
            this.numGroupDepth.ValueChanged += new System.EventHandler(this.numGroupDepth_ValueChanged);
            this.numGroupDepth.Leave += new System.EventHandler(this.numGroupDepth_Leave);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(589, 52);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(73, 13);
            this.label6.TabIndex = 90;
            this.label6.Text = "Search Depth";
            // 
            // btnHelpAttributePattern
            // 
            this.btnHelpAttributePattern.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpAttributePattern.FlatAppearance.BorderSize = 0;
            this.btnHelpAttributePattern.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpAttributePattern.ForeColor = System.Drawing.Color.White;
            this.btnHelpAttributePattern.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpAttributePattern.Image")));
            this.btnHelpAttributePattern.Location = new System.Drawing.Point(486, 204);
            this.btnHelpAttributePattern.Name = "btnHelpAttributePattern";
            this.btnHelpAttributePattern.Size = new System.Drawing.Size(19, 19);
            this.btnHelpAttributePattern.TabIndex = 88;
            this.btnHelpAttributePattern.TabStop = false;
            this.btnHelpAttributePattern.UseVisualStyleBackColor = true;
            this.btnHelpAttributePattern.Click += new System.EventHandler(this.btnHelpAttributePattern_Click);
            // 
            // txtAttributePattern
            // 
            this.txtAttributePattern.Enabled = false;
            this.txtAttributePattern.Location = new System.Drawing.Point(379, 232);
            this.txtAttributePattern.Name = "txtAttributePattern";
            this.txtAttributePattern.Size = new System.Drawing.Size(100, 20);
            this.txtAttributePattern.TabIndex = 20;
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Location = new System.Drawing.Point(279, 236);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(89, 13);
            this.label37.TabIndex = 87;
            this.label37.Text = "Pattern (Optional)";
            // 
            // cmbGroupAttributeSync
            // 
            this.cmbGroupAttributeSync.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cmbGroupAttributeSync.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cmbGroupAttributeSync.Enabled = false;
            this.cmbGroupAttributeSync.FormattingEnabled = true;
            this.cmbGroupAttributeSync.ItemHeight = 13;
            this.cmbGroupAttributeSync.Location = new System.Drawing.Point(277, 206);
            this.cmbGroupAttributeSync.Name = "cmbGroupAttributeSync";
            this.cmbGroupAttributeSync.Size = new System.Drawing.Size(202, 21);
            this.cmbGroupAttributeSync.TabIndex = 19;
            this.cmbGroupAttributeSync.TextChanged += new System.EventHandler(this.cmbGroupAttributeSync_TextChanged);
            this.cmbGroupAttributeSync.Validating += new System.ComponentModel.CancelEventHandler(this.cmbGroupAttributeSync_Validating);
            // 
            // rbtAttributeGroup
            // 
            this.rbtAttributeGroup.AutoSize = true;
            this.rbtAttributeGroup.Location = new System.Drawing.Point(12, 206);
            this.rbtAttributeGroup.Name = "rbtAttributeGroup";
            this.rbtAttributeGroup.Size = new System.Drawing.Size(249, 17);
            this.rbtAttributeGroup.TabIndex = 18;
            this.rbtAttributeGroup.Text = "User Attribute - Group users with same attribute:";
            this.rbtAttributeGroup.UseVisualStyleBackColor = true;
            this.rbtAttributeGroup.CheckedChanged += new System.EventHandler(this.rbtAttributeGroup_CheckedChanged);
            // 
            // rbtHierarchicalGroups
            // 
            this.rbtHierarchicalGroups.AutoSize = true;
            this.rbtHierarchicalGroups.Location = new System.Drawing.Point(12, 112);
            this.rbtHierarchicalGroups.Name = "rbtHierarchicalGroups";
            this.rbtHierarchicalGroups.Size = new System.Drawing.Size(264, 17);
            this.rbtHierarchicalGroups.TabIndex = 15;
            this.rbtHierarchicalGroups.Text = "Hierarchical - Create groups of users according to :";
            this.rbtHierarchicalGroups.UseVisualStyleBackColor = true;
            this.rbtHierarchicalGroups.CheckedChanged += new System.EventHandler(this.rbtHierarchicalGroups_CheckedChanged);
            // 
            // txtFixedGroupName
            // 
            this.txtFixedGroupName.Enabled = false;
            this.txtFixedGroupName.Location = new System.Drawing.Point(341, 52);
            this.txtFixedGroupName.Name = "txtFixedGroupName";
            this.txtFixedGroupName.Size = new System.Drawing.Size(157, 20);
            this.txtFixedGroupName.TabIndex = 14;
            this.txtFixedGroupName.TextChanged += new System.EventHandler(this.txtFixedGroupName_TextChanged);
            this.txtFixedGroupName.Validating += new System.ComponentModel.CancelEventHandler(this.txtFixedGroupName_Validating);
            // 
            // rbtFlatGroup
            // 
            this.rbtFlatGroup.AutoSize = true;
            this.rbtFlatGroup.Location = new System.Drawing.Point(12, 52);
            this.rbtFlatGroup.Name = "rbtFlatGroup";
            this.rbtFlatGroup.Size = new System.Drawing.Size(328, 17);
            this.rbtFlatGroup.TabIndex = 13;
            this.rbtFlatGroup.Text = "Flat - All users will become members of the same group,  named :";
            this.rbtFlatGroup.UseVisualStyleBackColor = true;
            this.rbtFlatGroup.CheckedChanged += new System.EventHandler(this.rbtFlatGroup_CheckedChanged);
            // 
            // txtSyncTimeInterval
            // 
            this.txtSyncTimeInterval.Location = new System.Drawing.Point(301, 45);
            this.txtSyncTimeInterval.Maximum = new decimal(new int[] {
            720,
            0,
            0,
            0});
            this.txtSyncTimeInterval.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.txtSyncTimeInterval.Name = "txtSyncTimeInterval";
            this.txtSyncTimeInterval.Size = new System.Drawing.Size(52, 20);
            this.txtSyncTimeInterval.TabIndex = 4;
            this.txtSyncTimeInterval.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.txtSyncTimeInterval.Leave += new System.EventHandler(this.txtSyncTimeInterval_Leave);
            this.txtSyncTimeInterval.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSyncTimeInterval_KeyPress);
            // 
            // btnHelpSynStartNode
            // 
            this.btnHelpSynStartNode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelpSynStartNode.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpSynStartNode.FlatAppearance.BorderSize = 0;
            this.btnHelpSynStartNode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpSynStartNode.ForeColor = System.Drawing.Color.White;
            this.btnHelpSynStartNode.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpSynStartNode.Image")));
            this.btnHelpSynStartNode.Location = new System.Drawing.Point(1142, 56);
            this.btnHelpSynStartNode.Name = "btnHelpSynStartNode";
            this.btnHelpSynStartNode.Size = new System.Drawing.Size(19, 19);
            this.btnHelpSynStartNode.TabIndex = 102;
            this.btnHelpSynStartNode.TabStop = false;
            this.btnHelpSynStartNode.UseVisualStyleBackColor = true;
            this.btnHelpSynStartNode.Click += new System.EventHandler(this.btnHelpSynStartNode_Click);
            // 
            // btnSelectStartNode
            // 
            this.btnSelectStartNode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectStartNode.Location = new System.Drawing.Point(456, 54);
            this.btnSelectStartNode.Name = "btnSelectStartNode";
            this.btnSelectStartNode.Size = new System.Drawing.Size(75, 23);
            this.btnSelectStartNode.TabIndex = 3;
            this.btnSelectStartNode.Text = "Select...";
            this.btnSelectStartNode.UseVisualStyleBackColor = true;
            this.btnSelectStartNode.Click += new System.EventHandler(this.btnSelectStartNode_Click);
            // 
            // label68
            // 
            this.label68.AutoSize = true;
            this.label68.Location = new System.Drawing.Point(16, 58);
            this.label68.Name = "label68";
            this.label68.Size = new System.Drawing.Size(132, 13);
            this.label68.TabIndex = 100;
            this.label68.Text = "Synchronization start node";
            // 
            // txtStartNode
            // 
            this.txtStartNode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtStartNode.Location = new System.Drawing.Point(163, 55);
            this.txtStartNode.Name = "txtStartNode";
            this.txtStartNode.Size = new System.Drawing.Size(277, 20);
            this.txtStartNode.TabIndex = 2;
            // 
            // grpFlatSync
            // 
            this.grpFlatSync.Controls.Add(this.btnHelpSyncUsersInDB);
            this.grpFlatSync.Controls.Add(this.chkSyncOnlyUsersInDB);
            this.grpFlatSync.Controls.Add(this.label1);
            this.grpFlatSync.Controls.Add(this.cmbUserNameAttribute);
            this.grpFlatSync.Controls.Add(this.lnkLblAdvance);
            this.grpFlatSync.Controls.Add(this.label4);
            this.grpFlatSync.Controls.Add(this.numUserDepth);
            this.grpFlatSync.Controls.Add(this.label2);
            this.grpFlatSync.Controls.Add(this.cmbUserAffiliation);
            this.grpFlatSync.Location = new System.Drawing.Point(16, 255);
            this.grpFlatSync.Name = "grpFlatSync";
            this.grpFlatSync.Size = new System.Drawing.Size(544, 152);
            this.grpFlatSync.TabIndex = 96;
            this.grpFlatSync.TabStop = false;
            this.grpFlatSync.Text = "Rules for users syncronization";
            // 
            // btnHelpSyncUsersInDB
            // 
            this.btnHelpSyncUsersInDB.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpSyncUsersInDB.FlatAppearance.BorderSize = 0;
            this.btnHelpSyncUsersInDB.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpSyncUsersInDB.ForeColor = System.Drawing.Color.White;
            this.btnHelpSyncUsersInDB.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpSyncUsersInDB.Image")));
            this.btnHelpSyncUsersInDB.Location = new System.Drawing.Point(201, 105);
            this.btnHelpSyncUsersInDB.Name = "btnHelpSyncUsersInDB";
            this.btnHelpSyncUsersInDB.Size = new System.Drawing.Size(19, 19);
            this.btnHelpSyncUsersInDB.TabIndex = 108;
            this.btnHelpSyncUsersInDB.TabStop = false;
            this.btnHelpSyncUsersInDB.UseVisualStyleBackColor = true;
            this.btnHelpSyncUsersInDB.Click += new System.EventHandler(this.btnHelpSyncUsersInDB_Click);
            // 
            // chkSyncOnlyUsersInDB
            // 
            this.chkSyncOnlyUsersInDB.AutoSize = true;
            this.chkSyncOnlyUsersInDB.Checked = true;
            this.chkSyncOnlyUsersInDB.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSyncOnlyUsersInDB.Location = new System.Drawing.Point(11, 106);
            this.chkSyncOnlyUsersInDB.Name = "chkSyncOnlyUsersInDB";
            this.chkSyncOnlyUsersInDB.Size = new System.Drawing.Size(185, 17);
            this.chkSyncOnlyUsersInDB.TabIndex = 10;
            this.chkSyncOnlyUsersInDB.Text = "Sync only active users of licenses";
            this.chkSyncOnlyUsersInDB.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(123, 13);
            this.label1.TabIndex = 106;
            this.label1.Text = "Sync Username attribute";
            // 
            // cmbUserNameAttribute
            // 
            this.cmbUserNameAttribute.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cmbUserNameAttribute.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cmbUserNameAttribute.FormattingEnabled = true;
            this.cmbUserNameAttribute.Items.AddRange(new object[] {
            "cn",
            "sAMAccountName",
            "userPrincipalName"});
            this.cmbUserNameAttribute.Location = new System.Drawing.Point(146, 22);
            this.cmbUserNameAttribute.Name = "cmbUserNameAttribute";
            this.cmbUserNameAttribute.Size = new System.Drawing.Size(271, 21);
            this.cmbUserNameAttribute.TabIndex = 7;
            // 
            // lnkLblAdvance
            // 
            this.lnkLblAdvance.AutoSize = true;
            this.lnkLblAdvance.Location = new System.Drawing.Point(8, 127);
            this.lnkLblAdvance.Name = "lnkLblAdvance";
            this.lnkLblAdvance.Size = new System.Drawing.Size(170, 13);
            this.lnkLblAdvance.TabIndex = 87;
            this.lnkLblAdvance.TabStop = true;
            this.lnkLblAdvance.Text = "Group Synchronization Settings >>";
            this.lnkLblAdvance.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLblAdvance_LinkClicked);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(216, 83);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(109, 13);
            this.label4.TabIndex = 86;
            this.label4.Text = "(0 - is unlimited depth)";
            // 
            // numUserDepth
            // 
            this.numUserDepth.Location = new System.Drawing.Point(146, 79);
            this.numUserDepth.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.numUserDepth.Name = "numUserDepth";
            this.numUserDepth.Size = new System.Drawing.Size(52, 20);
            this.numUserDepth.TabIndex = 9;
            this.numUserDepth.ValueChanged += new System.EventHandler(this.numUserDepth_ValueChanged);
            this.numUserDepth.Leave += new System.EventHandler(this.numUserDepth_Leave);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 55);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(121, 13);
            this.label2.TabIndex = 83;
            this.label2.Text = "User\'s Membership Filter";
            // 
            // cmbUserAffiliation
            // 
            this.cmbUserAffiliation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbUserAffiliation.FormattingEnabled = true;
            this.cmbUserAffiliation.Items.AddRange(new object[] {
            "Get All Users",
            "Get Only Users Under OUs",
            "Get Only Users Under Security Groups"});
            this.cmbUserAffiliation.Location = new System.Drawing.Point(146, 52);
            this.cmbUserAffiliation.Name = "cmbUserAffiliation";
            this.cmbUserAffiliation.Size = new System.Drawing.Size(272, 21);
            this.cmbUserAffiliation.TabIndex = 8;
            // 
            // toolStrip2
            // 
            this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnCancel,
            this.btnConfirm,
            this.btnPreview});
            this.toolStrip2.Location = new System.Drawing.Point(0, 0);
            this.toolStrip2.Name = "toolStrip2";
            this.toolStrip2.Size = new System.Drawing.Size(579, 25);
            this.toolStrip2.TabIndex = 122;
            this.toolStrip2.Text = "toolStrip2";
            // 
            // btnCancel
            // 
            this.btnCancel.Image = ((System.Drawing.Image)(resources.GetObject("btnCancel.Image")));
            this.btnCancel.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(63, 22);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnConfirm
            // 
            this.btnConfirm.Image = ((System.Drawing.Image)(resources.GetObject("btnConfirm.Image")));
            this.btnConfirm.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.Size = new System.Drawing.Size(71, 22);
            this.btnConfirm.Text = "Confirm";
            this.btnConfirm.Click += new System.EventHandler(this.btnConfirm_Click);
            // 
            // btnPreview
            // 
            this.btnPreview.Image = ((System.Drawing.Image)(resources.GetObject("btnPreview.Image")));
            this.btnPreview.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.Size = new System.Drawing.Size(68, 22);
            this.btnPreview.Text = "Preview";
            this.btnPreview.Click += new System.EventHandler(this.btnPreview_Click);
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(16, 33);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(113, 13);
            this.lblName.TabIndex = 124;
            this.lblName.Text = "Synchronization Name";
            // 
            // txtName
            // 
            this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtName.Location = new System.Drawing.Point(163, 30);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(277, 20);
            this.txtName.TabIndex = 0;
            this.txtName.TextChanged += new System.EventHandler(this.txtName_TextChanged);
            this.txtName.Validating += new System.ComponentModel.CancelEventHandler(this.txtName_Validating);
            // 
            // chkEnabled
            // 
            this.chkEnabled.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkEnabled.AutoSize = true;
            this.chkEnabled.Location = new System.Drawing.Point(456, 32);
            this.chkEnabled.Name = "chkEnabled";
            this.chkEnabled.Size = new System.Drawing.Size(65, 17);
            this.chkEnabled.TabIndex = 1;
            this.chkEnabled.Text = "Enabled";
            this.chkEnabled.UseVisualStyleBackColor = true;
            this.chkEnabled.CheckedChanged += new System.EventHandler(this.chkEnabled_CheckedChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(16, 233);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(109, 13);
            this.label7.TabIndex = 130;
            this.label7.Text = "LDAP objects to sync";
            // 
            // radioButtonSyncComputers
            // 
            this.radioButtonSyncComputers.AutoSize = true;
            this.radioButtonSyncComputers.Location = new System.Drawing.Point(240, 231);
            this.radioButtonSyncComputers.Name = "radioButtonSyncComputers";
            this.radioButtonSyncComputers.Size = new System.Drawing.Size(75, 17);
            this.radioButtonSyncComputers.TabIndex = 6;
            this.radioButtonSyncComputers.TabStop = true;
            this.radioButtonSyncComputers.Text = "Computers";
            this.radioButtonSyncComputers.UseVisualStyleBackColor = true;
            this.radioButtonSyncComputers.CheckedChanged += new System.EventHandler(this.radioButtonSyncComputers_CheckedChanged);
            // 
            // radioButtonSyncUSers
            // 
            this.radioButtonSyncUSers.AutoSize = true;
            this.radioButtonSyncUSers.Location = new System.Drawing.Point(165, 231);
            this.radioButtonSyncUSers.Name = "radioButtonSyncUSers";
            this.radioButtonSyncUSers.Size = new System.Drawing.Size(52, 17);
            this.radioButtonSyncUSers.TabIndex = 5;
            this.radioButtonSyncUSers.TabStop = true;
            this.radioButtonSyncUSers.Text = "Users";
            this.radioButtonSyncUSers.UseVisualStyleBackColor = true;
            // 
            // lnkLblHideAdvance
            // 
            this.lnkLblHideAdvance.AutoSize = true;
            this.lnkLblHideAdvance.Location = new System.Drawing.Point(22, 680);
            this.lnkLblHideAdvance.Name = "lnkLblHideAdvance";
            this.lnkLblHideAdvance.Size = new System.Drawing.Size(195, 13);
            this.lnkLblHideAdvance.TabIndex = 131;
            this.lnkLblHideAdvance.TabStop = true;
            this.lnkLblHideAdvance.Text = "<< Hide Group Synchronization Settings";
            this.lnkLblHideAdvance.Visible = false;
            this.lnkLblHideAdvance.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLblHideAdvance_LinkClicked);
            // 
            // lblLicenseWarning
            // 
            this.lblLicenseWarning.AutoSize = true;
            this.lblLicenseWarning.ForeColor = System.Drawing.Color.Red;
            this.lblLicenseWarning.Location = new System.Drawing.Point(146, 440);
            this.lblLicenseWarning.Name = "lblLicenseWarning";
            this.lblLicenseWarning.Size = new System.Drawing.Size(385, 13);
            this.lblLicenseWarning.TabIndex = 132;
            this.lblLicenseWarning.Text = "You are not licensed to group synchronizing. Please contact sales@vendor.example";
            this.lblLicenseWarning.Visible = false;
            // 
            // errorProviderSync
            // 
            this.errorProviderSync.ContainerControl = this;
            // 
            // grpSyncMethod
            // 
            this.grpSyncMethod.Controls.Add(this.lblSyncTimeIntervalError);
            this.grpSyncMethod.Controls.Add(this.cmbAtTime);
            this.grpSyncMethod.Controls.Add(this.chkMonday);
            this.grpSyncMethod.Controls.Add(this.chkTuesday);
            this.grpSyncMethod.Controls.Add(this.chkWednesday);
            this.grpSyncMethod.Controls.Add(this.chkThursday);
            this.grpSyncMethod.Controls.Add(this.chkFriday);
            this.grpSyncMethod.Controls.Add(this.chkSaturday);
            this.grpSyncMethod.Controls.Add(this.rbtByTime);
            this.grpSyncMethod.Controls.Add(this.btnHelpByTime);
            this.grpSyncMethod.Controls.Add(this.rbtByInterval);
            this.grpSyncMethod.Controls.Add(this.labelEvery);
            this.grpSyncMethod.Controls.Add(this.txtSyncTimeInterval);
            this.grpSyncMethod.Controls.Add(this.btnByInterval);
            this.grpSyncMethod.Controls.Add(this.chkSunday);
            this.grpSyncMethod.Controls.Add(this.labelHours);
            this.grpSyncMethod.Controls.Add(this.labeAt);
            this.grpSyncMethod.Controls.Add(this.labelStartSyncOn);
            this.grpSyncMethod.Controls.Add(this.labelStartFrom);
            this.grpSyncMethod.Controls.Add(this.cmbStartFrom);
            this.grpSyncMethod.Location = new System.Drawing.Point(16, 84);
            this.grpSyncMethod.Name = "grpSyncMethod";
            this.grpSyncMethod.Size = new System.Drawing.Size(544, 142);
            this.grpSyncMethod.TabIndex = 109;
            this.grpSyncMethod.TabStop = false;
            this.grpSyncMethod.Text = "LDAP Sync Method";
            // 
            // lblSyncTimeIntervalError
            // 
            this.lblSyncTimeIntervalError.AutoSize = true;
            this.lblSyncTimeIntervalError.ForeColor = System.Drawing.Color.Red;
            this.lblSyncTimeIntervalError.Location = new System.Drawing.Point(28, 147);
            this.lblSyncTimeIntervalError.Name = "lblSyncTimeIntervalError";
            this.lblSyncTimeIntervalError.Size = new System.Drawing.Size(251, 13);
            this.lblSyncTimeIntervalError.TabIndex = 133;
            this.lblSyncTimeIntervalError.Text = "Invalid value, an interval cycle can be 1- 720 hours.";
            this.lblSyncTimeIntervalError.Visible = false;
            // 
            // cmbAtTime
            // 
            this.cmbAtTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAtTime.FormattingEnabled = true;
            this.cmbAtTime.Items.AddRange(new object[] {
            "00:00",
            "01:00",
            "02:00",
            "03:00",
            "04:00",
            "05:00",
            "06:00",
            "07:00",
            "08:00",
            "09:00",
            "10:00",
            "11:00",
            "12:00",
            "13:00",
            "14:00",
            "15:00",
            "16:00",
            "17:00",
            "18:00",
            "19:00",
            "20:00",
            "21:00",
            "22:00",
            "23:00"});
            this.cmbAtTime.Location = new System.Drawing.Point(387, 108);
            this.cmbAtTime.Name = "cmbAtTime";
            this.cmbAtTime.Size = new System.Drawing.Size(101, 21);
            this.cmbAtTime.TabIndex = 119;
            // 
            // chkMonday
            // 
            this.chkMonday.AutoSize = true;
            this.chkMonday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkMonday.Location = new System.Drawing.Point(143, 98);
            this.chkMonday.Name = "chkMonday";
            this.chkMonday.Size = new System.Drawing.Size(32, 31);
            this.chkMonday.TabIndex = 118;
            this.chkMonday.Tag = "0";
            this.chkMonday.Text = "Mon";
            this.chkMonday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkMonday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkMonday.UseVisualStyleBackColor = true;
            this.chkMonday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            // 
            // chkTuesday
            // 
            this.chkTuesday.AutoSize = true;
            this.chkTuesday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkTuesday.Location = new System.Drawing.Point(183, 98);
            this.chkTuesday.Name = "chkTuesday";
            this.chkTuesday.Size = new System.Drawing.Size(30, 31);
            this.chkTuesday.TabIndex = 117;
            this.chkTuesday.Tag = "0";
            this.chkTuesday.Text = "Tue";
            this.chkTuesday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkTuesday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkTuesday.UseVisualStyleBackColor = true;
            this.chkTuesday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            // 
            // chkWednesday
            // 
            this.chkWednesday.AutoSize = true;
            this.chkWednesday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkWednesday.Location = new System.Drawing.Point(221, 98);
            this.chkWednesday.Name = "chkWednesday";
            this.chkWednesday.Size = new System.Drawing.Size(34, 31);
            this.chkWednesday.TabIndex = 116;
            this.chkWednesday.Tag = "0";
            this.chkWednesday.Text = "Wed";
            this.chkWednesday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkWednesday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkWednesday.UseVisualStyleBackColor = true;
            this.chkWednesday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            // 
            // chkThursday
            // 
            this.chkThursday.AutoSize = true;
            this.chkThursday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkThursday.Location = new System.Drawing.Point(263, 98);
            this.chkThursday.Name = "chkThursday";
            this.chkThursday.Size = new System.Drawing.Size(30, 31);
            this.chkThursday.TabIndex = 115;
            this.chkThursday.Tag = "0";
            this.chkThursday.Text = "Thu";
            this.chkThursday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkThursday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkThursday.UseVisualStyleBackColor = true;
            this.chkThursday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            // 
            // chkFriday
            // 
            this.chkFriday.AutoSize = true;
            this.chkFriday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkFriday.Location = new System.Drawing.Point(301, 98);
            this.chkFriday.Name = "chkFriday";
            this.chkFriday.Size = new System.Drawing.Size(22, 31);
            this.chkFriday.TabIndex = 114;
            this.chkFriday.Tag = "0";
            this.chkFriday.Text = "Fri";
            this.chkFriday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkFriday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkFriday.UseVisualStyleBackColor = true;
            this.chkFriday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            // 
            // chkSaturday
            // 
            this.chkSaturday.AutoSize = true;
            this.chkSaturday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkSaturday.Location = new System.Drawing.Point(331, 98);
            this.chkSaturday.Name = "chkSaturday";
            this.chkSaturday.Size = new System.Drawing.Size(27, 31);
            this.chkSaturday.TabIndex = 113;
            this.chkSaturday.Tag = "0";
            this.chkSaturday.Text = "Sat";
            this.chkSaturday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkSaturday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkSaturday.UseVisualStyleBackColor = true;
            this.chkSaturday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            this.chkSaturday.LostFocus += new System.EventHandler(this.ChkSaturday_LostFocus);
            // 
            // rbtByTime
            // 
            this.rbtByTime.AutoSize = true;
            this.rbtByTime.Location = new System.Drawing.Point(9, 77);
            this.rbtByTime.Name = "rbtByTime";
            this.rbtByTime.Size = new System.Drawing.Size(63, 17);
            this.rbtByTime.TabIndex = 112;
            this.rbtByTime.Text = "By Time";
            this.rbtByTime.UseVisualStyleBackColor = true;
            // 
            // btnHelpByTime
            // 
            this.btnHelpByTime.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHelpByTime.FlatAppearance.BorderSize = 0;
            this.btnHelpByTime.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHelpByTime.ForeColor = System.Drawing.Color.White;
            this.btnHelpByTime.Image = ((System.Drawing.Image)(resources.GetObject("btnHelpByTime.Image")));
            this.btnHelpByTime.Location = new System.Drawing.Point(91, 76);
            this.btnHelpByTime.Name = "btnHelpByTime";
            this.btnHelpByTime.Size = new System.Drawing.Size(19, 19);
            this.btnHelpByTime.TabIndex = 111;
            this.btnHelpByTime.TabStop = false;
            this.btnHelpByTime.UseVisualStyleBackColor = true;
            this.btnHelpByTime.Click += new System.EventHandler(this.ShowToolTip);
            // 
            // rbtByInterval
            // 
            this.rbtByInterval.AutoSize = true;
            this.rbtByInterval.Checked = true;
            this.rbtByInterval.Location = new System.Drawing.Point(11, 23);
            this.rbtByInterval.Name = "rbtByInterval";
            this.rbtByInterval.Size = new System.Drawing.Size(74, 17);
            this.rbtByInterval.TabIndex = 110;
            this.rbtByInterval.TabStop = true;
            this.rbtByInterval.Text = "By interval";
            this.rbtByInterval.UseVisualStyleBackColor = true;
            this.rbtByInterval.CheckedChanged += new System.EventHandler(this.rbtByInterval_CheckedChanged);
            // 
            // labelEvery
            // 
            this.labelEvery.AutoSize = true;
            this.labelEvery.Location = new System.Drawing.Point(258, 49);
            this.labelEvery.Name = "labelEvery";
            this.labelEvery.Size = new System.Drawing.Size(34, 13);
            this.labelEvery.TabIndex = 109;
            this.labelEvery.Text = "Every";
            // 
            // btnByInterval
            // 
            this.btnByInterval.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnByInterval.FlatAppearance.BorderSize = 0;
            this.btnByInterval.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnByInterval.ForeColor = System.Drawing.Color.White;
            this.btnByInterval.Image = ((System.Drawing.Image)(resources.GetObject("btnByInterval.Image")));
            this.btnByInterval.Location = new System.Drawing.Point(93, 22);
            this.btnByInterval.Name = "btnByInterval";
            this.btnByInterval.Size = new System.Drawing.Size(19, 19);
            this.btnByInterval.TabIndex = 108;
            this.btnByInterval.TabStop = false;
            this.btnByInterval.UseVisualStyleBackColor = true;
            this.btnByInterval.Click += new System.EventHandler(this.ShowToolTip);
            // 
            // chkSunday
            // 
            this.chkSunday.AutoSize = true;
            this.chkSunday.CheckAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.chkSunday.Location = new System.Drawing.Point(105, 98);
            this.chkSunday.Name = "chkSunday";
            this.chkSunday.Size = new System.Drawing.Size(30, 31);
            this.chkSunday.TabIndex = 10;
            this.chkSunday.Tag = "0";
            this.chkSunday.Text = "Sun";
            this.chkSunday.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.chkSunday.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.chkSunday.UseVisualStyleBackColor = true;
            this.chkSunday.CheckedChanged += new System.EventHandler(this.ChkDay_CheckedChanged);
            // 
            // labelHours
            // 
            this.labelHours.AutoSize = true;
            this.labelHours.Location = new System.Drawing.Point(355, 49);
            this.labelHours.Name = "labelHours";
            this.labelHours.Size = new System.Drawing.Size(35, 13);
            this.labelHours.TabIndex = 106;
            this.labelHours.Text = "Hours";
            // 
            // labeAt
            // 
            this.labeAt.AutoSize = true;
            this.labeAt.Location = new System.Drawing.Point(364, 112);
            this.labeAt.Name = "labeAt";
            this.labeAt.Size = new System.Drawing.Size(17, 13);
            this.labeAt.TabIndex = 86;
            this.labeAt.Text = "At";
            // 
            // labelStartSyncOn
            // 
            this.labelStartSyncOn.AutoSize = true;
            this.labelStartSyncOn.Location = new System.Drawing.Point(28, 98);
            this.labelStartSyncOn.Name = "labelStartSyncOn";
            this.labelStartSyncOn.Size = new System.Drawing.Size(69, 13);
            this.labelStartSyncOn.TabIndex = 85;
            this.labelStartSyncOn.Text = "Start sync on";
            // 
            // labelStartFrom
            // 
            this.labelStartFrom.AutoSize = true;
            this.labelStartFrom.Location = new System.Drawing.Point(28, 49);
            this.labelStartFrom.Name = "labelStartFrom";
            this.labelStartFrom.Size = new System.Drawing.Size(52, 13);
            this.labelStartFrom.TabIndex = 83;
            this.labelStartFrom.Text = "Start from";
            // 
            // cmbStartFrom
            // 
            this.cmbStartFrom.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStartFrom.FormattingEnabled = true;
            this.cmbStartFrom.Items.AddRange(new object[] {
            "00:00",
            "01:00",
            "02:00",
            "03:00",
            "04:00",
            "05:00",
            "06:00",
            "07:00",
            "08:00",
            "09:00",
            "10:00",
            "11:00",
            "12:00",
            "13:00",
            "14:00",
            "15:00",
            "16:00",
            "17:00",
            "18:00",
            "19:00",
            "20:00",
            "21:00",
            "22:00",
            "23:00"});
            this.cmbStartFrom.Location = new System.Drawing.Point(105, 45);
            this.cmbStartFrom.Name = "cmbStartFrom";
            this.cmbStartFrom.Size = new System.Drawing.Size(87, 21);
            this.cmbStartFrom.TabIndex = 8;
            // 
            // messageControl
            // 
            this.messageControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.messageControl.Location = new System.Drawing.Point(3, 23);
            this.messageControl.Name = "messageControl";
            this.messageControl.Size = new System.Drawing.Size(382, 32);
            this.messageControl.TabIndex = 126;
            this.messageControl.Visible = false;
            // 
            // LdapSyncControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.grpSyncMethod);
            this.Controls.Add(this.lblLicenseWarning);
            this.Controls.Add(this.lnkLblHideAdvance);
            this.Controls.Add(this.radioButtonSyncComputers);
            this.Controls.Add(this.radioButtonSyncUSers);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.chkEnabled);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.toolStrip2);
            this.Controls.Add(this.grpGroups);
            this.Controls.Add(this.btnHelpSynStartNode);
            this.Controls.Add(this.btnSelectStartNode);
            this.Controls.Add(this.label68);
            this.Controls.Add(this.txtStartNode);
            this.Controls.Add(this.grpFlatSync);
            this.Controls.Add(this.messageControl);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "LdapSyncControl";
            this.Size = new System.Drawing.Size(579, 700);
            this.grpGroups.ResumeLayout(false);
            this.grpGroups.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numGroupDepth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtSyncTimeInterval)).EndInit();
            this.grpFlatSync.ResumeLayout(false);
            this.grpFlatSync.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numUserDepth)).EndInit();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProviderSync)).EndInit();
            this.grpSyncMethod.ResumeLayout(false);
            this.grpSyncMethod.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox grpGroups;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.NumericUpDown numGroupDepth;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button btnHelpAttributePattern;
        private System.Windows.Forms.TextBox txtAttributePattern;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.ComboBox cmbGroupAttributeSync;
        private System.Windows.Forms.RadioButton rbtAttributeGroup;
        private System.Windows.Forms.RadioButton rbtHierarchicalGroups;
        private System.Windows.Forms.TextBox txtFixedGroupName;
        private System.Windows.Forms.RadioButton rbtFlatGroup;
        private System.Windows.Forms.NumericUpDown txtSyncTimeInterval;
        private System.Windows.Forms.Button btnHelpSynStartNode;
        private System.Windows.Forms.Button btnSelectStartNode;
        private System.Windows.Forms.Label label68;
        private System.Windows.Forms.TextBox txtStartNode;
        private System.Windows.Forms.GroupBox grpFlatSync;
        private System.Windows.Forms.LinkLabel lnkLblAdvance;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.NumericUpDown numUserDepth;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbUserAffiliation;
        private System.Windows.Forms.ToolStrip toolStrip2;
        private System.Windows.Forms.ToolStripButton btnCancel;
        private System.Windows.Forms.ToolStripButton btnConfirm;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.CheckBox chkEnabled;
        private System.Windows.Forms.RadioButton rbtNoGroup;
        private System.Windows.Forms.ToolTip toolTipMessage;
        private MessageControl messageControl;
        private System.Windows.Forms.ToolStripButton btnPreview;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cmbUserNameAttribute;
        private System.Windows.Forms.Button btnHelpSyncUsersInDB;
        private System.Windows.Forms.CheckBox chkSyncOnlyUsersInDB;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.RadioButton radioButtonSyncComputers;
        private System.Windows.Forms.RadioButton radioButtonSyncUSers;
        private System.Windows.Forms.CheckBox chkCreateGroupFromStartNode;
        private System.Windows.Forms.LinkLabel lnkLblHideAdvance;
        private System.Windows.Forms.CheckBox ckDistributionGrp;
        private System.Windows.Forms.CheckBox ckSecurityGrp;
        private System.Windows.Forms.CheckBox ckOuGrp;
        private System.Windows.Forms.CheckBox chkSetDefaultGroup;
        private System.Windows.Forms.Label lblLicenseWarning;
        private System.Windows.Forms.CheckBox ckIncludeSchemaCustomObjects;
        private System.Windows.Forms.ErrorProvider errorProviderSync;
        private System.Windows.Forms.GroupBox grpSyncMethod;
        private System.Windows.Forms.RadioButton rbtByTime;
        private System.Windows.Forms.Button btnHelpByTime;
        private System.Windows.Forms.RadioButton rbtByInterval;
        private System.Windows.Forms.Label labelEvery;
        private System.Windows.Forms.Button btnByInterval;
        private System.Windows.Forms.CheckBox chkSunday;
        private System.Windows.Forms.Label labelHours;
        private System.Windows.Forms.Label labeAt;
        private System.Windows.Forms.Label labelStartSyncOn;
        private System.Windows.Forms.Label labelStartFrom;
        private System.Windows.Forms.ComboBox cmbStartFrom;
        private System.Windows.Forms.ComboBox cmbAtTime;
        private System.Windows.Forms.CheckBox chkMonday;
        private System.Windows.Forms.CheckBox chkTuesday;
        private System.Windows.Forms.CheckBox chkWednesday;
        private System.Windows.Forms.CheckBox chkThursday;
        private System.Windows.Forms.CheckBox chkFriday;
        private System.Windows.Forms.CheckBox chkSaturday;
        private System.Windows.Forms.Button btnHelpNoGroups;
        private System.Windows.Forms.Label lblSyncTimeIntervalError;
        private System.Windows.Forms.CheckBox chkSetDefaultGroupUserAttribute;
        private System.Windows.Forms.CheckBox chkSetDefaultGroupHierarchical;
        private System.Windows.Forms.CheckBox chkSetDefaultGroupFlat;
    }
}
