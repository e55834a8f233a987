namespace BravaTia.Server.Controls.LDAP
{
    partial class LdapConfigControl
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
            System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("LDAP");
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LdapConfigControl));
            this.pnlLdapConfigMain = new System.Windows.Forms.Panel();
            this.splitContainerLdap = new System.Windows.Forms.SplitContainer();
            this.treeViewDomains = new System.Windows.Forms.TreeView();
            this.imageListDomainTree = new System.Windows.Forms.ImageList(this.components);
            this.pnlActions = new System.Windows.Forms.Panel();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonAdd = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDelete = new System.Windows.Forms.ToolStripButton();
            this.tabControlAdConfig = new TabControlNoHeaders();
            this.tabSyncDetails = new System.Windows.Forms.TabPage();
            this.ldapSyncControl = new LdapSyncControl(this);
            this.tabDomain = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.ldapDomainControl = new LdapDomainControl();
            this.tabRoot = new System.Windows.Forms.TabPage();
            this.linkLblAddDomainDef = new System.Windows.Forms.LinkLabel();
            this.lblNextTask = new System.Windows.Forms.Label();
            this.pnlLdapConfigMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerLdap)).BeginInit();
            this.splitContainerLdap.Panel1.SuspendLayout();
            this.splitContainerLdap.Panel2.SuspendLayout();
            this.splitContainerLdap.SuspendLayout();
            this.pnlActions.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.tabControlAdConfig.SuspendLayout();
            this.tabSyncDetails.SuspendLayout();
            this.tabDomain.SuspendLayout();
            this.tabRoot.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnTitle
            // 
            this.btnTitle.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(200, 197, 183);
            this.btnTitle.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(227, 227, 227);
            this.btnTitle.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            this.btnTitle.Size = new System.Drawing.Size(773, 39);
            this.btnTitle.Text = "LDAP: set up directory services preferences";
            // 
            // pnlLdapConfigMain
            // 
            this.pnlLdapConfigMain.Controls.Add(this.splitContainerLdap);
            this.pnlLdapConfigMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlLdapConfigMain.Location = new System.Drawing.Point(0, 0);
            this.pnlLdapConfigMain.Name = "pnlLdapConfigMain";
            this.pnlLdapConfigMain.Padding = new System.Windows.Forms.Padding(0, 40, 0, 0);
            this.pnlLdapConfigMain.Size = new System.Drawing.Size(773, 449);
            this.pnlLdapConfigMain.TabIndex = 3;
            // 
            // splitContainerLdap
            // 
            this.splitContainerLdap.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainerLdap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerLdap.Location = new System.Drawing.Point(0, 40);
            this.splitContainerLdap.Name = "splitContainerLdap";
            // 
            // splitContainerLdap.Panel1
            // 
            this.splitContainerLdap.Panel1.Controls.Add(this.treeViewDomains);
            this.splitContainerLdap.Panel1.Controls.Add(this.pnlActions);
            // 
            // splitContainerLdap.Panel2
            // 
            this.splitContainerLdap.Panel2.Controls.Add(this.tabControlAdConfig);
            this.splitContainerLdap.Size = new System.Drawing.Size(773, 409);
            this.splitContainerLdap.SplitterDistance = 187;
            this.splitContainerLdap.SplitterWidth = 3;
            this.splitContainerLdap.TabIndex = 0;
            // 
            // treeViewDomains
            // 
            this.treeViewDomains.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeViewDomains.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewDomains.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.treeViewDomains.FullRowSelect = true;
            this.treeViewDomains.HideSelection = false;
            this.treeViewDomains.ImageIndex = 0;
            this.treeViewDomains.ImageList = this.imageListDomainTree;
            this.treeViewDomains.Location = new System.Drawing.Point(0, 29);
            this.treeViewDomains.Name = "treeViewDomains";
            treeNode1.ImageKey = "adRoot.png";
            treeNode1.Name = "Node0";
            treeNode1.SelectedImageIndex = 2;
            treeNode1.Text = "LDAP";
            this.treeViewDomains.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode1});
            this.treeViewDomains.SelectedImageIndex = 0;
            this.treeViewDomains.Size = new System.Drawing.Size(185, 378);
            this.treeViewDomains.TabIndex = 2;
            this.treeViewDomains.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeViewDomains_BeforeSelect);
            this.treeViewDomains.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewDomains_AfterSelect);
            this.treeViewDomains.KeyUp += new System.Windows.Forms.KeyEventHandler(this.treeViewDomains_KeyUp);
            // 
            // imageListDomainTree
            // 
            this.imageListDomainTree.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListDomainTree.ImageStream")));
            this.imageListDomainTree.TransparentColor = System.Drawing.Color.Transparent;
            // The resx images are not in the repository: blank placeholders, one per key below.
            this.imageListDomainTree.Images.AddRange(new System.Drawing.Image[] { new System.Drawing.Bitmap(16, 16), new System.Drawing.Bitmap(16, 16), new System.Drawing.Bitmap(16, 16) });
            this.imageListDomainTree.Images.SetKeyName(0, "domain.PNG");
            this.imageListDomainTree.Images.SetKeyName(1, "adSync.PNG");
            this.imageListDomainTree.Images.SetKeyName(2, "adRoot.png");
            // 
            // pnlActions
            // 
            this.pnlActions.Controls.Add(this.toolStrip1);
            this.pnlActions.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlActions.Location = new System.Drawing.Point(0, 0);
            this.pnlActions.Name = "pnlActions";
            this.pnlActions.Size = new System.Drawing.Size(185, 29);
            this.pnlActions.TabIndex = 1;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonAdd,
            this.toolStripButtonDelete});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(185, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripButtonAdd
            // 
            this.toolStripButtonAdd.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonAdd.Image")));
            this.toolStripButtonAdd.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonAdd.Name = "toolStripButtonAdd";
            this.toolStripButtonAdd.Size = new System.Drawing.Size(49, 22);
            this.toolStripButtonAdd.Text = "Add";
            this.toolStripButtonAdd.Click += new System.EventHandler(this.toolStripButtonAdd_Click);
            // 
            // toolStripButtonDelete
            // 
            this.toolStripButtonDelete.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonDelete.Image")));
            this.toolStripButtonDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonDelete.Name = "toolStripButtonDelete";
            this.toolStripButtonDelete.Size = new System.Drawing.Size(60, 22);
            this.toolStripButtonDelete.Text = "Delete";
            this.toolStripButtonDelete.Click += new System.EventHandler(this.toolStripButtonDelete_Click);
            // 
            // tabControlAdConfig
            // 
            this.tabControlAdConfig.Alignment = System.Windows.Forms.TabAlignment.Left;
            this.tabControlAdConfig.Controls.Add(this.tabSyncDetails);
            this.tabControlAdConfig.Controls.Add(this.tabDomain);
            this.tabControlAdConfig.Controls.Add(this.tabRoot);
            this.tabControlAdConfig.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlAdConfig.ItemSize = new System.Drawing.Size(45, 1);
            this.tabControlAdConfig.Location = new System.Drawing.Point(0, 0);
            this.tabControlAdConfig.Margin = new System.Windows.Forms.Padding(0);
            this.tabControlAdConfig.Multiline = true;
            this.tabControlAdConfig.Name = "tabControlAdConfig";
            this.tabControlAdConfig.Padding = new System.Drawing.Point(0, 0);
            this.tabControlAdConfig.SelectedIndex = 0;
            this.tabControlAdConfig.Size = new System.Drawing.Size(581, 407);
            this.tabControlAdConfig.TabIndex = 0;
            // 
            // tabSyncDetails
            // 
            this.tabSyncDetails.Controls.Add(this.ldapSyncControl);
            this.tabSyncDetails.Location = new System.Drawing.Point(5, 4);
            this.tabSyncDetails.Margin = new System.Windows.Forms.Padding(0);
            this.tabSyncDetails.Name = "tabSyncDetails";
            this.tabSyncDetails.Size = new System.Drawing.Size(572, 399);
            this.tabSyncDetails.TabIndex = 0;
            this.tabSyncDetails.UseVisualStyleBackColor = true;
            // 
            // ldapSyncControl
            // 
            this.ldapSyncControl.BackColor = System.Drawing.Color.White;
            this.ldapSyncControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ldapSyncControl.Location = new System.Drawing.Point(0, 0);
            this.ldapSyncControl.Margin = new System.Windows.Forms.Padding(0);
            this.ldapSyncControl.Name = "ldapSyncControl";
            this.ldapSyncControl.Size = new System.Drawing.Size(572, 399);
            this.ldapSyncControl.TabIndex = 0;
            // 
            // tabDomain
            // 
            this.tabDomain.Controls.Add(this.label2);
            this.tabDomain.Controls.Add(this.ldapDomainControl);
            this.tabDomain.Location = new System.Drawing.Point(5, 4);
            this.tabDomain.Name = "tabDomain";
            this.tabDomain.Padding = new System.Windows.Forms.Padding(3);
            this.tabDomain.Size = new System.Drawing.Size(572, 399);
            this.tabDomain.TabIndex = 1;
            this.tabDomain.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.LemonChiffon;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.Green;
            this.label2.Location = new System.Drawing.Point(3, 352);
            this.label2.Name = "label2";
            this.label2.Padding = new System.Windows.Forms.Padding(30, 1, 1, 1);
            this.label2.Size = new System.Drawing.Size(566, 44);
            this.label2.TabIndex = 127;
            this.label2.Text = "Domain Saved Succesfully";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label2.Visible = false;
            // 
            // ldapDomainControl
            // 
            this.ldapDomainControl.BackColor = System.Drawing.Color.White;
            this.ldapDomainControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ldapDomainControl.Location = new System.Drawing.Point(3, 3);
            this.ldapDomainControl.Name = "ldapDomainControl";
            this.ldapDomainControl.Size = new System.Drawing.Size(185, 86);
            this.ldapDomainControl.TabIndex = 0;
            // 
            // tabRoot
            // 
            this.tabRoot.Controls.Add(this.linkLblAddDomainDef);
            this.tabRoot.Controls.Add(this.lblNextTask);
            this.tabRoot.Location = new System.Drawing.Point(5, 4);
            this.tabRoot.Name = "tabRoot";
            this.tabRoot.Size = new System.Drawing.Size(572, 399);
            this.tabRoot.TabIndex = 2;
            this.tabRoot.Text = "tabPage1";
            this.tabRoot.UseVisualStyleBackColor = true;
            // 
            // linkLblAddDomainDef
            // 
            this.linkLblAddDomainDef.AutoSize = true;
            this.linkLblAddDomainDef.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkLblAddDomainDef.Location = new System.Drawing.Point(22, 160);
            this.linkLblAddDomainDef.Name = "linkLblAddDomainDef";
            this.linkLblAddDomainDef.Size = new System.Drawing.Size(161, 16);
            this.linkLblAddDomainDef.TabIndex = 126;
            this.linkLblAddDomainDef.TabStop = true;
            this.linkLblAddDomainDef.Text = "Add Domain Definition  >>";
            this.linkLblAddDomainDef.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLblAddDomainDef_LinkClicked);
            // 
            // lblNextTask
            // 
            this.lblNextTask.AutoSize = true;
            this.lblNextTask.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNextTask.Location = new System.Drawing.Point(22, 25);
            this.lblNextTask.Name = "lblNextTask";
            this.lblNextTask.Size = new System.Drawing.Size(300, 112);
            this.lblNextTask.TabIndex = 125;
            this.lblNextTask.Text = "LDAP synchronization includes two stages: \r\n\r\n1. Define a domain.\r\n\r\n2. Define a syncronization scheme for the domain.\r\n\r\nTo start click :\r\n";
            // 
            // LdapConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pnlLdapConfigMain);
            this.Name = "LdapConfigControl";
            this.Size = new System.Drawing.Size(773, 449);
            this.Title = "LDAP: set up directory services preferences";
            this.Load += new System.EventHandler(this.LdapConfig_Load);
            this.Controls.SetChildIndex(this.pnlLdapConfigMain, 0);
            this.Controls.SetChildIndex(this.btnTitle, 0);
            this.pnlLdapConfigMain.ResumeLayout(false);
            this.splitContainerLdap.Panel1.ResumeLayout(false);
            this.splitContainerLdap.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerLdap)).EndInit();
            this.splitContainerLdap.ResumeLayout(false);
            this.pnlActions.ResumeLayout(false);
            this.pnlActions.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.tabControlAdConfig.ResumeLayout(false);
            this.tabSyncDetails.ResumeLayout(false);
            this.tabDomain.ResumeLayout(false);
            this.tabRoot.ResumeLayout(false);
            this.tabRoot.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel pnlLdapConfigMain;
        private System.Windows.Forms.SplitContainer splitContainerLdap;
        private System.Windows.Forms.TreeView treeViewDomains;
        private System.Windows.Forms.Panel pnlActions;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripButtonAdd;
        private System.Windows.Forms.ToolStripButton toolStripButtonDelete;
        private System.Windows.Forms.ImageList imageListDomainTree;
        private TabControlNoHeaders tabControlAdConfig;
        private System.Windows.Forms.TabPage tabSyncDetails;
        private System.Windows.Forms.TabPage tabDomain;
        private LdapDomainControl ldapDomainControl;
        private LdapSyncControl ldapSyncControl;
        private System.Windows.Forms.TabPage tabRoot;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.LinkLabel linkLblAddDomainDef;
        private System.Windows.Forms.Label lblNextTask;
    }
}
