/*
 * Shows a tree of HierarchyObject items in a tree view and has a marquee progress bar for a busy
 * state. ShowProgress and HideProgress only swap the bar's visibility and the tree's Enabled
 * state, so they can wrap a rebuild. BuildPreviewTree clears the tree, converts items recursively
 * and expands everything.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using BravaTia.Shared.VO.LDAP;

namespace BravaTia.Server.Controls.LDAP
{
    public partial class PreviewForm : Form
    {
        /// <summary>
        /// True once the form is disposed or merely hidden.
        /// </summary>
        internal bool IsClosed => IsDisposed || !Visible;

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PreviewForm()
        {
            InitializeComponent();
            progressBar1.Visible = false;
        }

        internal void ShowProgress()
        {                     
            treeView.Enabled = false;
            progressBar1.Visible = true;
        }

        internal void HideProgress()
        {
            progressBar1.Visible = false;
            treeView.Enabled = true;
        }

        /// <summary>
        /// Returns true only when the whole tree was built. On any exception the error is logged
        /// and false is returned. Nodes added before the failure stay, because the tree is cleared
        /// first and filled one top-level item at a time.
        /// </summary>
        internal bool BuildPreviewTree(IEnumerable<HierarchyObject> ldapTree)
        {
            try
            {
                InitUiTree(ldapTree);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Error($"Error initializing preview", ex);
            }

            return false;
        }
      
        private void InitUiTree(IEnumerable<HierarchyObject> tree)
        {
            treeView.Nodes.Clear();
            
            foreach (var node in tree)
            {
                var newNode = BuildTreeNode(node);
                treeView.Nodes.Add(newNode);
            }

            treeView.ExpandAll();
        }

        /// <summary>
        /// Copies one item and, depth first, all its descendants into a new node whose text is the
        /// item's Name; the caller attaches the result.
        /// </summary>
        private static TreeNode BuildTreeNode(HierarchyObject root)
        {
            var newUiRoot = new TreeNode(root.Name);
        
            foreach (var c in root.Children)
            {
                var newUiChild = BuildTreeNode(c);
                newUiRoot.Nodes.Add(newUiChild);
            }
        
            return newUiRoot;
        }

        private void btnClose_Click(object sender, System.EventArgs e)
        {
            Close();
        }
    }
}
