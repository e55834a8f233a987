/*
 * Edits a list of LDAP domains and their sync definitions through a tree on the left and a detail
 * page on the right. LoadData keeps the caller's list as the original and edits a list of clones;
 * the Load event builds the tree from that working list, and adds, deletes, confirms and cancels
 * change both the tree nodes and the working list so they stay in step. Each domain or sync node
 * holds its object in Tag, and selecting a node shows the matching tab and passes that object and
 * node to LdapDomainControl or LdapSyncControl, whose confirm events write names back onto the
 * node. Changed compares the working list with the original, and SaveConfigAdDomains checks names
 * before the caller reads the result through GetConfigADDomainList.
 */
using SeltaNo.Shared;
using BravaTia.Shared.VO.LDAP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BravaTia.Server.Controls.LDAP
{
    public partial class LdapConfigControl : BasePanel
    {
        #region Private enum

        /// <summary>
        /// Indexes into imageListDomainTree, in the same order as the keys set in the designer:
        /// domain, sync, root.
        /// </summary>
        protected enum ConfigTreeImages
        {
            Domain = 0,
            Sync = 1,
            Root = 2
        }
        #endregion

        #region Private attributes
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(LdapConfigControl));
        /// <summary>
        /// InitializeDomainTree clears and re-adds this same node rather than making a new one, so
        /// the reference comparisons against _rootNode in the handlers keep working after a
        /// rebuild.
        /// </summary>
        private readonly TreeNode _rootNode = new TreeNode("LDAP");
        /// <summary>
        /// The list passed to LoadData, kept for Changed; it is null until LoadData runs.
        /// </summary>
        private IList<LdapDomain> _originalConfigLdapDomainList;
        /// <summary>
        /// Starts empty so the tree can be built even if LoadData has not run; LoadData replaces it
        /// with a list of clones.
        /// </summary>
        private IList<LdapDomain> _workingConfigLdapDomainList;
        /// <summary>
        /// True only while LdapConfig_Load builds the tree, so the selection made there skips the
        /// save prompt in treeViewDomains_BeforeSelect.
        /// </summary>
        private bool _starting;
        #endregion

        #region Public properties
        // Sets whether the LDAP feature is licensed...
        // Used to enable/disable the configuration screens
        public bool IsLDAPLicensed
        {
            get;
            set;
        }
        #endregion

        public LdapConfigControl()
        {
            _workingConfigLdapDomainList = new List<LdapDomain>();
            InitializeComponent();

            // Subscribed after InitializeComponent because the child controls exist only from that
            // point.
            ldapDomainControl.DomainConfirm += ldapDomainControl_DomainConfirm;
            ldapDomainControl.DomainCancel += ldapDomainControl_DomainCancel;
            ldapDomainControl.AddSyncDef += ldapDomainControl_AddSyncDef;

            ldapSyncControl.SyncConfirm += ldapSyncControl_SyncConfirm;
            ldapSyncControl.SyncCancel += ldapSyncControl_SyncCancel;
        }

        #region Domain control events
        /// <summary>
        /// While the domain page is shown the selected node is that domain, so the add handler
        /// creates a new sync definition under it.
        /// </summary>
        private void ldapDomainControl_AddSyncDef()
        {
            toolStripButtonAdd_Click(this, new EventArgs());
        }

        private void ldapSyncControl_SyncCancel()
        {
            treeViewDomains.BeginUpdate();
            // Empty text marks a node created by Add and never confirmed with a name; cancelling
            // it removes it rather than just discarding edits.
            if (treeViewDomains.SelectedNode.Text.Equals(""))
            {
                var ldapDomain = ((LdapDomain)treeViewDomains.SelectedNode.Parent.Tag);

                // Removes every unnamed sync definition on the domain, not only the one for this
                // node; ToList takes a snapshot so the collection is not changed while being
                // enumerated.
                var context = ldapDomain.SyncDefinitions.Where(sync=>string.IsNullOrEmpty(sync.Name)).ToList();
                if (context.Count>0)
                { 
                    foreach (var ldapSyncDefinition in context)
                    {
                        ldapDomain.SyncDefinitions.Remove(ldapSyncDefinition);
                    }
                }
                // Taken before removal, because a removed node no longer has a parent to select.
                var parentNode = treeViewDomains.SelectedNode.Parent;
                treeViewDomains.Nodes.Remove(treeViewDomains.SelectedNode);
                 
                treeViewDomains.SelectedNode = parentNode;
            }
            treeViewDomains.EndUpdate();
        }

        /// <summary>
        /// Replaces the node's Tag with the object handed back by the sync page and shows its name
        /// on the node.
        /// </summary>
        private void ldapSyncControl_SyncConfirm(LdapSyncDefinition updateSync, TreeNode treeNode)
        {
            if (updateSync != null && treeNode != null)
            {
                treeViewDomains.BeginUpdate();

                treeNode.Tag = updateSync;
                treeNode.Text = updateSync.Name;
                treeNode.ToolTipText = updateSync.Name;

                treeViewDomains.EndUpdate();
            }
        }

        private void ldapDomainControl_DomainCancel()
        {
            treeViewDomains.BeginUpdate();
            // Same empty-text rule as for sync nodes: an unconfirmed domain is dropped from the
            // working list and the tree, and selecting the root brings back the start page.
            if (treeViewDomains.SelectedNode.Text.Equals(""))
            {
                _workingConfigLdapDomainList.Remove(treeViewDomains.SelectedNode.Tag as LdapDomain);
                treeViewDomains.Nodes.Remove(treeViewDomains.SelectedNode);
                treeViewDomains.SelectedNode = _rootNode;
            }

            treeViewDomains.EndUpdate();
        }

        private void ldapDomainControl_DomainConfirm(LdapDomain updateDomain, TreeNode treeNode)
        {
            if (updateDomain != null && treeNode != null)
            {
                // Both values are read before the node text is overwritten below.
                var isChangedName=treeNode.Text!= updateDomain.DomainName;
                var oldDomainValue = treeNode.Text;

                treeViewDomains.BeginUpdate();

                treeNode.Tag = updateDomain;
                treeNode.Text = updateDomain.DomainName;
                treeNode.ToolTipText = updateDomain.DomainName;

                treeViewDomains.EndUpdate();
                // A rename rewrites every occurrence of the old name in each sync StartNodePath;
                // for example renaming corp to corp2 turns each corp in a path into corp2. An
                // empty old name is skipped, since string.Replace throws on an empty search value.
                if(isChangedName && !string.IsNullOrEmpty(oldDomainValue))
                    if (updateDomain.SyncDefinitions!=null)
                        foreach (var sync in updateDomain.SyncDefinitions)
                        {
                            if (sync.StartNodePath != null)
                            {
                                sync.StartNodePath = sync.StartNodePath.Replace(oldDomainValue, updateDomain.DomainName);
                            }
                        }
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the whole tree from the working list; called on Load and by RefreshDomainTree.
        /// </summary>
        private void InitializeDomainTree()
        {
            treeViewDomains.BeginUpdate();
            // Also removes the node placed by the designer, leaving _rootNode as the only
            // top-level node.
            treeViewDomains.Nodes.Clear();
            _rootNode.Nodes.Clear();
            _rootNode.ImageIndex = (int)ConfigTreeImages.Root;
            _rootNode.SelectedImageIndex = (int)ConfigTreeImages.Root;
            _rootNode.StateImageIndex = (int)ConfigTreeImages.Root;
            treeViewDomains.Nodes.Add(_rootNode);

            foreach (var AdDomain in _workingConfigLdapDomainList)
            {
                AddDomainNode(AdDomain);
            }

            // Selecting fires AfterSelect, which shows the first domain's page or, with no
            // domains, the start page.
            treeViewDomains.SelectedNode = _rootNode.FirstNode ?? _rootNode;
            treeViewDomains.EndUpdate();
        }

        #region BasePanel members
        /// <summary>
        /// Set difference in both directions using LdapDomainComparer, so only additions, removals
        /// or differences the comparer sees count; order does not. If the original list is null,
        /// Except throws, the error is logged and the result is false.
        /// </summary>
        public bool Changed
        {
            get
            {
                bool changed = false;
                try
                {
                    if(_workingConfigLdapDomainList.Except(_originalConfigLdapDomainList, new LdapDomainComparer()).Any() 
                        || _originalConfigLdapDomainList.Except(_workingConfigLdapDomainList, new LdapDomainComparer()).Any())
                    {
                        changed = true;
                    }
                }
                catch (Exception exc)
                {
                    _logger.Error("Error getting Changed value", exc);
                }
                return changed;
            }
        }
        #endregion

        internal void LoadData(IList<LdapDomain> configDomainList)
        {
            // IsLDAPLicensed must be set before this call to take effect here.
            Enabled = IsLDAPLicensed;

            _originalConfigLdapDomainList = configDomainList;
            // Does not rebuild the tree; RefreshDomainTree does that when the control is already
            // loaded.
            cloneDomainList(_originalConfigLdapDomainList, ref _workingConfigLdapDomainList);
        }

        /// <summary>
        /// ref is needed because a new list is assigned to dest, not filled in place.
        /// </summary>
        private void cloneDomainList(IList<LdapDomain> source, ref IList<LdapDomain> dest)
        {
            dest = source.Select(item => (LdapDomain)item.Clone()).ToList();
        }

        #region Tree Handlers

        /// <summary>
        /// Adds the domain under the root with one child per sync definition; SyncDefinitions is
        /// enumerated without a null check, so it must not be null here.
        /// </summary>
        private TreeNode AddDomainNode(LdapDomain domain)
        {
            var new_node = _rootNode.Nodes.Add(domain.DomainName);
            new_node.Tag = domain;
            new_node.ImageIndex = (int)ConfigTreeImages.Domain;
            new_node.SelectedImageIndex = new_node.ImageIndex;
            new_node.ToolTipText = domain.DomainName;

            foreach (var sync in domain.SyncDefinitions)
            {
                AddSyncNode(new_node, sync);
            }
            return new_node;
        }

        private TreeNode AddSyncNode(TreeNode node, LdapSyncDefinition sync)
        {
            var new_node = node.Nodes.Add(sync.Name);
            new_node.ImageIndex = (int)ConfigTreeImages.Sync;
            new_node.SelectedImageIndex = new_node.ImageIndex;
            new_node.Tag = sync;
            return new_node;
        }
        
        /// <summary>
        /// Adds to both the working list and the tree; AddDomainNode alone is used when the list
        /// already holds the domain.
        /// </summary>
        private TreeNode AddDomain(LdapDomain domain)
        {
            _workingConfigLdapDomainList.Add(domain);
            return AddDomainNode(domain);
        }
       
        #endregion

        #region Save config

        /// <summary>
        /// Checks run in order and the first failure shows a warning and returns false: duplicate
        /// domain names, duplicate sync names, then unnamed sync definitions. Only after all pass
        /// is the open page confirmed.
        /// </summary>
        internal bool SaveConfigAdDomains()
        {
            var retVal = true;

            // Pushes pending sync edits into the model first so the checks below see them; its
            // result is ignored here.
            ldapSyncControl.Confirm();

            var DuplicatedDomain = LoadDuplicatedDomain();
            if (!DuplicatedDomain.IsNullOrEmpty())
            {
                MessageBox.Show(string.Concat("The LDAP Synchronization Domain should be unique.", Environment.NewLine, 
                    "Please fix apply again:",Environment.NewLine,string.Join(Environment.NewLine, DuplicatedDomain))
                    , "Duplicate name value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            DuplicatedDomain = LoadDuplicatedSyncDefs();
            if (!DuplicatedDomain.IsNullOrEmpty())
            {
                MessageBox.Show(string.Concat("The LDAP Synchronization definition should be unique.", Environment.NewLine,
                    "Please fix apply again:", Environment.NewLine, string.Join(Environment.NewLine, DuplicatedDomain))
                    , "Duplicate name value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var NoNameSyncDef = FindDomainWithEmptySyncDefinitions();
            if (!NoNameSyncDef.IsNullOrEmpty())
            {
                MessageBox.Show(string.Concat("The LDAP Synchronization definition name should not be empty.", Environment.NewLine,
                    "Please fix Syncronization Definition in domain ", string.Join(Environment.NewLine, NoNameSyncDef.Select(d => d.DomainName)), " ")
                    , "Empty name value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Only the sync page's confirm result decides the return value; the domain page's
            // result is not used.
            if (tabControlAdConfig.SelectedTab == tabSyncDetails)
            {
                retVal = ldapSyncControl.Confirm();
            }
            else if (tabControlAdConfig.SelectedTab == tabDomain)
            {
                ldapDomainControl.Confirm();
            }
            return retVal;
         }

        /// <summary>
        /// Names are trimmed before grouping, so "corp" and "corp " collide; the message shows the
        /// first domain's untrimmed name. Null names group together too.
        /// </summary>
        private IList<string> LoadDuplicatedDomain()
        {
            return _workingConfigLdapDomainList.GroupBy(d => d.DomainName?.Trim())
                            .Where(c => c.Count() > 1)
                            .Select(d => "Domain: " + d.First().DomainName).ToArray();
        }

        /// <summary>
        /// Whitespace-only names count as empty.
        /// </summary>
        private IList<LdapDomain> FindDomainWithEmptySyncDefinitions()
        {
            return _workingConfigLdapDomainList.Where(d => d.SyncDefinitions.Any(sd => string.IsNullOrWhiteSpace(sd.Name))).ToList();
        }
        /// <summary>
        /// Sync names are compared across all domains, not per domain: two domains each with a sync
        /// named daily give "sync defs: daily". Two sync definitions with names of empty string are
        /// reported here as duplicates before the empty-name check is reached.
        /// </summary>
        private IList<string> LoadDuplicatedSyncDefs()
        {
            return _workingConfigLdapDomainList.SelectMany(d => d.SyncDefinitions).Select(d => d.Name?.Trim())
                            .GroupBy(d => d).Where(c => c.Count() > 1)
                            .Select(d => "sync defs: " + d.First()).ToArray();
        }

        #endregion

        /// <summary>
        /// Returns the live working list itself, so later edits in this control show up in what the
        /// caller holds.
        /// </summary>
        internal IList<LdapDomain> GetConfigADDomainList()
        {
            return _workingConfigLdapDomainList;
        }

        #region Event Handlers

        /// <summary>
        /// Guard keeps the initial selection from prompting to save.
        /// </summary>
        private void LdapConfig_Load(object sender, EventArgs e)
        {
            _starting = true;
            LoadLdapConfiguration();
            _starting = false;
        }

        private void LoadLdapConfiguration()
        {
            InitializeDomainTree();
        }

        /// <summary>
        /// Prompts before leaving a node whose page has unconfirmed edits: Yes confirms, and for a
        /// sync definition stays on the node if confirm fails; No discards sync edits; Cancel keeps
        /// the current selection. For a domain, No leaves the page unconfirmed and Yes ignores the
        /// confirm result.
        /// </summary>
        private void treeViewDomains_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            if (!_starting)
            {
                var warning = "Do you want to save your changes before leaving to another tab?";

                if (treeViewDomains.SelectedNode != null)
                {
                    if (treeViewDomains.SelectedNode.Tag is LdapSyncDefinition)
                    {
                        if (ldapSyncControl.Changed())
                        {
                            var result = MessageBox.Show(warning, "Edit warning", MessageBoxButtons.YesNoCancel,
                                MessageBoxIcon.Question);

                            switch (result)
                            {
                                case DialogResult.Yes:
                                    if (!ldapSyncControl.Confirm())
                                        e.Cancel = true;
                                    break;
                                case DialogResult.No:
                                    ldapSyncControl.Cancel();
                                    break;
                                case DialogResult.Cancel:
                                    e.Cancel = true;
                                    break;
                            }
                        }
                    }
                    else if (treeViewDomains.SelectedNode.Tag is LdapDomain)
                    {
                        // No Changes? get out of here!
                        if (ldapDomainControl.Changed())
                        {
                            var result = MessageBox.Show(warning, "Edit warning", MessageBoxButtons.YesNoCancel,
                                MessageBoxIcon.Question);

                            switch (result)
                            {
                                case DialogResult.Yes:
                                    ldapDomainControl.Confirm();
                                    break;
                                case DialogResult.Cancel:
                                    e.Cancel = true;
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toolbar state is set before the detail page is shown.
        /// </summary>
        private void treeViewDomains_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowToolStripAction(e.Node);
            ShowNodeDetails(e.Node);
        }

        /// <summary>
        /// Root allows only Add (a domain), a domain allows Add (a sync) and Delete, a sync allows
        /// only Delete; any other Tag leaves the buttons as they were.
        /// </summary>
        private void ShowToolStripAction(TreeNode treeNode)
        {
            if (treeNode.Equals(_rootNode))
            {
                toolStripButtonDelete.Enabled = false;
                toolStripButtonAdd.Enabled = true;
                return;
            }

            object treeObject = treeNode.Tag;

            if (treeObject is LdapDomain)
            {
                toolStripButtonDelete.Enabled = true;
                toolStripButtonAdd.Enabled = true;
            }
            else if (treeObject is LdapSyncDefinition)
            {
                toolStripButtonDelete.Enabled = true;
                toolStripButtonAdd.Enabled = false;
            }
        }

        /// <summary>
        /// The root's Tag is null, so after showing the start page the type checks below do
        /// nothing. A domain page is filled before its tab is shown; a sync page gets its parent
        /// domain and the license flag as well.
        /// </summary>
        private void ShowNodeDetails(TreeNode treeNode)
        {
            if (treeNode.Equals(_rootNode))
            {
                tabControlAdConfig.SelectedTab = tabRoot;
            }

            object treeObject = treeNode.Tag;

            if (treeObject is LdapDomain)
            {
                ldapDomainControl.Init(((LdapDomain)treeObject), treeNode);
                tabControlAdConfig.SelectedTab = tabDomain;
            }
            else if (treeObject is LdapSyncDefinition)
            {
                tabControlAdConfig.SelectedTab = tabSyncDetails;
                ldapSyncControl.Init(((LdapSyncDefinition)treeObject), ((LdapDomain)treeNode.Parent.Tag), IsLDAPLicensed, treeNode);
            }
        }

        /// <summary>
        /// On the root this adds a new domain to the list and tree; on a domain it adds a sync
        /// node; on a sync node it does nothing.
        /// </summary>
        private void toolStripButtonAdd_Click(object sender, EventArgs e)
        {
            TreeNode selectedNode = treeViewDomains.SelectedNode;

            if (selectedNode.Equals(_rootNode))
            {
                var newLdapDomain = new LdapDomain();

                TreeNode domainNode = AddDomain(newLdapDomain);

                treeViewDomains.SelectedNode = domainNode;

                return;
            }

            object dt = selectedNode.Tag;

            if (dt is LdapDomain)
            {
                var newSyncDefinition = new LdapSyncDefinition();

                TreeNode syncNode = AddSyncNode(selectedNode, newSyncDefinition);

                // Selecting fires BeforeSelect and AfterSelect, so the sync page is filled before
                // the new definition is added to the domain's list on the next line.
                treeViewDomains.SelectedNode = syncNode;

                ((LdapDomain)dt).SyncDefinitions.Add(newSyncDefinition);
            }
        }

        private void toolStripButtonDelete_Click(object sender, EventArgs e)
        {
            DeleteSelectedNode();
        }

        /// <summary>
        /// The model object is removed first, and the node is removed only when that removal
        /// reports success, so a declined prompt leaves both untouched.
        /// </summary>
        private void DeleteSelectedNode()
        {
            TreeNode selectedNode = treeViewDomains.SelectedNode;

            if (!selectedNode.Equals(_rootNode))
            {
                object dt = selectedNode.Tag;
                bool bRemoved = false;

                if (dt is LdapDomain)  // domain is selected
                {
                    var sMsg = string.Empty;
                     
                    if (((LdapDomain)dt).SyncDefinitions != null && ((LdapDomain)dt).SyncDefinitions.Count > 0)
                    {
                        sMsg = "The domain you asked to delete contains sync definitions,";
                        sMsg += Environment.NewLine;
                    }
                    sMsg += "Are you sure you want to delete?";
                    

                    if (MessageBox.Show(sMsg, "Delete domain",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // The domain and its sync definitions leave the working list together,
                        // which Changed then reports.
                        bRemoved = _workingConfigLdapDomainList.Remove((LdapDomain)dt);
                    }
                }
                else if (dt is LdapSyncDefinition)  // sync is selected
                {
                    if (MessageBox.Show("Are you sure you want to delete?", "Delete sync definition",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // The parent node's Tag is the owning domain, whose list holds this
                        // definition.
                        bRemoved = ((LdapDomain)selectedNode.Parent.Tag).SyncDefinitions.Remove((LdapSyncDefinition)dt);
                    }
                }

                if (bRemoved)
                {
                    try
                    {
                        treeViewDomains.BeginUpdate();
                        treeViewDomains.Nodes.Remove(selectedNode);
                        treeViewDomains.EndUpdate();
                    }
                    catch { }
                }
            }
        }

        private void treeViewDomains_KeyUp(object sender, KeyEventArgs e)
        {
            // Delete the selected node
            if (e.KeyCode == Keys.Delete)
            {
                // The toolbar path calls DeleteSelectedNode directly; this check covers a key
                // press with nothing selected.
                if (treeViewDomains.SelectedNode != null)
                {
                    DeleteSelectedNode();
                }
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds from the current working list; _starting is not set here, so the selection made
        /// during the rebuild goes through the save prompt in BeforeSelect.
        /// </summary>
        internal void RefreshDomainTree()
        {
            LoadLdapConfiguration();
        }

        /// <summary>
        /// The link sits on the start page, shown only while the root is selected, so this adds a
        /// new domain.
        /// </summary>
        private void linkLblAddDomainDef_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            toolStripButtonAdd_Click(this, new EventArgs());
        }
    }
}
