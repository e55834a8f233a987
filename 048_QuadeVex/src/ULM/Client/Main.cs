/*
 * Lists the recently closed processes kept in a static dictionary shared by every Main window and
 * by the tray context, and lets the user relaunch or clear them. The tray context adds entries and
 * calls FillListView on an open window, and each new window fills its list in its constructor. A
 * zero-width fourth column carries each row's ID, which Invoke uses to find the record.
 * InvokeClosedProcess starts the executable again with its document.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using QuadeVex.ULM.Client.VO;
using log4net;

namespace QuadeVex.ULM.Client
{
    public partial class Main : System.Windows.Forms.Form
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Main));
        
        // Contain all the recently closed process
        private static Dictionary<int, ClosedProcess> _recentlyClosedProcesses = new Dictionary<int, ClosedProcess>();
        /// <summary>
        /// The dictionary is static and outlives any window, so a new window shows every entry
        /// recorded since startup.
        /// </summary>
        public Main()
        {
            InitializeComponent();
            FillListView();
        }
        //-------------------------------------------------------

        #region -------------------- Event Handlers --------------------
        //-------------------------------------------------------
        protected override void OnResize(EventArgs e)
        {
            listViewEvents.Width = this.Width - 18;
            listViewEvents.Height = this.Height - 93;

            btnInvoke.Top = this.Height - 72;
            btnClear.Top = this.Height - 72;

            // The Document column takes the width left over; a 492-pixel list gives 492 - 100 -
            // 120 - 4 = 268.
            listViewEvents.Columns[1].Width = listViewEvents.Width - listViewEvents.Columns[0].Width - listViewEvents.Columns[2].Width - 4;

            base.OnResize(e);
        }
        //-------------------------------------------------------

        //-------------------------------------------------------
        public void FillListView()
        {
            // Both buttons stay disabled unless the dictionary holds at least one entry.
            btnInvoke.Enabled = false;
            btnClear.Enabled = false;

            listViewEvents.Items.Clear();
            if (_recentlyClosedProcesses != null)
            {
                foreach (ClosedProcess p in _recentlyClosedProcesses.Values)
                {
                    ListViewItem lst = new ListViewItem();
                    string executable = Path.GetFileName(p.ProcessPath);
                    lst.Text = executable;
                    lst.SubItems.Add(p.DocumentPath);
                    lst.SubItems.Add(p.CloseTime.ToString("G"));
                    // The fourth, zero-width column holds the ID that btnInvoke_Click reads back.
                    lst.SubItems.Add(p.ID.ToString());
                    // Each row is inserted at the top, so rows appear in reverse of the
                    // dictionary's enumeration order.
                    listViewEvents.Items.Insert(0, lst);
                }

                btnClear.Enabled = btnInvoke.Enabled = _recentlyClosedProcesses.Count > 0;
            }
        }
        //-------------------------------------------------------

        //-------------------------------------------------------
        public static Dictionary<int, ClosedProcess> RecentlyClosedProjects
        {
            get { return _recentlyClosedProcesses; }

        }
        //-------------------------------------------------------

        //-------------------------------------------------------
        private void btnClear_Click(object sender, EventArgs e)
        {
            // This empties the shared store itself, not only this view, so the tray context sees
            // it empty too.
            _recentlyClosedProcesses.Clear();
            FillListView();
        }
        //-------------------------------------------------------

        //-------------------------------------------------------
        private void btnInvoke_Click(object sender, EventArgs e)
        {
            ListView.SelectedIndexCollection selectedItemIndexes = listViewEvents.SelectedIndices;

            for (int i = 0; i < selectedItemIndexes.Count; i++)
            {
                // Rows are mapped back through the hidden ID, so each selected row relaunches its
                // own record.
                int _processID = Convert.ToInt32(listViewEvents.Items[selectedItemIndexes[i]].SubItems[3].Text);
                InvokeClosedProcess(_recentlyClosedProcesses[_processID]);
            }
        }
        //-------------------------------------------------------
        #endregion -------------------- Event Handlers --------------------

        public static void InvokeClosedProcess(ClosedProcess p)
        {
            Process exe = new Process();
            exe.StartInfo.FileName = p.ProcessPath;
            // The document is passed only when it is not blank and not a .tmp file; the quotes
            // keep a path containing spaces as one argument.
            if (p.DocumentPath != "" && Path.GetExtension(p.DocumentPath).ToLower() != ".tmp")
            {
                exe.StartInfo.Arguments = "\"" + p.DocumentPath + "\"";
            }

            exe.Start();
        }
    }
}
