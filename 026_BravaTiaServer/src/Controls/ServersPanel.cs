/*
 * Edits the license-server list. Each top-level tree node's Tag holds one server configuration,
 * and each child node shows one "port@host" entry. Selecting a node runs
 * treeViewServers_AfterSelect, which copies that server into the right-hand controls while
 * _inTreeViewServersAfterSelect is set, so the change handlers it fires don't mark the server
 * modified. Each control handler writes into the Tag of the selected top-level node and sets
 * _changed. Host-grid edits are rebuilt into LMHosts and the child nodes by UpdateHostsInTreeView.
 * LoadData fills the tree; GetConfigServers and DeletedServers hand the edited and removed servers
 * back. The Test button builds a plugin for the selected type and runs it against the selected
 * server.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Server.DAL;
using BravaTia.Server.ProcessOutput;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.Server.Controls
{
    public partial class ServersPanel : BasePanel
    {
        #region private members

        /// <summary>
        /// Removed servers that already exist outside this panel (saved ID or a configuration
        /// request). They are marked Enabled '2' in btnRemove_Click, exposed through DeletedServers
        /// and emptied by LoadData. Unsaved new servers are simply dropped from the tree instead.
        /// </summary>
        private List<LicenseServerConfiguration> _removedServers = new List<LicenseServerConfiguration>();

        /// <summary>
        /// License manager types for which the triad/HAL checkbox is hidden, both on selection and
        /// on a type change in the combo box.
        /// </summary>
        private string[] _disabledTriadLMs = new string[] { "AdobeCloud", "AutodeskCloud", "ArcGIS Online", "Altium", "FlexNet Embedded", "Office365Cloud" };
        /// <summary>
        /// Types whose "Use Broker" box is disabled by EnableRemoteSampling. Except for the App
        /// Manager type on selection, the box is also forced unchecked, which stores
        /// ServerSideSampling '1'.
        /// </summary>
        private string[] _serverSideSamplingLMs = new string[] { "AdobeCloud", "AutodeskCloud", "ArcGIS Online", "Altium", "FlexNet Embedded", "HASP", "Nvidia", "Office365Cloud", LicenseServerTypeAppManager };
        /// <summary>
        /// Types that show the vendor-name label and text box. ShowVendor loads the stored
        /// VendorName into the box.
        /// </summary>
        private string[] _vendorInConfigLMs = new string[] { "RMS", "FlexNet Embedded" };

        #endregion

        // Note that we are initializing this objec here since there might be a chance that the user will try to add
        // a new server even before loading the data. We handle this in this way to avoid handling NULL pointers all the time.

        #region private methods

        private void btnHelpLicenseManagerHost_Click(object sender, EventArgs e)
        {
            // Help buttons pass a tip key and the anchor button to the tip form owned by the
            // ConfigurationForm singleton. The key strings are opaque here and must match the keys
            // that form knows.
            ConfigurationForm.Instance._tipForm.ShowToolTip("2", btnHelpLicenseManagerHost);
        }

        private void btnHelpCheckLM_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("4", btnHelpCheckLM);
        }

        private void btnHelpServerSideSampling_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("75", btnHelpServerSideSampling);
        }

        #region row validation

        /// <summary>
        /// Row validation runs here when the grid leaves a row. The same check also runs after a
        /// credential change and on every keystroke in a grid editor.
        /// </summary>
        private void dataGridViewHosts_RowValidating(object sender, DataGridViewCellCancelEventArgs e)
        {
            CheckRowValidation(e);
        }

        /// <summary>
        /// Sets e.Cancel to keep the grid on an invalid row. It first re-enables the save buttons
        /// and Remove and refreshes the port-count warning, which decides the Add button. On a
        /// cancel the last block turns those buttons off again, so the user can't save or switch
        /// servers while a row is invalid.
        /// </summary>
        private void CheckRowValidation(DataGridViewCellCancelEventArgs e)
        {
            configurationForm.SetControlButtonsMode(true);
            btnRemove.Enabled = true;

            SetPortsExceededWarningText();

            // While a selection is being loaded, the grid is cleared and refilled from the model.
            // Validating those programmatic rows could cancel and block the switch, so all checks
            // are skipped.
            if (_inTreeViewServersAfterSelect)
            {
                return;
            }

            DataGridViewCell currentCell = dataGridViewHosts.CurrentCell;
            // Uses EditedFormattedValue so that text still in the cell editor is checked, not the
            // last committed value. ValidatePortValue shows its own message and disables the
            // buttons.
            if (currentCell != null && currentCell.OwningColumn.Name == ColumnPort.Name)
            {
                if (!ValidatePortValue(currentCell.EditedFormattedValue))
                {
                    e.Cancel = true;
                    return;
                }
            }

            DataGridViewRow currentRow = dataGridViewHosts.CurrentRow;
            if (currentRow == null)
            {
                return;
            }

            try
            {
                // The empty new-row line isn't validated, so an untouched blank line at the bottom
                // never blocks leaving the grid.
                if (!currentRow.IsNewRow)
                {
                    // Host and port must both be non-blank after trimming; for example a host of "
                    // " fails. No other check runs then, so only this message shows.
                    if (currentRow.Cells[ColumnHostName.Name].EditedFormattedValue == null ||
                        currentRow.Cells[ColumnHostName.Name].EditedFormattedValue.ToString().Trim() == string.Empty ||
                       currentRow.Cells[ColumnPort.Name].EditedFormattedValue == null ||
                       currentRow.Cells[ColumnPort.Name].EditedFormattedValue.ToString().Trim() == string.Empty)
                    {
                        CancelAndSetLabelError(e, "Please fill server/port details");
                    }
                    else
                    {
                        // Cloud-style types keep credentials in the Password cell's Tag, as a
                        // string made by UserPassword.Encrypt in the cell-click handler. The
                        // cell's Value only shows "Set" or "Change", so the Tag is what gets
                        // checked.
                        if (_selectedServer.LicenseManagerType == "Altium" || _selectedServer.LicenseManagerType == "ArcGIS Online" ||
                            _selectedServer.LicenseManagerType == "AutodeskCloud" || _selectedServer.LicenseManagerType == "AdobeCloud" ||
                            _selectedServer.LicenseManagerType == "Office365Cloud")
                        {
                            if (currentRow.Cells["Password"].Tag == null || string.IsNullOrWhiteSpace(currentRow.Cells["Password"].Tag.ToString()))
                            {
                                CancelAndSetLabelError(e, "Please set user/password details");
                            }
                            else
                            {
                                // The stored string must decrypt to a non-blank user and password.
                                // A Tag that was written only for the secure-connection flag fails
                                // here.
                                var userPassword = UserPassword.Decrypt(currentRow.Cells["Password"].Tag.ToString());
                                if (string.IsNullOrWhiteSpace(userPassword.User) || string.IsNullOrWhiteSpace(userPassword.Password))
                                {
                                    CancelAndSetLabelError(e, "Please set user/password details");
                                }
                            }
                        }
                        
                        // The duplicate check runs only when the earlier checks passed, so at most
                        // one of this method's messages is shown at a time.
                        if (!e.Cancel)
                        {
                            string hostname = currentRow.Cells[ColumnHostName.Name].EditedFormattedValue.ToString().Trim();
                            int port = Convert.ToInt32(currentRow.Cells[ColumnPort.Name].EditedFormattedValue);
                            // Compares against the hosts saved in the tree's server objects, not
                            // the grid rows. The current server is excluded by matching its
                            // Description.
                            Tuple<bool, string> existsTuple = HostPortExistInOtherServer(hostname, port);
                            if (existsTuple.Item1)
                            {
                                lblError.Text = "These host + port already exist on server " + existsTuple.Item2;
                                lblError.Visible = true;
                                e.Cancel = true;
                            }
                            else if (lblError.Text.StartsWith("These host + port already exist") || lblError.Text == "Please fill server/port details" || lblError.Text == "Please set user/password details")
                            {
                                lblError.Visible = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in these checks is logged, and e.Cancel keeps whatever value it
                // had reached.
                _logger.Error("Error validating row", ex);
            }

            if (e.Cancel)
            {
                configurationForm.SetControlButtonsMode(false);
                BtnAdd.Enabled = false;
                btnRemove.Enabled = false;
            }
        }

        /// <summary>
        /// Shows the message in the red label under the grid and cancels the validation in a single
        /// step.
        /// </summary>
        private void CancelAndSetLabelError(DataGridViewCellCancelEventArgs e, string lblErrorText)
        {
            lblError.Text = lblErrorText;
            lblError.Visible = true;
            e.Cancel = true;
        }

        /// <summary>
        /// Returns (true, other server's Description) for the first top-level server that has a
        /// host with the same trimmed name (case-sensitive) and port. Otherwise it returns (false,
        /// null). Example: server "A" holds 27000@host1 and "B" is selected; checking host1 with
        /// 27000 gives (true, "A"). Servers whose Description equals the selected one are skipped.
        /// </summary>
        private Tuple<bool, string> HostPortExistInOtherServer(string hostname, int port)
        {
            bool exist = false;
            string serverName = null;

            foreach (TreeNode node in treeViewServers.Nodes)
            {
                if (node.Tag is LicenseServerBase)
                {
                    LicenseServerBase server = (LicenseServerBase)node.Tag;
                    if (server.LMHosts != null)
                    {
                        foreach (var host in server.LMHosts)
                        {
                            if (host.Hostname.Trim() == hostname.Trim() && host.Port == port && _selectedServer.Description != server.Description)
                            {
                                exist = true;
                                serverName = server.Description;
                                break;
                            }
                        }
                        if (exist)
                            break;
                    }
                }
            }

            return new Tuple<bool, string>(exist, serverName);
        }

        /// <summary>
        /// Each enabled top-level server counts as one licensed port. With NumberLicensedPorts 3: 4
        /// enabled shows the "exceeded" text, disables Add and returns true; 3 shows "reached
        /// maximum", disables Add and returns false; 2 hides the label and enables Add. Only the
        /// strictly-greater case returns true.
        /// </summary>
        private bool SetPortsExceededWarningText()
        {
            int enabledNodes = GetNumberOfEnabledNodes();
            bool exceeded = false;

            if (enabledNodes > NumberLicensedPorts)
            {
                lblPortsExceededWarning.Text = "Number of ports exceeded number of licensed ports [" + NumberLicensedPorts.ToString() + "]. Please delete or disable exceeding ports";
                lblPortsExceededWarning.Visible = true;
                BtnAdd.Enabled = false;
                exceeded = true;
            }
            else if (enabledNodes == NumberLicensedPorts)
            {
                lblPortsExceededWarning.Text = "You have reached maximum number of licensed ports [" + NumberLicensedPorts.ToString() + "].";
                lblPortsExceededWarning.Visible = true;
                BtnAdd.Enabled = false;
            }
            else
            {
                lblPortsExceededWarning.Visible = false;
                BtnAdd.Enabled = true;
            }

            return exceeded;
        }

        /// <summary>
        /// Counts top-level nodes whose server has Enabled '1'. Disabled servers ('0') don't count,
        /// and removed servers are no longer in the tree. Every top-level Tag is cast to
        /// LicenseServerBase.
        /// </summary>
        private int GetNumberOfEnabledNodes()
        {
            int enabledNodes = 0;
            foreach (TreeNode node in treeViewServers.Nodes)
            {
                if (((LicenseServerBase)node.Tag).Enabled == '1')
                    enabledNodes++;
            }

            return enabledNodes;
        }

        #endregion

        #region control events

        private void btnReadLicenseFileHelp_Click(object sender, EventArgs e)
        {
            // Passes the selected type along with the key, so the tip can vary by license manager
            // type. It is null when no type is selected.
            string lmType = cmbType.SelectedItem?.ToString();
            ConfigurationForm.Instance._tipForm.ShowToolTip("77", btnReadLicenseFileHelp, lmType);
        }

        private void txtClusterName_TextChanged(object sender, EventArgs e)
        {
            try
            {
                TreeNode parentNode = GetSelectedParentNode();
                if (parentNode != null && parentNode.Tag != null && parentNode.Tag is LicenseServerBase)
                {
                    LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                    // The value is stored only after the caller has set IsAfterLoad and outside
                    // selection loading, so filling the box from a server never writes back into
                    // it. _changed is still set either way.
                    if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                    {
                        licenseServerBase.IsModified = true;
                        licenseServerBase.ClusterName = txtClusterName.Text.ToString();
                    }                    
                    _changed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error changing timezone", ex);
                MessageBox.Show("An error occurred. Please check log file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void txtVendorName_TextChanged(object sender, EventArgs e)
        {
            try
            {
                TreeNode parentNode = GetSelectedParentNode();
                if (parentNode != null && parentNode.Tag != null && parentNode.Tag is LicenseServerBase)
                {
                    LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                    if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                    {
                        licenseServerBase.IsModified = true;
                        // Same guard as the cluster name: ShowVendor fills this box during
                        // selection, and that fill must not count as an edit.
                        licenseServerBase.VendorName = txtVendorName.Text.ToString();
                    }
                    _changed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error changing Vendor Name", ex);
                MessageBox.Show("An error occurred. Please check log file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        #endregion

        #region data grid view

        /// <summary>
        /// Writes the trimmed editor text back as the cell value when the host cell is left. For
        /// example "  host1 " becomes "host1" before the tree is rebuilt from the grid.
        /// </summary>
        private void dataGridViewHosts_CellLeave(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == ColumnHostName.Index)
            {
                dataGridViewHosts[e.ColumnIndex, e.RowIndex].Value = dataGridViewHosts[e.ColumnIndex, e.RowIndex].EditedFormattedValue.ToString().Trim();
            }
        }

        /// <summary>
        /// Only clicks on the Password button column open a dialog. Cloud-style types get a
        /// user/password/secure-connection dialog, seeded with the cell's current encrypted Tag.
        /// Other types get a plain password dialog whose text is stored as is.
        /// </summary>
        private void dataGridViewHosts_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == Password.Index)
            {
                bool DialogResultOK;
                string userPasswordStr = string.Empty;
                if (_selectedServer.LicenseManagerType == "Altium" || _selectedServer.LicenseManagerType == "ArcGIS Online" ||
                    _selectedServer.LicenseManagerType == "AutodeskCloud" || _selectedServer.LicenseManagerType == "AdobeCloud" ||
                    _selectedServer.LicenseManagerType == "Office365Cloud")
                {
                    ChangeUserPasswordForm changeUserPasswordForm = new ChangeUserPasswordForm(((DataGridView)sender).CurrentCell.Tag?.ToString(), _selectedServer.LicenseManagerType);
                    DialogResultOK = changeUserPasswordForm.ShowDialog() == DialogResult.OK;
                    // Encrypts when any part was filled or secure connection was chosen. With
                    // nothing entered the string stays empty, which later counts as "no password"
                    // when LMHosts is rebuilt.
                    if (!string.IsNullOrWhiteSpace(changeUserPasswordForm.UserName) || !string.IsNullOrWhiteSpace(changeUserPasswordForm.Password) || changeUserPasswordForm.IsSecureConnection)
                    {
                        userPasswordStr = UserPassword.Encrypt(changeUserPasswordForm.UserName, changeUserPasswordForm.Password, changeUserPasswordForm.IsSecureConnection);
                    }
                }
                else
                {
                    ChangePasswordForm changePasswordForm = new ChangePasswordForm();
                    DialogResultOK = changePasswordForm.ShowDialog() == DialogResult.OK;
                    userPasswordStr = changePasswordForm.Password;
                }
                // The result applies only on OK and only when it differs from the stored Tag. The
                // new value replaces the Tag, relabels the button "Change", rebuilds LMHosts and
                // re-runs row validation to update the error label and buttons.
                if (DialogResultOK)
                {
                    if (dataGridViewHosts[e.ColumnIndex, e.RowIndex].Tag == null ||
                        dataGridViewHosts[e.ColumnIndex, e.RowIndex].Tag.ToString() != userPasswordStr)
                    {
                        dataGridViewHosts[e.ColumnIndex, e.RowIndex].Tag = userPasswordStr;
                        dataGridViewHosts[e.ColumnIndex, e.RowIndex].Value = "Change";

                        UpdateHostsInTreeView();
                        _changed = true;

                        CheckRowValidation(new DataGridViewCellCancelEventArgs(e.ColumnIndex, e.RowIndex));
                    }
                }
            }
        }

        /// <summary>
        /// Only the first row of the added range gets the label. Rows loaded in
        /// treeViewServers_AfterSelect overwrite it with "Set" or "Change" from the stored
        /// password.
        /// </summary>
        private void dataGridViewHosts_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            // hide the content of the password column by default when a new row is added
            dataGridViewHosts[Password.Index, e.RowIndex].Value = "Set";
        }

        #endregion

        #region sampling

        /// <summary>
        /// When server side sampling is disabled, a message should be shown, warning user to make sure Server's and License Server's clocks are in sync.
        /// The message should be invisible on AppManager or already synchronized clock.
        /// </summary>
        private void HandleClockSyncMessage()
        {
            // Server-side sampling is on when "Use Broker" is unchecked. The check runs on a
            // background task because IsLocalHost performs DNS lookups. The continuation runs on
            // the UI scheduler to set the label.
            if (!chkServerSideSampling.Checked)
            {
                try
                {
                    TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                    Task.Factory.StartNew(() =>
                    {
                        // The selection is captured when the task starts. A result counts only if
                        // the same server is still selected and the box is still unchecked after
                        // the lookups, so a slow check for a previous server can't show the label
                        // for the next one.
                        LicenseServerBase selectedServer = _selectedServer;
                        return ShouldDisplayClockSyncMessage() && _selectedServer.LicenseManagerType != LicenseServerTypeAppManager &&
                        _selectedServer == selectedServer && !chkServerSideSampling.Checked;
                    }).ContinueWith(TResult => lblClockSyncWarning.Visible = TResult.Result, scheduler);
                }
                catch (Exception ex)
                {
                    // TaskScheduler.FromCurrentSynchronizationContext throws when there is no
                    // synchronization context. Any such failure only logs a warning and leaves the
                    // label as it was.
                    _logger.Warn("Error Handling clock sync message", ex);
                }
                
            }
            else
            {
                lblClockSyncWarning.Visible = false;
            }
        }

        /// <summary>
        /// True as soon as one host has a name that is neither test-prefixed nor local. Example:
        /// hosts "localhost" and "host2", where host2 resolves to another machine, gives true. No
        /// hosts or an empty list gives false.
        /// </summary>
        private bool ShouldDisplayClockSyncMessage()
        {
            if (_selectedServer.LMHosts == null)
            {
                return false;
            }

            foreach (var host in _selectedServer.LMHosts)
            {
                // "jalderen_test" hosts read canned output from local files (see ExecuteLMCommand), so
                // their clocks are not relevant.
                if (host.Hostname != null && !host.Hostname.StartsWith("jalderen_test", StringComparison.OrdinalIgnoreCase)
                        && !IsLocalHost(host.Hostname))
                {
                    return true;
                }
            }
            return false;


        }

        private bool IsLocalHost(string host)
        {
            if (host == null)
                return false;
            try
            {
                string serverMachine = Dns.GetHostName();
                if (host.Equals(serverMachine, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                var serverMachineHostEntry = Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                var currMachineHostEntry = Dns.GetHostAddresses(serverMachine).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
                foreach (var ipAddress in serverMachineHostEntry)
                {
                    if (IPAddress.IsLoopback(ipAddress))
                    {
                        return true;
                    }
                    foreach (var addr in currMachineHostEntry)
                    {
                        if (ipAddress.Equals(addr)) { return true; }
                    }
                }
            }
            catch { }
            return false;
        }

        #endregion
        /// <summary>
        /// The flag is written even during selection loading, with the same value; only the
        /// IsModified mark waits for load completion.
        /// </summary>
        private void chkRelatedServersExist_CheckedChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                if (chkRelatedServersExist.Checked)
                {
                    licenseServerBase.RelatedServersExist = '1';
                }
                else
                {
                    licenseServerBase.RelatedServersExist = '0';
                }

                _changed = true;
            }
        }

        private void btnRelatedServersExistHelp_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("80", btnRelatedServersExistHelp);
        }

        private void btnHelpEnableTokenSupport_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("84", btnHelpEnableTokenSupport);
        }

        private void btnHelpLicenseServers_Click(object sender, EventArgs e)
        {
            // Reuses the help form while it is open and makes a new one once it has been closed
            // and disposed. LoadData opens its own instance without storing it here.
            if (helpLicenseServersForm == null || helpLicenseServersForm.IsDisposed)
            {
                helpLicenseServersForm = new HelpLicenseServersForm(configurationForm.MasterID, configurationForm);
            }
            helpLicenseServersForm.Show();
        }

        public ServersPanel(ConfigurationForm configurationForm)
        {
            // The owning form is kept for save-button state, the master ID of the help form and
            // plugin config lookup.
            this.configurationForm = configurationForm;
            InitializeComponent();
            Title = "License Servers Settings: set up managed license servers";
        }

        private void ServersPanel_Load(object sender, EventArgs e)
        {
            // The Test button's context menu for triad setups. Item 0 checks the whole triad.
            // btnCheck_Click rewrites item 1's text to "(port@host)" of the current row, and
            // CheckCurrentMenuItem_Click parses it back.
            _checkTriadOptions = new ContextMenu();
            MenuItem mTriad = new MenuItem("Check triad status");                
            mTriad.Click += new EventHandler(CheckTriadMenuItem_Click);
            _checkTriadOptions.MenuItems.Add(mTriad);

            MenuItem mCurrent = new MenuItem("Check Selected host");
            mCurrent.Click += new System.EventHandler(CheckCurrentMenuItem_Click);
            _checkTriadOptions.MenuItems.Add(mCurrent);

            // Lists every plugin type except Unmanaged. The combo box is sorted, so the order
            // doesn't follow the plugin dictionary.
            cmbType.Items.Clear();
            if (LMPluginsManager.LicenseManagersTypes != null && LMPluginsManager.LicenseManagersTypes.Count > 0)
            {
                foreach (string type in LMPluginsManager.LicenseManagersTypes.Keys)
                {
                    if (type != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                    {
                        cmbType.Items.Add(type);
                    }
                }
            }
            PopulateTimeZonesComboBox();
        }

        /// <summary>
        /// Binds the zones through a DataTable. The value column is filled with TimeZoneInfo.Id and
        /// the display column with DisplayName, so SelectedValue matches the Id stored in a
        /// server's TimeZone.
        /// </summary>
        private void PopulateTimeZonesComboBox()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("standardNAme");
            dt.Columns.Add("displayName");
            ReadOnlyCollection<TimeZoneInfo> timeZones = TimeZoneInfo.GetSystemTimeZones();
            foreach (var t in timeZones)
            {
                dt.Rows.Add(t.Id, t.DisplayName);
            }
            this.cmbTimeZones.DataSource = dt;
            this.cmbTimeZones.DisplayMember = "displayName";
            this.cmbTimeZones.ValueMember = "standardNAme";
        }

        public void ClearData()
        {
            // Only the tree nodes are removed; the selected server and the right-hand controls
            // keep their contents.
            treeViewServers.Nodes.Clear();
        }

        /// <summary>
        /// Set by the caller. When false, selection always shows "Use license file" unchecked and
        /// SetIsUseLicenseFileEnabled keeps it disabled.
        /// </summary>
        public bool IsReadLicenseFileLicensed { get; set; }
        /// <summary>
        /// Set by the caller. Together with the FLEXlm type it decides whether token support is
        /// shown.
        /// </summary>
        public bool IsTokenFlexLicensed { get; set; }
        /// <summary>
        /// Set by the caller. It is the most enabled servers allowed before Add is disabled and
        /// enabling another server is undone.
        /// </summary>
        public int NumberLicensedPorts { get; set; }

        /// <summary>
        /// Rebuilds the tree from the given configurations and tries to reselect the node that was
        /// selected before, matched by its text. Setting SelectedNode fires
        /// treeViewServers_AfterSelect, which fills the controls. A null list gives an empty tree.
        /// </summary>
        public void LoadData(IList<LicenseServerConfiguration> configServers)
        {
            string prevSelectedServerName = null;
            if (treeViewServers.SelectedNode != null)
            {
                prevSelectedServerName = treeViewServers.SelectedNode.Text;
            }

            treeViewServers.Nodes.Clear();
            bool serverAdded = false;

            if (configServers != null)
            {
                foreach (var server in configServers)
                {
                    // Unmanaged servers never get a node, so they are also absent from what
                    // GetConfigServers returns.
                    if (server.LicenseManagerType.ToString() != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                    {
                        TreeNode node = new TreeNode(server.Description + " - " + server.LicenseManagerType.ToString());
                        node.Tag = server;
                        // Disabled servers are grey. A dirty configuration turns red and overrides
                        // the grey, the same colours chkEnabled_CheckedChanged applies.
                        if (server.Enabled == '0')
                        {
                            node.ForeColor = Color.FromArgb(160, 160, 160);
                        }
                        if (server.ConfigurationIsDirty == '1')
                        {
                            node.ForeColor = Color.Red;
                        }
                        treeViewServers.Nodes.Add(node);

                        if (server.LMHosts != null)
                        {
                            foreach (var host in server.LMHosts)
                            {
                                // Child nodes use the "port@host" form that UpdateHostsInTreeView
                                // also produces.
                                node.Nodes.Add(host.Port + "@" + host.Hostname);
                            }
                        }

                        serverAdded = true;
                    }
                }
            }
            
            // Reselection compares full node text ("Description - Type"). If the server was
            // renamed or removed, or a host child node was selected, nothing matches and the first
            // server is selected. With no servers added the editing pane keeps its current enabled
            // state.
            if (serverAdded)
            {
                if (prevSelectedServerName != null)
                {
                    bool foundNode = false;
                    foreach (TreeNode node in treeViewServers.Nodes)
                    {
                        if (node.Text == prevSelectedServerName)
                        {
                            treeViewServers.SelectedNode = node;
                            foundNode = true;
                            break;
                        }
                    }
                    if (!foundNode)
                    {
                        treeViewServers.SelectedNode = treeViewServers.Nodes[0];
                    }
                }
                else
                {
                    treeViewServers.SelectedNode = treeViewServers.Nodes[0];
                }
                
                splitContainerServers.Panel2.Enabled = true;
            }

            _removedServers.Clear();

            SetPortsExceededWarningText();
            // A load always leaves Changed true.
            _changed = true;

            // Only the first load (IsAfterLoad still false) with no servers opens the help form.
            if (GetConfigServers().Count == 0 && !IsAfterLoad)
            {
                HelpLicenseServersForm formHelpLicenseServers = new HelpLicenseServersForm(configurationForm.MasterID, configurationForm);
                formHelpLicenseServers.Show();
            }
        }

        /// <summary>
        /// Light mode allows a single server, so Add is disabled once one exists; removing the last
        /// server re-enables it. Later calls to SetPortsExceededWarningText set BtnAdd.Enabled from
        /// the port count alone.
        /// </summary>
        public void SetLightMode()
        {
            _isLightVersion = true;

            if (treeViewServers.Nodes.Count > 0)
            {
                BtnAdd.Enabled = false;
            }

            chkServerSideSampling.Enabled = false;
            chkHasLicenseFile.Enabled = false;
            chkRelatedServersExist.Enabled = false;
        }

        public void CancelLightMode()
        {
            _isLightVersion = false;
            BtnAdd.Enabled = true;
        }

        /// <summary>
        /// The tree has two levels, so one step up from a host child reaches the server node. It is
        /// null when nothing is selected.
        /// </summary>
        private TreeNode GetSelectedParentNode()
        {
            // get the actual parent if the selected node is a child 
            TreeNode parentNode = treeViewServers.SelectedNode;
            if (parentNode != null && parentNode.Parent != null)
            {
                parentNode = parentNode.Parent;
            }
            return parentNode;
        }

        /// <summary>
        /// Returns whether "Use license file" may be enabled: the feature is licensed, the type is
        /// FLEXlm or RLM, and "Use Broker" is checked. Example: licensed RLM with the box checked
        /// gives true; HASP always gives false.
        /// </summary>
        private bool SetIsUseLicenseFileEnabled()
        {
            if (!IsReadLicenseFileLicensed || cmbType.SelectedItem == null)
                return false;

            string LMType = cmbType.SelectedItem.ToString();
            return (LMType == "FLEXlm" || LMType == "RLM") && chkServerSideSampling.Checked;
        }

        private void treeViewServers_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Every control assignment below fires its change handler. The flag makes those
            // handlers skip the IsModified mark and, for some fields, skip writing back at all.
            _inTreeViewServersAfterSelect = true;
            // .NET ends the hosts grid's edit when the focus leaves it; Mono does not, and clearing the grid below then
            // ended it into the newly selected server, which got the previous server's host (with the empty text of
            // Mono's edit-on-enter box). The pending edit is dropped instead.
            dataGridViewHosts.CancelEdit();

            // the actual node with the licensing server configs is the parent
            if (e.Node.Parent == null)
                _selectedServer = (LicenseServerBase)e.Node.Tag;
            else
                _selectedServer = (LicenseServerBase)e.Node.Parent.Tag;

            // Without the license-file license the box shows unchecked whatever is stored. If that
            // changes the box, its handler stores HasLicenseFile '0'.
            chkEnabled.Checked = _selectedServer.Enabled == '1';
            if (!IsReadLicenseFileLicensed)
            {
                chkHasLicenseFile.Checked = false;
            }
            else
            {
                chkHasLicenseFile.Checked = _selectedServer.HasLicenseFile == '1';
            }

            chkHasLicenseFile.Enabled = SetIsUseLicenseFileEnabled();

            // Inverted mapping: ServerSideSampling '1' shows "Use Broker" unchecked and '0' shows
            // it checked. The checkbox handler applies the same inversion when writing back.
            chkServerSideSampling.Checked = !(_selectedServer.ServerSideSampling == '1');

            chkRelatedServersExist.Checked = _selectedServer.RelatedServersExist == '1';

            txtDescription.Text = _selectedServer.Description;
            // The control's range is 10 to 3600 seconds, so a stored rate outside it makes this
            // assignment throw.
            numericUpDownSampleRate.Value = Convert.ToDecimal(_selectedServer.SampleRate);
            // Selecting the type fires cmbType_SelectedValueChanged, which sets type-specific
            // visibility and writes the same type back into the server.
            cmbType.SelectedItem = _selectedServer.LicenseManagerType;
            // TimeZone holds a TimeZoneInfo Id, which is the ValueMember set in
            // PopulateTimeZonesComboBox.
            // Mono keeps the previous server's zone (or falls back to the list's first) for an Id not in the list; .NET
            // clears the selection. Cleared first, such a server shows an empty zone on both.
            cmbTimeZones.SelectedIndex = -1;
            cmbTimeZones.SelectedValue = _selectedServer.TimeZone;
            // Set before the clear and reset by the next RowValidated.
            _gridRowsCleared = true;
            dataGridViewHosts.Rows.Clear();
            // Mono's Clear also drops the new-row line yet keeps it as the grid's editing row: no line to enter a host
            // shows, and the next Rows.Add takes it for a row the user began, after which none shows again (a new
            // server got no host line). Made anew here; on .NET the line is still there and nothing happens.
            if (dataGridViewHosts.Rows.Count == 0 && dataGridViewHosts.AllowUserToAddRows) { dataGridViewHosts.AllowUserToAddRows = false; dataGridViewHosts.AllowUserToAddRows = true; }

            if (_selectedServer.LMHosts != null && _selectedServer.LMHosts.Count > 0)
            {
                foreach (var host in _selectedServer.LMHosts)
                {
                    // The hidden ID column carries the host's ID into UpdateHostsInTreeView. The
                    // Password cell's Tag holds the stored credential and its Value only the
                    // button caption.
                    int newRowIndex = dataGridViewHosts.Rows.Add();
                    dataGridViewHosts.Rows[newRowIndex].Cells["ColumnID"].Value = host.ID;
                    dataGridViewHosts.Rows[newRowIndex].Cells["ColumnHostName"].Value = host.Hostname;
                    dataGridViewHosts.Rows[newRowIndex].Cells["ColumnPort"].Value = host.Port;
                    dataGridViewHosts.Rows[newRowIndex].Cells["Password"].Tag = host.LoginPassword ?? string.Empty;
                    dataGridViewHosts.Rows[newRowIndex].Cells["Password"].Value = string.IsNullOrWhiteSpace(host.LoginPassword) ? "Set" : "Change";
                }
                // Mono begins the edit-on-enter as a row is added, before its values are set: the box showed an empty host
                // name over the cell and wrote it back when the edit ended. It is handed the cells' values now.
                dataGridViewHosts.RefreshEdit();

                // A non-triad server has one host, so the new-row line is removed once a row
                // exists. A triad server keeps the line so more hosts can be added.
                chkIsTriad.Checked = _selectedServer.IsTriad == Convert.ToChar(IsTriad.True);
                if (!chkIsTriad.Checked)
                {
                    if (dataGridViewHosts.RowCount > 0)
                        dataGridViewHosts.AllowUserToAddRows = false;
                    else
                        dataGridViewHosts.AllowUserToAddRows = true;
                }
                else
                {
                    dataGridViewHosts.AllowUserToAddRows = true;
                }
            }

            // ShowClusterInfo
            bool showClusterInfo = (_selectedServer.LicenseManagerType == "LUM" && _selectedServer.IsTriad == Convert.ToChar(IsTriad.True));
            // The cluster name is only for LUM in triad (HAL) mode. Hiding it keeps its text.
            ShowClusterInfo(showClusterInfo);
            if (showClusterInfo)
            {
                if (!string.IsNullOrEmpty(_selectedServer.ClusterName))
                {
                    txtClusterName.Text = _selectedServer.ClusterName;
                }
                else
                {
                    txtClusterName.Text = string.Empty;
                }
            }

            // ShowDslsInfo
            bool showDslsInfo = (_selectedServer.LicenseManagerType == "DSLS" || _selectedServer.LicenseManagerType == "ArcGIS Online");
            // DSLS and ArcGIS Online show the allocations option, loaded from ShowAllocations.
            ShowDslsInfo(showDslsInfo);
            if (showDslsInfo)
            {
                chkDSLSShowAllocations.Checked = _selectedServer.ShowAllocations == '1';
            }

            // ShowTokenSupportInfo
            bool showTokenSupport = (_selectedServer.LicenseManagerType == "FLEXlm" && IsTokenFlexLicensed);
            // Token support is shown only for FLEXlm with the token license. Hiding it clears the
            // box, and its handler then stores IsTokenEnabled '0' if the box was checked.
            ShowTokenSupportInfo(showTokenSupport);
            if (showTokenSupport)
            {
                chkEnableTokenSupport.Checked = _selectedServer.IsTokenEnabled == '1';
            }

            //ShowVendor
            bool showVendor = _vendorInConfigLMs.Contains(_selectedServer.LicenseManagerType);
            ShowVendor(showVendor);

            // disable triad button for these LM types
            chkIsTriad.Visible = !_disabledTriadLMs.Contains(_selectedServer.LicenseManagerType);
            // Passing the App Manager flag here keeps that type's stored "Use Broker" state,
            // although the box is disabled. cmbType_SelectedValueChanged passes false instead, so
            // choosing App Manager in the combo unchecks it.
            EnableRemoteSampling(!_serverSideSamplingLMs.Contains(_selectedServer.LicenseManagerType), _selectedServer.LicenseManagerType == LicenseServerTypeAppManager);

            // Runs last so that it sees the final checkbox state for this server.
            HandleClockSyncMessage();

            _inTreeViewServersAfterSelect = false;
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // Without any loaded plugin types no server can be created, so the user is told and
            // nothing is added.
            if (LMPluginsManager.LicenseManagersTypes == null || LMPluginsManager.LicenseManagersTypes.Count == 0)
            {
                MessageBox.Show(this, string.Format("No supported plugins, check plugin configuration."), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            LicenseServerConfiguration server = new LicenseServerConfiguration();
            // ID -1 marks a server that has never been saved; btnRemove_Click then drops it
            // without queuing a deletion.
            server.ID = -1;
            server.Description = GetNewLMName();
            server.Enabled = '1';
            if (cmbType.SelectedItem == null)
            {
                // Without a selected type it prefers FLEXlm, then the first listed type, and gives
                // up when the list is empty. SingleOrDefault expects at most one plugin with that
                // type.
                cmbType.SelectedItem = LMPluginsManager.LicenseManagersTypes.Values.Where(v => v.Type == "FLEXlm").SingleOrDefault()?.Type;
                if (cmbType.SelectedItem == null)
                    if (cmbType.Items.Count > 0)
                        cmbType.SelectedItem = cmbType.Items[0];
                    else
                        return;
            }
            server.LicenseManagerType = (string)cmbType.SelectedItem;
            server.TimeZone = TimeZoneInfo.Local.Id;
            server.SampleRate = 60;
            server.IsTriad = Convert.ToChar(IsTriad.False);
            server.HasLicenseFile = '0';
            server.LMHosts = new List<LMHostBase>();
            // Marked modified from the start, so the new server is saved even if nothing else is
            // edited.
            server.IsModified = true;
            server.ServerSideSampling = '1';
            server.RelatedServersExist = '0';
            server.IsTokenEnabled = '0';
            server.ClusterName = null;
            TreeNode node = new TreeNode(server.Description + " - " + server.LicenseManagerType.ToString());
            node.Tag = server;
            treeViewServers.Nodes.Add(node);
            // Selecting the node fires treeViewServers_AfterSelect, which fills the controls from
            // these defaults, including an empty host grid.
            treeViewServers.SelectedNode = node;

            // Unchecking "Use Broker" matches the ServerSideSampling '1' default. SetCheckBtnState
            // may check it again for UnifiedXML-type plugins.
            chkServerSideSampling.Checked = false;
            SetCheckBtnState(server.LicenseManagerType);

            // The editing pane starts disabled and is enabled by the first server.
            if (treeViewServers.Nodes.Count == 1)
            {
                splitContainerServers.Panel2.Enabled = true;
            }

            SetPortsExceededWarningText();
            _changed = true;
        }
        
        /// <summary>
        /// Finds the lowest n for which no node text starts with "License Manager" + n, restarting
        /// the scan after each hit. Example: existing "License Manager1 - FLEXlm" and "License
        /// Manager2 - RLM" give "License Manager3". Because it matches by prefix, a lone "License
        /// Manager12 - X" also makes n=1 taken and gives "License Manager2".
        /// </summary>
        private string GetNewLMName()
        {
            string name = "License Manager";
            int nr = 1;
            bool found = true;
            while (found)
            {
                found = false;
                foreach (TreeNode node in treeViewServers.Nodes)
                {
                    if (node.Text.StartsWith(name + nr.ToString()))
                    {
                        found = true;
                        nr++;
                        break;
                    }
                }
            }
            return name + nr.ToString();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // Only a selected server node can be removed; a selected host child node is ignored.
            if (treeViewServers.SelectedNode != null && treeViewServers.SelectedNode.Parent == null)
            {
                LicenseServerConfiguration server = (LicenseServerConfiguration)treeViewServers.SelectedNode.Tag;
                if (MessageBox.Show("Are you sure you would like to remove " + server.Description + "?\r\n" +
                    "Please note, all the data associated with the server will be lost.", "Remove License Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Servers known outside this panel are kept as deletions with Enabled '2' for
                    // the caller to apply. Unsaved ones disappear without a trace.
                    if (server.ID != -1 || server.ConfigurationRequestID.HasValue)
                    {
                        server.Enabled = '2';
                        _removedServers.Add(server);
                    }
                    treeViewServers.Nodes.Remove(treeViewServers.SelectedNode);
                    // After the last server is removed the pane is disabled and its main fields
                    // are reset, because no server remains to write into.
                    if (treeViewServers.Nodes.Count == 0)
                    {
                        splitContainerServers.Panel2.Enabled = false;
                        txtDescription.Text = "";
                        chkEnabled.Checked = false;
                        chkIsTriad.Checked = false;
                        chkServerSideSampling.Checked = false;
                        chkHasLicenseFile.Checked = false;
                        chkRelatedServersExist.Enabled = false;
                    }

                    if (_isLightVersion && treeViewServers.Nodes.Count == 0)
                    {
                        BtnAdd.Enabled = true;
                    }

                    SetPortsExceededWarningText();
                    _changed = true;                    
                }
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            string hostname = "";
            string port = "";
            // Falls back to the first selected row when there is no current row.
            DataGridViewRow deleteRow = dataGridViewHosts.CurrentRow;
            if (deleteRow == null && dataGridViewHosts.SelectedRows.Count > 0)
                deleteRow = dataGridViewHosts.SelectedRows[0];
            if (deleteRow == null)
            {
                MessageBox.Show("Please select license server", "Delete host", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (deleteRow.Cells["ColumnHostName"].Value != null)
                hostname = deleteRow.Cells["ColumnHostName"].Value.ToString();
            if (deleteRow.Cells["ColumnPort"].Value != null)
                port = deleteRow.Cells["ColumnPort"].Value.ToString();

            // The blank new-row line is ignored without a message. A real row is removed only
            // after confirmation, and then the server's hosts and child nodes are rebuilt from the
            // remaining rows.
            if (!deleteRow.IsNewRow)
            {
                if (MessageBox.Show("Are you sure?", "Delete " + port + "@" + hostname, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    dataGridViewHosts.Rows.Remove(deleteRow);
                    // remove from treeview
                    UpdateHostsInTreeView();
                    _changed = true;
                }
            }
        }

        private void CheckTriadMenuItem_Click(Object sender, EventArgs e)
        {
            // An empty host and a null port make ExecuteLMCommand run against the whole selected
            // server rather than a single triad member.
            ExecuteLMCommand((string)cmbType.SelectedItem, "", null);
        }

        private void CheckCurrentMenuItem_Click(Object sender, EventArgs e)
        {
            // Takes the text between the first "(" and the next ")", then splits on "@". Example:
            // "Check selected host (27000@host1)" gives port "27000" and server "host1".
            string BraceTextResult = Regex.Match(((MenuItem)sender).Text, @"(?<=\().+?(?=\))").Value;
            string port = BraceTextResult.Split("@".ToCharArray())[0];
            string server = BraceTextResult.Split("@".ToCharArray())[1];
                        ExecuteLMCommand((string)cmbType.SelectedItem, server, port);
        }

        private void btnCheck_Click(object sender, EventArgs e)
        {
            String hostname = "";
            String port = "";
            string lmType = LMPluginsManager.LicenseServerTypeUnifiedXML.Type;

            TreeNode parentNode = GetSelectedParentNode();

            // The plugin's Type for the selected combo item replaces the UnifiedXML default before
            // it is used.
            lmType = LMPluginsManager.LicenseManagersTypes[(String)cmbType.SelectedItem].Type;            

            DataGridViewRow currentRow = dataGridViewHosts.CurrentRow;
            if (currentRow == null && dataGridViewHosts.SelectedRows.Count > 0)
                currentRow = dataGridViewHosts.SelectedRows[0];
            if (currentRow == null)
            {
                MessageBox.Show("Please select license server", "Check license server status", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (currentRow.Cells["ColumnHostName"].Value != null)
                hostname = currentRow.Cells["ColumnHostName"].Value.ToString();
            if (currentRow.Cells["ColumnPort"].Value != null)
                port = currentRow.Cells["ColumnPort"].Value.ToString();

            // A LUM triad (HAL) check needs a cluster name, so an empty one stops the check with a
            // warning.
            if (lmType == "LUM" && chkIsTriad.Checked && txtClusterName.Text.Trim().Length == 0)
            {
                MessageBox.Show("The cluster name can not be empty.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // For FLEXlm or LUM triads the user chooses between the whole triad and the current
            // row. Item 1's text carries "(port@host)" for CheckCurrentMenuItem_Click, and the
            // menu opens at the cursor in btnCheck's coordinates.
            if (chkIsTriad.Checked)
            {
                if(lmType == "FLEXlm" || lmType == "LUM")
                {
                    _checkTriadOptions.MenuItems[1].Text = string.Format("Check selected host ({1}@{0})", hostname, port);
                    _checkTriadOptions.Show((Button)sender, btnCheck.PointToClient(Cursor.Position));
                    return;
                }
            }
            ExecuteLMCommand(lmType, hostname, port);
        }


        private void p_ProcessCommandCompleted(ProgressForm progressForm)
        {
            // Setting DialogResult on a form shown with ShowDialog closes it.
            progressForm.DialogResult = DialogResult.OK;
        }

        private void ExecuteLMCommand(string lmtype, string servername, string port)
        {
            Cursor.Current = Cursors.WaitCursor;

            string res = null;

            string testFile = "";
            // Test-prefixed hosts read canned output instead of contacting a server. The file is
            // named after the host, with "_port" appended when a port is given, and is shown in a
            // LicenseForm; a missing file shows a message naming the path.
            if (servername.ToLower().StartsWith("jalderen_test"))
            {
                if (port == null)
                {
                    testFile = string.Format(@"C:\temp\{0}.txt", servername);
                }
                else
                {
                    testFile = string.Format(@"C:\temp\{0}_{1}.txt", servername, port);
                }

                if (File.Exists(testFile))
                {
                    using (var reader = new StreamReader(testFile))
                    {
                        res = reader.ReadToEnd();
                    }
                }
                else
                {
                    res = "Test file: " + testFile + " does not exist";
                }
                LicenseForm ff = new LicenseForm(res);
                ff.ShowDialog(this);
                return;
            }


            if (_selectedServer != null)
            {
                // Plugins are looked up by the license manager type string. A type that has no
                // initiator registered under NONE_CUSTOMER_ID throws here.
                BravaTia.LicenseManager.Plugin.ILicenseManagerPlugin executer = LMPluginsManager.Instance[NONE_CUSTOMER_ID].PluginInitiators[lmtype].CreatePlugin();
                BravaTia.LicenseManager.Plugin.IPluginInitiator pluginInitiator = LMPluginsManager.Instance[NONE_CUSTOMER_ID].PluginInitiators[lmtype];
                // Loads the configuration values named by the type's ConfigNames from the
                // configuration form and initialises the type's config items before the plugin
                // runs.
                Dictionary<string, string> configs = ConfigurationForm.Instance.GetConfigs(((LicenseServerType)pluginInitiator.LicenseManagerType).ConfigNames);
                ((LicenseServerType)pluginInitiator.LicenseManagerType).InitConfigItems(configs);

                LicenseServerBase server = null;
                // For a single triad member the server is cloned as non-triad and keeps only the
                // host with the same name and port. Example: triad 27000@a, 27000@b, 27000@c
                // checked for "27000@b" gives a clone holding only b. The selected server itself
                // is never changed.
                if (_selectedServer.IsTriad == Convert.ToChar(IsTriad.True) && servername != "")
                {
                    server = (LicenseServerBase)_selectedServer.Clone();
                    server.IsTriad = Convert.ToChar(IsTriad.False);
                    server.LMHosts = server.LMHosts
                        .Where(h => h.Hostname == servername && h.Port == Convert.ToInt32(port))
                        .ToList();
                }
                else
                {
                    server = _selectedServer;
                }

                executer.Init(server, (AdditionalParams)null);

                if (executer != null)
                {
                    // The progress form runs the plugin's executer modally.
                    ProgressForm progressForm = new ProgressForm(executer.Executer);
                    progressForm.ShowDialog(this);
                }
            }

            Cursor.Current = Cursors.Default;
        }
       
        private void chkEnabled_CheckedChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                // Colours follow LoadData's rules: enabled and dirty shows red, enabled otherwise
                // the default colour, disabled grey.
                if (chkEnabled.Checked)
                {
                    licenseServerBase.Enabled = '1';
                    if (licenseServerBase.ConfigurationIsDirty == '1')
                    {
                        parentNode.ForeColor = Color.Red;
                    }
                    else
                    {
                        parentNode.ForeColor = Control.DefaultForeColor;
                    }
                }
                else
                {
                    licenseServerBase.Enabled = '0';
                    parentNode.ForeColor = Color.FromArgb(160, 160, 160);
                }

                // If enabling pushed the count over the licence limit, the box is unchecked again.
                // That re-enters this handler, stores '0' and greys the node. Example: limit 2
                // with 2 enabled; enabling a third gives 3 > 2, so it reverts and the label shows
                // "reached maximum".
                bool exceeded = SetPortsExceededWarningText();
                if (chkEnabled.Checked & exceeded)
                {
                    chkEnabled.Checked = false;
                }

                _changed = true;
            }
        }

        /// <summary>
        /// Forces the light-mode defaults onto a server: server-side sampling, no related servers,
        /// no tokens, and "Use Broker" unchecked.
        /// </summary>
        private void SetLightVersionServer(LicenseServerBase server)
        {
            server.ServerSideSampling = '1';
            server.RelatedServersExist = '0';
            server.IsTokenEnabled = '0';
            chkServerSideSampling.Checked = false;
        }

        private void chkHasLicenseFile_CheckedChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                if (chkHasLicenseFile.Checked)
                {
                    // Stored as '1'/'0' like the other flags. treeViewServers_AfterSelect reads it
                    // back only when the license-file feature is licensed.
                    licenseServerBase.HasLicenseFile = '1';
                }
                else
                {
                    licenseServerBase.HasLicenseFile = '0';
                }

                _changed = true;
            }
        }

        private void chkDSLSShowAllocations_CheckedChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                if (chkDSLSShowAllocations.Checked)
                {
                    // Only shown for DSLS and ArcGIS Online. cmbType_SelectedValueChanged clears
                    // the box for other types, which stores '0' through this handler.
                    licenseServerBase.ShowAllocations = '1';
                }
                else
                {
                    licenseServerBase.ShowAllocations = '0';
                }

                _changed = true;
            }
        }

        private void chkEnableTokenSupport_CheckedChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                if (chkEnableTokenSupport.Checked)
                {
                    // ShowTokenSupportInfo(false) clears the box, so hiding the option stores '0'
                    // through this handler.
                    licenseServerBase.IsTokenEnabled = '1';
                }
                else
                {
                    licenseServerBase.IsTokenEnabled = '0';
                }

                _changed = true;
            }
        }

        private void chkServerSideSampling_CheckedChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                // Inverted: unchecked means sampling on the server side ('1'), checked means '0'.
                // The clock-sync label is recomputed because it depends on this choice.
                if (!chkServerSideSampling.Checked)
                {
                    licenseServerBase.ServerSideSampling = '1';
                }
                else
                {
                    licenseServerBase.ServerSideSampling = '0';
                }
                _changed = true;

                HandleClockSyncMessage();
            }
            // The rest runs even when no server node is selected. The sample rate is editable only
            // with "Use Broker" checked.
            numericUpDownSampleRate.Enabled = chkServerSideSampling.Checked;
            btnReadLicenseFileHelp.Visible = chkHasLicenseFile.Visible = chkServerSideSampling.Checked;
            chkHasLicenseFile.Enabled = SetIsUseLicenseFileEnabled();
            // Unchecking "Use Broker" also clears "Use license file" and "related servers", and
            // their handlers store '0' for both.
            chkHasLicenseFile.Checked = chkHasLicenseFile.Checked && chkServerSideSampling.Checked;

            btnRelatedServersExistHelp.Visible = chkRelatedServersExist.Visible = chkRelatedServersExist.Enabled = chkServerSideSampling.Checked;
            chkRelatedServersExist.Checked = chkRelatedServersExist.Checked && chkServerSideSampling.Checked;

            panelAdvanced.Visible = chkServerSideSampling.Checked;

            // For App Manager the related-servers option stays visible but disabled.
            if (cmbType.SelectedItem != null && cmbType.SelectedItem.ToString() == LicenseServerTypeAppManager)
            {
                chkRelatedServersExist.Enabled = false;
            }
        }

        private void cmbType_SelectedValueChanged(object sender, EventArgs e)
        {
            string LMType = (String)cmbType.SelectedItem;
            Button btnRelatedServersExistHelp = this.btnRelatedServersExistHelp;
            CheckBox chkRelatedServersExist = this.chkRelatedServersExist;

            // Visibility of the license-file and related-servers options follows "Use Broker"
            // whatever the type.
            chkHasLicenseFile.Visible = btnReadLicenseFileHelp.Visible = chkServerSideSampling.Checked;
            chkRelatedServersExist.Visible = btnRelatedServersExistHelp.Visible = chkServerSideSampling.Checked;
            chkIsTriad.Visible = !_disabledTriadLMs.Contains(LMType);

            // Passing false means choosing App Manager in the combo unchecks "Use Broker", unlike
            // loading a saved App Manager server.
            EnableRemoteSampling(!_serverSideSamplingLMs.Contains(LMType), false);

            // The credentials column appears only for types that use it. DSLS asks for a password;
            // the cloud types and Altium ask for user/password. Types that hide the allocations
            // option also clear it, storing ShowAllocations '0'.
            if (LMType == "DSLS")
            {
                dataGridViewHosts.Columns[Password.Name].Visible = true;
                dataGridViewHosts.Columns[Password.Name].HeaderText = "Password";
                chkDSLSShowAllocations.Visible = true;
            }
            else if (LMType == "AutodeskCloud" || LMType == "AdobeCloud" || LMType == "Office365Cloud")
            {
                dataGridViewHosts.Columns[Password.Name].Visible = true;
                dataGridViewHosts.Columns[Password.Name].HeaderText = "User/Password";
                chkDSLSShowAllocations.Checked = false;
                chkDSLSShowAllocations.Visible = false;
            }
            else if (LMType == "ArcGIS Online")
            {
                dataGridViewHosts.Columns[Password.Name].Visible = true;
                dataGridViewHosts.Columns[Password.Name].HeaderText = "User/Password";
                chkDSLSShowAllocations.Visible = true;
            }
            else if (LMType == "Altium")
            {
                dataGridViewHosts.Columns[Password.Name].Visible = true;
                dataGridViewHosts.Columns[Password.Name].HeaderText = "User/Password";
                chkDSLSShowAllocations.Checked = false;
                chkDSLSShowAllocations.Visible = false;
            }
            else
            {
                dataGridViewHosts.Columns[Password.Name].Visible = false;
                chkDSLSShowAllocations.Checked = false;
                chkDSLSShowAllocations.Visible = false;
            }

            bool showVendor = _vendorInConfigLMs.Contains(LMType);
            ShowVendor(showVendor);

            bool isClusterInfoShow = (LMType == "LUM" && chkIsTriad.Checked);
            ShowClusterInfo(isClusterInfoShow);

            bool showToken = (LMType == "FLEXlm" && IsTokenFlexLicensed);
            ShowTokenSupportInfo(showToken);

            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }
                // The type and node text are written even during selection loading, with the
                // server's own type. Only IsModified waits for load completion.
                licenseServerBase.LicenseManagerType = LMType;
                parentNode.Text = licenseServerBase.Description + " - " + licenseServerBase.LicenseManagerType.ToString();
                _changed = true;
                // This second call decides the final visibility from the server's stored IsTriad
                // rather than the checkbox.
                ShowClusterInfo(licenseServerBase.LicenseManagerType == "LUM" && licenseServerBase.IsTriad == Convert.ToChar(IsTriad.True));
            }


            SetCheckBtnState(LMType);

            // Recomputed because both the type and SetCheckBtnState's possible check of "Use
            // Broker" affect it.
            chkHasLicenseFile.Enabled = SetIsUseLicenseFileEnabled();
        }

        /// <summary>
        /// UnifiedXML-type plugins can't be tested from here and always use the broker ("Use
        /// Broker" checked, so ServerSideSampling '0'). LUM renames the triad option to HAL.
        /// </summary>
        private void SetCheckBtnState(string newType)
        {
            if (string.IsNullOrEmpty(newType))
                return;
            if (LMPluginsManager.LicenseManagersTypes[newType].Type == LMPluginsManager.LicenseServerTypeUnifiedXML.Type)
            {
                btnCheck.Enabled = false;
                chkServerSideSampling.Checked = true;
            }
            else
            {
                btnCheck.Enabled = true;
            }

            if (newType == "LUM")
            {
                chkIsTriad.Text = "Is HAL Configuration";
            }
            else
            {
                chkIsTriad.Text = "Is Triad Configuration";
            }
        }

        /// <summary>
        /// On leaving the box, leading and trailing spaces are removed after a warning. Setting
        /// Text fires txtDescription_TextChanged, which stores the trimmed description.
        /// </summary>
        private void txtDescription_TextLeaved(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null)
            {
                string descr = txtDescription.Text.Trim();
                if (descr.Length < txtDescription.Text.Length)
                {
                    MessageBox.Show("The Description has leading and/or trailing spaces, they are removed", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtDescription.Text = descr;
                }
            }
        }

        /// <summary>
        /// The description is stored on every keystroke and the node text is rebuilt as
        /// "Description - Type". LoadData's reselection matches that text.
        /// </summary>
        private void txtDescription_TextChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                licenseServerBase.Description = txtDescription.Text;
                parentNode.Text = licenseServerBase.Description + " - " + licenseServerBase.LicenseManagerType.ToString();
                _changed = true;
            }
        }

        private void numericUpDownSampleRate_ValueChanged(object sender, EventArgs e)
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                // The control has no decimal places, so the converted value is the whole number of
                // seconds shown.
                licenseServerBase.SampleRate = Convert.ToInt32(numericUpDownSampleRate.Value);
                _changed = true;
            }
        }

        private void cmbTimeZones_SelectedValueChanged(object sender, EventArgs e)
        {
            try
            {
                TreeNode parentNode = GetSelectedParentNode();
                if (parentNode != null && parentNode.Tag != null && parentNode.Tag is LicenseServerBase)
                {
                    LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                    if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                    {
                        // During selection loading the box is cleared first, and the guard skips
                        // that fire. After load a null selection is ignored, so a server's zone is
                        // never overwritten with nothing.
                        if (cmbTimeZones.SelectedValue != null)
                        {
                            licenseServerBase.IsModified = true;
                            licenseServerBase.TimeZone = cmbTimeZones.SelectedValue.ToString();
                        }
                    }
                    _changed = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error changing timezone", ex);
                MessageBox.Show("An error occurred. Please check log file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// True when every row after the first is blank in ID, host and port, and its Password
        /// value is empty or the default "Set". Example: [host1, new-row line] gives true; [host1,
        /// host2, new-row line] gives false.
        /// </summary>
        private bool isOnlyFirstRowFilled()
        {
            int rows = dataGridViewHosts.Rows.Count;

            for (int i = 1; i < rows; i++)
            {
                if ((dataGridViewHosts.Rows[i].Cells["ColumnID"].Value != null && dataGridViewHosts.Rows[i].Cells["ColumnID"].Value.ToString().Length != 0) ||
                    (dataGridViewHosts.Rows[i].Cells["ColumnHostName"].Value != null && dataGridViewHosts.Rows[i].Cells["ColumnHostName"].Value.ToString().Length != 0) ||
                    (dataGridViewHosts.Rows[i].Cells["ColumnPort"].Value != null && dataGridViewHosts.Rows[i].Cells["ColumnPort"].Value.ToString().Length != 0) ||
                    (dataGridViewHosts.Rows[i].Cells["Password"].Value != null && dataGridViewHosts.Rows[i].Cells["Password"].Value.ToString().Length != 0 && !dataGridViewHosts.Rows[i].Cells["Password"].Value.ToString().Equals("Set")))
                {
                    return false;
                }
            }

            return true;
        }

        private void chkIsTriad_CheckedChanged(object sender, EventArgs e)
        {
            if (!chkIsTriad.Checked)
            {
                // RowCount includes the new-row line, so more than 1 means at least one row beyond
                // the first.
                if (dataGridViewHosts.RowCount > 1)
                {
                    if (isOnlyFirstRowFilled())
                    {
                        dataGridViewHosts.AllowUserToAddRows = false;
                        _changed = true;
                    }
                    else
                    {
                        MessageBox.Show("Delete additional servers before unchecking the Triad/HAL configuration box", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Re-checking fires this handler again, which stores IsTriad True and
                        // re-allows added rows before this call returns.
                        chkIsTriad.Checked = true;
                        return;
                    }
                }
            }

            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }
                if (chkIsTriad.Checked)
                {
                    if (licenseServerBase.LicenseManagerType == "LUM")
                    {
                        ShowClusterInfo(true);
                    }
                    // IsTriad holds the char form of the IsTriad enum, the same conversion
                    // treeViewServers_AfterSelect compares against.
                    licenseServerBase.IsTriad = Convert.ToChar(IsTriad.True);
                }
                else
                {
                    ShowClusterInfo(false);
                    licenseServerBase.IsTriad = Convert.ToChar(IsTriad.False);
                }

                _changed = true;
            }

            // Same rule as on selection: a non-triad server keeps the new-row line only while it
            // has no hosts.
            if (!chkIsTriad.Checked)
            {
                if (dataGridViewHosts.RowCount > 0)
                    dataGridViewHosts.AllowUserToAddRows = false;
                else
                    dataGridViewHosts.AllowUserToAddRows = true;
            }
            else
            {
                dataGridViewHosts.AllowUserToAddRows = true;
            }
        }

        /// <summary>
        /// Disabling also unchecks the box, storing ServerSideSampling '1', unless the type is App
        /// Manager, whose stored state is kept.
        /// </summary>
        private void EnableRemoteSampling(bool enable, bool isAppManager)
        {
            if (enable)
            {
                chkServerSideSampling.Enabled = true;
            }
            else
            {
                if (!isAppManager)
                {
                    chkServerSideSampling.Checked = false;
                }

                chkServerSideSampling.Enabled = false;
            }
        }

        private void ShowClusterInfo(bool show)
        {
            txtClusterName.Visible = show;
            lblCluster.Visible = show;
        }

        private void ShowDslsInfo(bool show)
        {
            chkDSLSShowAllocations.Visible = show;
        }

        /// <summary>
        /// Hiding the option also clears the box, so a hidden option never stays enabled on the
        /// server.
        /// </summary>
        private void ShowTokenSupportInfo(bool show)
        {
            chkEnableTokenSupport.Visible = show;
            btnHelpEnableTokenSupport.Visible = show;
            if (!show)
                chkEnableTokenSupport.Checked = false;
        }

        /// <summary>
        /// Shown only with a selected server, whose VendorName fills the box. That fill fires
        /// txtVendorName_TextChanged, which ignores it during selection loading.
        /// </summary>
        private void ShowVendor(bool show)
        {
            txtVendorName.Visible = show;
            lblVendor.Visible = show;
            if (show)
            {
                txtVendorName.Text = _selectedServer.VendorName;
            }
        }

        /// <summary>
        /// Accepts any string that parses as a positive int. Examples: "abc" shows the numeric
        /// message, "0" the positive message, "27000" is valid and clears only those two messages.
        /// A failure disables save, Add and Remove; CheckRowValidation turns them back on.
        /// </summary>
        private bool ValidatePortValue(object value)
        {
            bool valid = false;

            int port;
            if (!int.TryParse(value.ToString(), out port))
            {
                lblError.Text = "Value must be numeric!";
                lblError.Visible = true;
            }
            else if (port <= 0)
            {
                lblError.Text = "Value must be positive!";
                lblError.Visible = true;
            }
            else
            {
                valid = true;
                if (lblError.Text == "Value must be numeric!" || lblError.Text == "Value must be positive!")
                {
                    lblError.Visible = false;
                }
            }

            if (!valid)
            {
                configurationForm.SetControlButtonsMode(false);
                BtnAdd.Enabled = false;
                btnRemove.Enabled = false;
            }

            return valid;
        }

        private void dataGridViewHosts_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Control_TextChanged calls this with null arguments, so the guard makes that call do
            // nothing.
            if (e != null)
            {
                string columnName = dataGridViewHosts.Columns[e.ColumnIndex].Name;
                bool isNewRow = dataGridViewHosts.Rows[e.RowIndex].IsNewRow;

                // A port typed on the new-row line is validated only once the row exists, by
                // CheckRowValidation. Host names are trimmed as they are committed.
                if (columnName == ColumnPort.Name && !isNewRow)
                {
                    if (!ValidatePortValue(e.FormattedValue))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else if (columnName == ColumnHostName.Name)
                {
                    string newValue = e.FormattedValue.ToString();
                    dataGridViewHosts[e.ColumnIndex, e.RowIndex].Value = newValue.Trim();
                }
            }
        }

        private void dataGridViewHosts_RowValidated(object sender, DataGridViewCellEventArgs e)
        {
            // Resets the flag set just before the grid is cleared in treeViewServers_AfterSelect.
            if (_gridRowsCleared)
            {
                _gridRowsCleared = false;
            }
            try
            {
                // After a real row is committed in non-triad mode, the new-row line is removed, so
                // a second host can't be started.
                if (!dataGridViewHosts.Rows[e.RowIndex].IsNewRow)
                {
                    if (!chkIsTriad.Checked)
                    {
                        if (dataGridViewHosts.RowCount > 0)
                            dataGridViewHosts.AllowUserToAddRows = false;
                        else
                            dataGridViewHosts.AllowUserToAddRows = true;
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error("Error validating row", ex);
            }
        }

        private void dataGridViewHosts_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            // In non-triad mode removing the only host brings back the new-row line so a
            // replacement can be entered.
            if (!chkIsTriad.Checked)
            {
                if (dataGridViewHosts.RowCount > 0)
                    dataGridViewHosts.AllowUserToAddRows = false;
                else
                    dataGridViewHosts.AllowUserToAddRows = true;
            }
        }

        private void dataGridViewHosts_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // Every committed cell edit rebuilds the server's hosts from the grid. Exceptions
                // from a half-filled row only go to the console.
                UpdateHostsInTreeView();
                _changed = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the selected server's LMHosts and child nodes with one entry per committed grid
        /// row. The hidden ID column converts to 0 for rows typed by the user. An empty or blank
        /// Password Tag leaves LoginPassword unset; otherwise the trimmed Tag is stored.
        /// </summary>
        private void UpdateHostsInTreeView()
        {
            TreeNode parentNode = GetSelectedParentNode();
            if (parentNode != null && parentNode.Tag is LicenseServerBase)
            {
                LicenseServerBase licenseServerBase = (LicenseServerBase)parentNode.Tag;
                if (_isAfterLoad && !_inTreeViewServersAfterSelect)
                {
                    licenseServerBase.IsModified = true;
                }

                if (licenseServerBase.LMHosts != null)
                {
                    licenseServerBase.LMHosts.Clear();
                    parentNode.Nodes.Clear();
                }
                foreach (DataGridViewRow row in dataGridViewHosts.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        int id = Convert.ToInt32(row.Cells["ColumnID"].Value);
                        string name = row.Cells["ColumnHostName"].Value.ToString().Trim();
                        int port = Convert.ToInt32(row.Cells["ColumnPort"].Value);
                        string password = string.Empty;
                        if (row.Cells["Password"].Tag != null)
                            password = row.Cells["Password"].Tag.ToString().Trim();

                        if (licenseServerBase.LMHosts == null)
                        {
                            licenseServerBase.LMHosts = new List<LMHostBase>();
                        }

                        if (password == string.Empty)
                        {
                            licenseServerBase.LMHosts.Add(new LMHostBase { ID = id, Port = port, Hostname = name.Trim() });
                        }
                        else
                        {
                            licenseServerBase.LMHosts.Add(new LMHostBase { ID = id, Port = port, Hostname = name.Trim(), LoginPassword = password });
                        }

                        // Uses the same "port@host" form as LoadData.
                        parentNode.Nodes.Add(port + "@" + name.Trim());
                    }
                }
            }
        }

        /// <summary>
        /// Matches by reference, not by description. Selecting the node fires
        /// treeViewServers_AfterSelect.
        /// </summary>
        public void SelectServerNode(LicenseServerBase server)
        {
            foreach (TreeNode node in treeViewServers.Nodes)
            {
                if (node.Tag is LicenseServerBase && node.Tag == server)
                {
                    treeViewServers.SelectedNode = node;
                }
            }
        }

        public IList<LicenseServerConfiguration> GetConfigServers()
        {
            // A new list in tree order each call. Removed servers are not in the tree, so they
            // come only through DeletedServers.
            IList<LicenseServerConfiguration> servers = new List<LicenseServerConfiguration>();
            foreach (TreeNode node in treeViewServers.Nodes)
            {
                if (node.Tag is LicenseServerConfiguration)
                {
                    servers.Add((LicenseServerConfiguration)node.Tag);
                }
            }
            return servers;
        }

        #region private members

        private ConfigurationForm configurationForm;
        /// <summary>
        /// Set by almost every edit and by LoadData, and exposed read-only through Changed.
        /// </summary>
        private bool _changed = false;
        private bool _isLightVersion = false;
        /// <summary>
        /// True only while treeViewServers_AfterSelect copies a server into the controls. Handlers
        /// check it to tell that programmatic fill from user edits.
        /// </summary>
        private bool _inTreeViewServersAfterSelect = false;
        /// <summary>
        /// Key of the plugin manager instance whose initiators ExecuteLMCommand uses.
        /// </summary>
        const string NONE_CUSTOMER_ID = "none";
        #endregion
        #region overrides

        /// <summary>
        /// Set in treeViewServers_AfterSelect and read by validation, the credentials dialog, the
        /// clock-sync check, ShowVendor and ExecuteLMCommand. It is null until the first selection.
        /// </summary>
        private LicenseServerBase _selectedServer = null;
        private HelpLicenseServersForm helpLicenseServersForm;

        /// <summary>
        /// The App Manager type name, compared against both combo items and stored server types.
        /// </summary>
        private const string LicenseServerTypeAppManager = "BravaTia App Manager";

        public List<LicenseServerConfiguration> DeletedServers
        {
            get { return _removedServers; }
        }

        public bool Changed
        {
            get { return _changed; }
        }

        /// <summary>
        /// Set by the caller once loading is done. Before that, handlers don't mark servers
        /// modified, the cluster, vendor and time-zone handlers don't store values, and LoadData
        /// may open the help form.
        /// </summary>
        private bool _isAfterLoad;
        public bool IsAfterLoad
        {
            get
            {
                return _isAfterLoad;
            }
            set
            {
                _isAfterLoad = value;
            }
        }

        private bool _gridRowsCleared = false;

        /// <summary>
        /// Built in ServersPanel_Load. Item 1's text is rewritten on each triad check.
        /// </summary>
        private ContextMenu _checkTriadOptions;
        #endregion

        #endregion

        /// <summary>
        /// Hooks the grid's editor so validation runs on each keystroke instead of only when the
        /// row is left.
        /// </summary>
        private void DataGridViewHosts_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            e.Control.TextChanged += Control_TextChanged;
            currentGridTextbox = e.Control;
            currentGridTextbox.TextChanged += Control_TextChanged;
        }

        private Control currentGridTextbox;
        /// <summary>
        /// One logger for the whole panel, named after the declaring type.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private void Control_TextChanged(object sender, EventArgs e)
        {
            // Dummy event arguments are used because only the side effects matter here: error
            // label, save buttons, Add and Remove. The Cancel result is discarded.
            CheckRowValidation(new DataGridViewCellCancelEventArgs(0, 0));
            dataGridViewHosts_CellValidating(null, null);

        }

        /// <summary>
        /// Sorts ports numerically, so 9000 comes before 27000 instead of after it as text. Both
        /// cells must hold integer text, or int.Parse throws.
        /// </summary>
        private void DataGridViewHosts_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            if(e.Column.Name == ColumnPort.Name)
            {
                e.SortResult = int.Parse(e.CellValue1.ToString()).CompareTo(int.Parse(e.CellValue2.ToString()));
                e.Handled = true;
            }
        }
    }
}
