/*
 * Lets the user pick a directory container and returns its LDAP URL. The owner calls Init with the
 * current start node, ShowProgress while loading, FillTree with the tree it read, and then
 * HideProgress. IsFilled lets the owner skip a reload for the same domain object. The Refresh
 * button only raises OnRefresh, so reloading is left to whoever subscribes.
 */
using BravaTia.Shared.VO.LDAP;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravaTia.Server.Controls.LDAP
{
    /// <summary>
    /// Picks the start node of a sync definition from the directory's container tree. The caller loads the
    /// tree (on Shown and on OnRefresh) and hands it to FillTree; OK returns the chosen node's LDAP URL.
    /// </summary>
    public class LdapBrowser : Form
    {
        private TreeView treeView;
        private ProgressBar progressBar;
        /// <summary>
        /// Holds the domain whose tree is currently shown. It is compared by reference, so an equal
        /// but separate domain object counts as not filled.
        /// </summary>
        private LdapDomain _filledDomain;

        public event EventHandler OnRefresh;

        public string StartNodePath { get; private set; }

        public LdapBrowser()
        {
            InitializeComponent();
        }

        public void Init(string startNode)
        {
            StartNodePath = startNode;
        }

        public bool IsFilled(LdapDomain domain)
        {
            // This is false before the first FillTree and after ClearTree. FillTree always adds a
            // root node, so it becomes true once a fill has finished.
            return ReferenceEquals(_filledDomain, domain) && treeView.Nodes.Count > 0;
        }

        public void ShowProgress()
        {
            treeView.Enabled = false;
            progressBar.Visible = true;
        }

        public void HideProgress()
        {
            progressBar.Visible = false;
            treeView.Enabled = true;
        }

        /// <summary>
        /// Reads the containers below root on a worker thread (each level is a directory query), then shows them.
        /// </summary>
        public async Task FillTree(LdapDomain domain, SeltaNo.Shared.Ldap.TreeNode root)
        {
            // The whole recursive walk finishes before the TreeView is touched, so the old tree
            // stays visible until the new one is ready. No ConfigureAwait(false) is used, so the
            // lines below resume on the calling context, which must be the UI thread.
            TreeNode uiRoot = await Task.Run(() => BuildNode(root));
            treeView.Nodes.Clear();
            treeView.Nodes.Add(uiRoot);
            uiRoot.Expand();
            // This is set only after the nodes are in place, so IsFilled never reports a
            // half-built tree.
            _filledDomain = domain;
        }

        public void ClearTree()
        {
            treeView.Nodes.Clear();
            _filledDomain = null;
        }

        private static TreeNode BuildNode(SeltaNo.Shared.Ldap.TreeNode node)
        {
            // The Tag carries the node's URL; btnOK_Click reads it back as the start node path.
            TreeNode uiNode = new TreeNode(node.Name) { Tag = node.Url };
            foreach (var child in node.GetChildrenContainers())
            {
                uiNode.Nodes.Add(BuildNode(child));
            }
            return uiNode;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // With nothing selected, OK keeps the path given to Init, so confirming without a
            // click returns the previous start node.
            if (treeView.SelectedNode != null)
            {
                StartNodePath = (string)treeView.SelectedNode.Tag;
            }
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            treeView = new TreeView { Location = new Point(10, 10), Size = new Size(410, 380), HideSelection = false };
            progressBar = new ProgressBar { Location = new Point(30, 90), Size = new Size(370, 23), Style = ProgressBarStyle.Marquee, Visible = false };
            Button btnRefresh = new Button { Text = "Refresh", Location = new Point(10, 400), Size = new Size(75, 23) };
            btnRefresh.Click += (s, e) => OnRefresh?.Invoke(this, EventArgs.Empty);
            Button btnOK = new Button { Text = "OK", Location = new Point(265, 400), Size = new Size(75, 23) };
            btnOK.Click += btnOK_Click;
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(345, 400), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { progressBar, treeView, btnRefresh, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(430, 433);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Select start node";
        }
    }
}
