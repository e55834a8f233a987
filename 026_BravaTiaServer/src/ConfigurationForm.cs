/*
 * Drives an options window for the server. The constructor reads local app-config settings, loads
 * license-manager plugins and their config tabs from a plugin XML file, then copies configuration,
 * licensing flags, server lists and LDAP lists out of an XmlAnalyzer into fields; the Load event
 * pushes those fields into the panels and checkboxes. Apply validates the server list, writes UI
 * values back into the shared _configList dictionary and sends an update through ServerConnector.
 * GetConfigUpdateResponse handles the reply: on success it saves local settings, may repoint the
 * connector to a new UI port, and requests a fresh configuration that ReloadConfigResponse loads
 * back into the form. _restartNeeded is raised by ChangeThatNeedRestartOccurred and cleared on
 * each reload, and it decides whether Apply restarts the Windows service; Import and Export follow
 * the same send-then-callback pattern.
 */
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Server.Controls;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Properties;
using BravaTia.Server.Utils;
using BravaTia.Server.Controls.LDAP;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using ServiceHelper = SeltaNo.Shared.ConfigurationUI.ServiceHelper;

namespace BravaTia.Server
{
    public partial class ConfigurationForm : Form
    {
        /// <summary>
        /// Returns the form that most recently ran InitializeForm. It stays null until the first
        /// constructor call reaches the end of InitializeForm, and each reload reassigns it to the
        /// same form.
        /// </summary>
        public static ConfigurationForm Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Key under which the constructor registers a LMPluginsManager in
        /// LMPluginsManager.Instance. Every later plugin lookup in this form indexes with the same
        /// key, so the registration and the lookups must keep using this one constant.
        /// </summary>
        private const string _noneCustomerId = "none";
        private string _configFile;
        /// <summary>
        /// Created in InitializeForm from config_tooltips.xml beside the executing assembly and
        /// replaced on every reload. The help buttons call ShowToolTip on it, so it has to exist
        /// before any help button is clicked.
        /// </summary>
        internal ToolTipForm _tipForm;
        /// <summary>
        /// _restartNeeded is set by ChangeThatNeedRestartOccurred and cleared by LoadSettings.
        /// _showRestartForm and _startService come from the constructor and choose how Apply
        /// restarts the service. The two version flags only affect the window title.
        /// </summary>
        private bool _restartNeeded, _showRestartForm, _startService, _isLightVersion, _isLiveMonitoringVersion;
        private string _masterID;
        /// <summary>
        /// These three flags carry the outcome of GetConfigUpdateResponse back to btnSave_Click,
        /// which resets the first two before every save.
        /// </summary>
        private bool _updateConfigSucceed, _showMessage = false, _sessionExpiredOrNotExist = false;
        /// <summary>
        /// Name-keyed configuration entries from the server. LoadConfigSettings reads them into
        /// controls, SaveConfigSettings and SaveConfigSettingsPlugins write back into the same
        /// Config objects, and the whole dictionary is sent on Apply.
        /// </summary>
        private Dictionary<string, Config> _configList = null;
        private IList<LicenseServerConfiguration> _configServerList = null;
        private IList<LdapDomain> _configLdapDomainList = null;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so every instance of the form reads and writes one shared session ID. The
        /// SessionID property exposes it, and each request built here embeds its value at the
        /// moment it is built.
        /// </summary>
        private static string _userSessionID = "";
        /// <summary>
        /// Filled by InitTabButtons. The two colours are the selected and unselected backgrounds
        /// shared by all five navigation buttons.
        /// </summary>
        List<Button> _tabButtonsList;
        Color _tabButtonUnclickedColor, _tabButtonClickedColor;
        /// <summary>
        /// File last chosen in the export dialog. It is the target written when the export reply
        /// arrives, and its folder is the starting point of the next export if that file still
        /// exists.
        /// </summary>
        private string _path;
        /// <summary>
        /// Plugin description file name read from the app config by LoadSettingsFromConfig.
        /// InitLicenseManagersPlugins falls back to LicenseServerPlugin.xml when it is null or
        /// empty.
        /// </summary>
        private string _pluginPath;

        private static ConfigurationForm _instance = null;

        bool _isOnload = true;
        /// <summary>
        /// Assembly version of SeltaNo.exe found beside the tool, or empty. It is used in the
        /// window title and passed to the About box.
        /// </summary>
        private string _jalderenServerVersion = "";
        /// <summary>
        /// The order of calls matters. InitTabButtons needs the designer buttons.
        /// LoadSettingsFromConfig must set _pluginPath before InitLicenseManagersPlugins reads it.
        /// Plugins must be registered before InitializeForm and the Load handler, since
        /// LoadConfigSettings walks the registered plugin initiators. Passing true for isInit makes
        /// this the only InitializeForm call that selects the License Servers page.
        /// </summary>
        public ConfigurationForm(XmlAnalyzer analyzer, string userSessionID, string configFile, bool showRestartForm, bool startService)
        {
            InitializeComponent();
            InitTabButtons();
            _configFile = configFile;
            LoadSettingsFromConfig(_configFile);
            InitLicenseManagersPlugins();
            InitializeForm(analyzer, userSessionID, configFile, showRestartForm, startService, true);
        }

        /// <summary>
        /// Other code can replace the session ID through the setter. Authenticate and every later
        /// request pick up the new value, because they read _userSessionID when they build their
        /// message.
        /// </summary>
        public string SessionID
        {
            get { return _userSessionID; }
            set { _userSessionID = value; }
        }

        /// <summary>
        /// Read-only; refreshed from the analyzer each time InitializeForm runs and copied into
        /// lblOpenLMIDValue by the Load handler.
        /// </summary>
        public string MasterID
        {
            get { return _masterID; }
        }

        /// <summary>
        /// Collects the five navigation buttons so HandleTabButtonSelection can reset them
        /// together. It also marks License Servers as selected, to match the page InitializeForm
        /// opens first.
        /// </summary>
        private void InitTabButtons()
        {
            _tabButtonsList = new List<Button>();
            _tabButtonsList.Add(btnLicenseServerBases);
            _tabButtonsList.Add(btnAdvanced);
            _tabButtonsList.Add(btnChangePortConfiguration);
            _tabButtonsList.Add(btnActiveDirectory);
            _tabButtonsList.Add(btnLicenseManager);

            // Captured from the designer colour before the selected button is recoloured below.
            // Reading it afterwards would make the selected and unselected colours identical.
            _tabButtonUnclickedColor = btnLicenseServerBases.BackColor;
            _tabButtonClickedColor = Color.LightSteelBlue;
            foreach (Button button in _tabButtonsList)
            {
                // Setting the hover colour equal to the back colour stops a button from changing
                // shade under the mouse, so only selection changes its look.
                button.FlatAppearance.MouseOverBackColor = button.BackColor;
            }
            btnLicenseServerBases.BackColor = _tabButtonClickedColor;
            btnLicenseServerBases.FlatAppearance.MouseOverBackColor = btnLicenseServerBases.BackColor;
        }

        /// <summary>
        /// Enables or disables Apply and Close together. It is internal, so code elsewhere in the
        /// assembly can call it.
        /// </summary>
        internal void SetControlButtonsMode(bool enabled)
        {
            btnCancel.Enabled = btnSave.Enabled = enabled;
        }

        /// <summary>
        /// Loads the plugins listed in the plugin file and registers a fresh LMPluginsManager under
        /// _noneCustomerId. For each plugin it adds the initiator, the license server types that
        /// plugin describes and its configuration control, then builds one tab per control.
        /// </summary>
        private void InitLicenseManagersPlugins()
        {
            if (string.IsNullOrEmpty(_pluginPath))
            {
                _pluginPath = "LicenseServerPlugin.xml";
            }
            // The cast assumes LoadPlugins returns an IList of LoadedPlugin; any other runtime
            // type throws InvalidCastException inside the constructor.
            IList<PluginsLoader<IPluginInitiator>.LoadedPlugin> plugins = (IList<PluginsLoader<IPluginInitiator>.LoadedPlugin>)PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(_pluginPath);
            LMPluginsManager.Instance.Add(_noneCustomerId, new LMPluginsManager());

            foreach (PluginsLoader<IPluginInitiator>.LoadedPlugin plugin in plugins)
            {
                LMPluginsManager.Instance[_noneCustomerId].AddPluginInitiator(plugin.Plugin);
                LMPluginsManager.Instance[_noneCustomerId].AddSupportedLicenseServerType(plugin.PluginDescriptors, plugin.Plugin.LicenseManagerType);
                LMPluginsManager.Instance[_noneCustomerId].AddLicenseServerTypeConfigControl(plugin.Plugin.LicenseManagerType, plugin.Plugin);
            }
            // Runs after the loop, so every plugin's control is already in
            // SupportedTypesConfigControls when the tabs are built.
            InitConfigToolLmPluginControls();
        }

        /// <summary>
        /// Adds one TabPage to tabControlLMs per entry in SupportedTypesConfigControls, named and
        /// titled after the entry key, with the control docked to fill it. With no plugins loaded,
        /// the LM Tools page shows an empty tab control.
        /// </summary>
        private void InitConfigToolLmPluginControls()
        {
            foreach (KeyValuePair<string, LicenseServerTypeConfigControl> item in LMPluginsManager.Instance[_noneCustomerId].SupportedTypesConfigControls)
            {
                TabPage lmConfigPage = new TabPage();
                lmConfigPage.Controls.Add(item.Value);
                item.Value.Dock = DockStyle.Fill;
                lmConfigPage.Location = new Point(4, 22);
                lmConfigPage.Name = String.Format("tabPage{0}", item.Key);
                lmConfigPage.Padding = new Padding(3);
                lmConfigPage.Size = new Size(760, 514);
                lmConfigPage.TabIndex = 0;
                lmConfigPage.Text = item.Key;
                lmConfigPage.UseVisualStyleBackColor = true;

                this.tabControlLMs.Controls.Add(lmConfigPage);
            }
        }

        /// <summary>
        /// Pushes the fields filled by InitializeForm into the controls, so it depends on the
        /// constructor having run InitializeForm first. It then builds the title; for example, a
        /// light build with no server executable beside the tool gets BravaTia Server Light -
        /// Options. Light takes precedence over Live Monitoring when both flags are set.
        /// </summary>
        private void ConfigurationForm_Load(object sender, EventArgs e)
        {
            LoadSettings(_configServerList, _configLdapDomainList);

            string formTitle = "BravaTia Server";

            // The label is only set here, so a reload that brings a different master ID does not
            // change the label while the form stays open.
            lblOpenLMIDValue.Text = _masterID;

            if (_isLightVersion)
            {
                formTitle += " Light";
            }
            else if (_isLiveMonitoringVersion)
            {
                formTitle += " Live Monitoring";
            }

            // Empty unless InitializeForm found SeltaNo.exe beside the tool, so the version part
            // is added only when that file exists.
            if (_jalderenServerVersion.Trim() != "")
            {
                formTitle += " Version " + _jalderenServerVersion;
            }

            formTitle += " - Options";
            Text = formTitle;
            _isOnload = false;

            // CheckedChanged fires only when the value changes, so if the checkbox ends up
            // unchecked after loading, its handler may never run and the time picker would stay
            // enabled. This line sets the start state directly.
            if (!chkResolveDNS.Checked)
            {
                timeToResolveDNS.Enabled = false;
            }
        }

        /// <summary>
        /// Marks the link visited and opens the help page through the shell's default handler. The
        /// link is hidden in the designer, so it is reachable only if other code makes it visible.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            linkLabel1.Links[0].Visited = true;
            Process.Start("http://www.product.example/index.php?option=com_openwiki&Itemid=11&id=start#server_configuration");
        }

        /// <summary>
        /// Runs the whole Apply cycle. SaveSettings validates and sends, then the flags set by
        /// GetConfigUpdateResponse pick the outcome: a restart with or without a dialog, a success
        /// box, a login dialog or a failure box. Those flags reflect the reply only if the callback
        /// has run by the time SendMessage returns inside SaveSettings.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;

            // Reset before sending, so a success left over from an earlier Apply cannot be read as
            // this one's result.
            _updateConfigSucceed = false;
            _showMessage = true;

            // Captured before SaveSettings. Reloading after a successful save calls LoadSettings,
            // which resets _restartNeeded to false.
            bool restartNeeded = _restartNeeded;
            try
            {
                // False means a server-list or LDAP check failed and already showed its own
                // message, so nothing was sent to the server.
                if (!SaveSettings())
                {
                    Cursor = Cursors.Default;
                    return;
                }
                if (_updateConfigSucceed)
                {
                    if (restartNeeded)
                    {
                        // Two settings choose the path. When both the app setting showRestartForm
                        // and the constructor's flag are true, the dialog is built with true. When
                        // only the app setting is true, it is built with false. When the app
                        // setting is false, the service restarts without asking.
                        if (BravaTia.Server.Properties.Settings.Default.showRestartForm && _showRestartForm)
                        {
                            RestartServiceForm restartServiceForm = new RestartServiceForm(true);
                            DialogResult dialogResult = restartServiceForm.ShowDialog();
                            restartServiceForm.Dispose();
                            // Invalidates the area the dialog covered, so the form repaints
                            // underneath it.
                            this.Invalidate(restartServiceForm.Bounds, true);
                            if (dialogResult == DialogResult.OK)
                            {
                                // RestartService returns immediately when _startService is false,
                                // so choosing OK does nothing in that case.
                                RestartService();
                            }
                        }
                        else if (BravaTia.Server.Properties.Settings.Default.showRestartForm && !_showRestartForm)
                        {
                            RestartServiceForm restartServiceForm = new RestartServiceForm(false);
                            DialogResult dialogResult = restartServiceForm.ShowDialog();
                            restartServiceForm.Dispose();
                            this.Invalidate(restartServiceForm.Bounds, true);
                            if (dialogResult == DialogResult.OK)
                            {
                                RestartService();
                            }
                        }
                        else if (!BravaTia.Server.Properties.Settings.Default.showRestartForm)
                        {
                            RestartService();
                        }
                    }
                    else
                    {
                        // Shown only when no restart was needed. After a restart, RestartService
                        // reports its own failures and no success box appears.
                        MessageBox.Show(string.Format("Update configuration succeed"),
                            "Update Configuration", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                else if (_sessionExpiredOrNotExist)
                {
                    // For an expired session, GetConfigUpdateResponse sets this flag without
                    // showing anything, so this login dialog is the only feedback the user gets.
                    UserAuthentication userAuthenticationForm = new UserAuthentication(AuthenticationReason.Apply, true);
                    userAuthenticationForm.ShowDialog(this);
                }
                else if (!_updateConfigSucceed && _showMessage)
                {
                    // GetConfigUpdateResponse clears _showMessage after showing the server's own
                    // error text, which keeps this generic box from appearing a second time. A
                    // permission-denied reply leaves the flag set, so this box follows that
                    // reply's own message.
                    MessageBox.Show("Failed updating configuration to server", "Update Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            catch (Exception)
            {
                // Any exception from validation, saving, sending or the restart lands here. The
                // cursor is restored by the lines below the catch.
                MessageBox.Show("Failed updating configuration to server." + Environment.NewLine + "Make sure BravaTia server is up & running.", "Update Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            _showMessage = true;
            Cursor = Cursors.Default;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void linkLabelAboutBravaTia_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Passes the server version, which may be empty, to the About dialog and shows it
            // modally.
            AboutForm aboutForm = new AboutForm(_jalderenServerVersion);
            aboutForm.ShowDialog();
        }

        /// <summary>
        /// Restarts the Windows service, then waits for the server to answer again by asking it for
        /// the configuration. The UI thread stays blocked throughout, because the task is waited on
        /// synchronously and the retries sleep on the calling thread.
        /// </summary>
        private void RestartService()
        {
            if (_startService == false)
            {
                return;
            }
            Cursor = Cursors.WaitCursor;
            Task<string> task = new Task<string>(RestartServiceTask);
            task.Start();
            task.Wait();
            // A non-empty result is an error text from RestartServiceTask and is shown as it is;
            // no reload is attempted in that case.
            if (!string.IsNullOrEmpty(task.Result))
            {
                Cursor = Cursors.Default;
                MessageBox.Show(task.Result);
                return;
            }
            else
            {
                // request the configuration download
                string xmlRequest = XMLBuilder.BuildGetConfigRequest(false, _userSessionID);
                int trial = 0;
                _logger.Info("Go to send ConfigRequest to Server after restart");
                // A reply goes to ReloadConfigResponse, which reloads the form and clears
                // _restartNeeded.
                bool bBravaTiaIsUp = ServerConnector.Instance.SendMessage(xmlRequest, ReloadConfigResponse, 120);
                // Wait until my win service is up (if was not up)
                while (!bBravaTiaIsUp && trial < 40)
                {
                    // At most 40 retries, 4 seconds apart, so after the first attempt the loop
                    // sleeps up to 160 seconds in total, plus whatever time each SendMessage
                    // takes. The logged trial number starts at 2, because trial is incremented
                    // before the log line adds one.
                    ++trial;
                    System.Threading.Thread.Sleep(4000);
                    _logger.InfoFormat("BravaTia is still not UP - trying again (trial number: {0})", trial + 1);
                    bBravaTiaIsUp = ServerConnector.Instance.SendMessage(xmlRequest, ReloadConfigResponse, 120);
                }

                Cursor = Cursors.Default;
                if (!bBravaTiaIsUp)
                {
                    MessageBox.Show("Something is going wrong, please reopen the Configuration form", "BravaTia connection failed!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Logged on both outcomes, including after the connection-failed box.
                _logger.Info("ConfigRequest was sent to Server after restart");
            }
        }

        /// <summary>
        /// Stops and then starts the service returned by ServiceHelper, and returns whatever
        /// StartService returns; RestartService treats any non-empty result as an error. Any
        /// exception becomes an ERROR text asking for a manual start. The using block disposes the
        /// ServiceController on every path.
        /// </summary>
        private string RestartServiceTask()
        {
            string retstr = "";
            using (ServiceController sc = ServiceHelper.GetBravaTiaService())
            {
                try
                {
                    ServiceHelper.StopService(sc, _logger);
                    string errMsg;
                    retstr = ServiceHelper.StartService(sc, out errMsg);
                }
                catch (Exception e)
                {
                    _logger.Error("Error starting BravaTia Service", e);
                    retstr = "ERROR - " + e.Message + ".\r\nStart the service manually.";
                }
            }
            return retstr;
        }

        private bool ValidateNumber(int keyValue)
        {
            bool returnValue = false;

            if ((keyValue < 48 || keyValue > 57) && (keyValue < 96 || keyValue > 105) && keyValue != 110 && keyValue != 190 && keyValue != 8 && keyValue != 46 && keyValue != 37 && keyValue != 39)
            {
                returnValue = true;
            }

            return returnValue;
        }

        #region Initial Settings From BravaTia Server
        /// <summary>
        /// Copies everything the form needs from a server configuration reply into fields and
        /// control properties. Both the constructor and ReloadConfigResponse call it, so any step
        /// added here runs again on every reload. It does not fill the editable controls;
        /// LoadSettings does that.
        /// </summary>
        private void InitializeForm(XmlAnalyzer analyzer, string userSessionID, string configFile, bool showRestartForm, bool startService, bool isInit = false)
        {
            _configList = analyzer.GetConfigElements();

            panelServers.IsReadLicenseFileLicensed = analyzer.IsReadLicenseFileLicensed;
            panelServers.IsTokenFlexLicensed = analyzer.IsTokenFlexLicensed;
            panelServers.NumberLicensedPorts = analyzer.NumberOfLicensedPorts;
            panelActiveDirectory.IsLDAPLicensed = analyzer.IsLDAPLicensed;
            _isLightVersion = analyzer.IsLightVersion;
            _isLiveMonitoringVersion = analyzer.IsLiveMonitoringVersion;
            _masterID = analyzer.MasterID;
           
            // Kept in fields rather than loaded here. The Load handler and ReloadConfigResponse
            // pass them to LoadSettings.
            _configServerList = analyzer.GetConfigServerElements(false);
            _configLdapDomainList = analyzer.GetConfigLdapDomainsElements();

            _startService = startService;
            _showRestartForm = showRestartForm;
            _userSessionID = userSessionID;

            // The form is kept on top only when the restart form is not in use.
            if (showRestartForm)
            {
                TopMost = false;
            }
            else
            {
                TopMost = true;
            }

            // CodeBase is a URI, so it is turned into a local path before the folder is taken. The
            // tooltip file and the server executable are both looked up in that folder.
            Uri exeUri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            string configToolFolder = Path.GetDirectoryName(exeUri.LocalPath);
            _tipForm = new ToolTipForm(configToolFolder + "\\config_tooltips.xml");

            string serverExePath = configToolFolder + "\\SeltaNo.exe";
            // When SeltaNo.exe is absent, the version keeps its previous value. That value is
            // empty on first load, so the title and the About box then show no version.
            if (File.Exists(serverExePath))
            {
                AssemblyName aName = AssemblyName.GetAssemblyName(serverExePath);
                _jalderenServerVersion = aName.Version.ToString();
            }

            // Only the constructor passes true, so a reload leaves the user on the page they are
            // viewing.
            if (isInit)
            {
                ShowLicenseServerBasesPanel();
            }

            // Set last, so Instance is not published until the fields above are filled.
            _instance = this;
        }

        /// <summary>
        /// Fills the servers panel, the plain settings and the LDAP panel from the given lists and
        /// _configList, then clears _restartNeeded because the controls now match the server. Any
        /// call to ChangeThatNeedRestartOccurred made during the loads above is overwritten by that
        /// last line.
        /// </summary>
        private void LoadSettings(IList<LicenseServerConfiguration> configServerList, IList<LdapDomain> configAdDomainList)
        {
            LoadConfigServerSettings(configServerList);
            LoadConfigSettings();
            LoadConfigAdDomainsSettings(configAdDomainList);
            _restartNeeded = false;
        }

        /// <summary>
        /// Reads two entries from the applicationSettings section of the given config file: the
        /// enforced privacy flag and the plugin file name. A missing entry leaves its control or
        /// field unchanged. A value other than True or False makes Convert.ToBoolean throw
        /// FormatException.
        /// </summary>
        private void LoadSettingsFromConfig(string configfile)
        {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = configfile;
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            ClientSettingsSection clientSection = (ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections.Get("BravaTia.Server.Properties.Settings");

            SettingElement germanyLaws = clientSection.Settings.Get("enforce_german_privacy_laws");
            if (germanyLaws != null)
            {
                // Setting Checked raises the permanent checkbox's CheckedChanged handler when the
                // value changes, and that handler already checks and locks the privacy box. The
                // block below repeats this and also hides the permanent checkbox, so an enforced
                // setting cannot be turned off from this form.
                chkFixGermanyPrivacyLaw.Checked = Convert.ToBoolean(germanyLaws.Value.ValueXml.InnerText.Trim());
                if (Convert.ToBoolean(germanyLaws.Value.ValueXml.InnerText.Trim()))
                {
                    chkGermanyPrivacyLaw.Checked = true;
                    chkGermanyPrivacyLaw.Enabled = false;
                    chkFixGermanyPrivacyLaw.Visible = false;
                }
            }
            
            SettingElement pluginConfigFile = clientSection.Settings.Get("LicenseServerPluginConfigFileName");
            if (pluginConfigFile != null)
            {
                _pluginPath = pluginConfigFile.Value.ValueXml.InnerText.Trim();
            }
        }

        /// <summary>
        /// Does nothing when _configList is null, which also leaves the ports panel untouched.
        /// Otherwise it first hands each plugin type its own settings and initialises that type's
        /// control. It then maps the known keys onto the ports data and the Advanced page
        /// checkboxes; any other key is ignored.
        /// </summary>
        private void LoadConfigSettings()
        {
            if (_configList != null)
            {
                PortsData portsData = new PortsData();
                try
                {
                    // Loop through parameters type and load
                    foreach (LicenseManager.Plugin.IPluginInitiator _licenseServerInitiator in LMPluginsManager.Instance[_noneCustomerId].PluginInitiators.Values)
                    {
                        // Both casts assume the concrete plugin classes. A failed cast is caught
                        // by the outer handler, which skips the remaining plugins but still loads
                        // the plain settings below.
                        PluginInitiator licenseServerInitiator = (PluginInitiator)_licenseServerInitiator;
                        // GetConfigs returns only the names that exist in _configList, so a plugin
                        // missing a setting gets a smaller dictionary rather than an error.
                        var configs = GetConfigs(((LicenseServerType)licenseServerInitiator.LicenseManagerType).ConfigNames);

                        ((LicenseServerType)licenseServerInitiator.LicenseManagerType).InitConfigItems(configs);
                        LicenseServerTypeConfigControl ltcc = null;
                        try
                        {
                            _logger.DebugFormat("Fetching configuration form control for {0}", licenseServerInitiator.LicenseManagerType.Type);
                            if (LMPluginsManager.Instance[_noneCustomerId].SupportedTypesConfigControls.ContainsKey(licenseServerInitiator.LicenseManagerType.Type))
                            {
                                ltcc = LMPluginsManager.Instance[_noneCustomerId].SupportedTypesConfigControls[licenseServerInitiator.LicenseManagerType.Type];
                            }
                            else
                            {
                                _logger.DebugFormat("{0} does not have configuration form control", licenseServerInitiator.LicenseManagerType.Type);
                            }
                        }
                        catch(Exception ex)
                        {
                            _logger.Error("Error", ex);
                        }
                        
                        // InitUI is called only after InitConfigItems has received this plugin's
                        // values, and only for types that registered a control.
                        if(ltcc != null)
                        {
                            ltcc.InitUI();
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error", ex);
                }


                foreach (KeyValuePair<string, Config> pair in _configList)
                {
                    // Keys are trimmed before matching, so a stored name with surrounding spaces
                    // still maps to its control.
                    switch (pair.Key.Trim())
                    {
                        #region Load Ports Configs
                        case "agent_listener_port":
                            portsData.AgentPort = pair.Value.ConfigVal;
                            break;
                        case "agent_listener_secure":
                            // Any value other than true, in any letter case, counts as false;
                            // every ToLower comparison below follows the same rule.
                            portsData.AgentSSL = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                        case "ui_listener_port":
                            portsData.UIPort = pair.Value.ConfigVal;
                            break;
                        case "ui_listener_secure":
                            portsData.UISSL = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                        case "logging_listener_port":
                            portsData.BrokerPort = pair.Value.ConfigVal;
                            break;
                        case "logging_listener_secure":
                            portsData.BrokerSSL = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                        case "api_service_port":
                            portsData.APIServicePort = pair.Value.ConfigVal;
                            break;
                        case "api_port_secured":
                            portsData.ApiListenerSSL = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                        case "router_service_port":
                            portsData.RouterServicePort = pair.Value.ConfigVal;
                            break;
                        case "router_port_secured":
                            portsData.RouterListenerSSL = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                        case "run_dns_resolving":
                            // Convert.ToBoolean accepts only True or False, ignoring case. Any
                            // other text throws FormatException out of this method and into the
                            // Load handler.
                            chkResolveDNS.Checked = Convert.ToBoolean(pair.Value.ConfigVal.Trim());
                            break;
                        case "dns_resolve_time":
                            // A time-only string such as 02:30:00 parses to today's date at that
                            // time; the picker shows only the time part.
                            timeToResolveDNS.Value = Convert.ToDateTime(pair.Value.ConfigVal.Trim());
                            break;
                        #endregion
                        case "user_privacy_mode":
                            chkGermanyPrivacyLaw.Checked = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                        case "support_spacious_usernames":
                            chkSupportSpaciousUserNames.Checked = pair.Value.ConfigVal.ToLower() == "true";
                            break;
                    }
                }
                // Load Port configs
                panelPorts.SetValues(portsData);
            }
        }

        /// <summary>
        /// A null list leaves the panel unchanged and IsAfterLoad as it was. Otherwise IsAfterLoad
        /// is set only after LoadData finishes.
        /// </summary>
        private void LoadConfigServerSettings(IList<LicenseServerConfiguration> configServerList)
        {
            if (configServerList != null)
            {
                panelServers.LoadData(configServerList);
                panelServers.IsAfterLoad = true;
            }
        }

        private void LoadConfigAdDomainsSettings(IList<LdapDomain> configAdDomainList)
        {
            // A null list leaves the LDAP panel unchanged.
            if (configAdDomainList != null)
            {
                panelActiveDirectory.LoadData(configAdDomainList);
            }
        }
        #endregion

        /// <summary>
        /// Server changes are collected only when the servers panel reports a change; otherwise
        /// both lists stay null, are sent as null, and ValidateConfigServerList passes. The LDAP
        /// panel saves its own domains and can stop the Apply. SaveConfigSettings writes the
        /// controls into _configList before the request is built, so the request carries the edited
        /// values. The method returns true once the message is handed to ServerConnector, whatever
        /// the reply turns out to be.
        /// </summary>
        private bool SaveSettings()
        {
            IList<LicenseServerConfiguration> tempConfigServerList = null;
            List<LicenseServerConfiguration> deletedServers = null;

            if (panelServers.Changed == true)
            {
                tempConfigServerList = panelServers.GetConfigServers();
                deletedServers = panelServers.DeletedServers;
            }
            if (!ValidateConfigServerList(tempConfigServerList))
            {
                return false;
            }

            if (!panelActiveDirectory.SaveConfigAdDomains())
            {
                return false;
            }

            SaveConfigSettings();

            string xmlToSend = XMLBuilder.BuildConfigUpdateRequest(panelActiveDirectory.Changed, _userSessionID, tempConfigServerList, deletedServers, _configList,
                null, null,
                panelActiveDirectory.GetConfigADDomainList(), null, false);

            ServerConnector.Instance.SendMessage(xmlToSend, GetConfigUpdateResponse, 120, true);
            return true;
        }

        /// <summary>
        /// Returns true for a null list. It first rejects more than one server of type BravaTia App
        /// Manager. It then checks only servers with IsModified set and stops with a warning box at
        /// the first failure. LUM triads need a cluster name, and RMS servers need a vendor name of
        /// at most 100 characters. Every modified server needs a non-blank description that no
        /// other server in the list shares, at least one host, and no host and port pair used by
        /// another server.
        /// </summary>
        private bool ValidateConfigServerList(IList<LicenseServerConfiguration> configServerList)
        {
            if (configServerList != null)
            {
                // Counts across the whole list, not only modified servers, so two App Manager
                // entries block Apply even if neither was edited.
                int applicationsManagersCounter = configServerList.Count(x => x.LicenseManagerType == "BravaTia App Manager");
                if (applicationsManagersCounter > 1)
                {
                    MessageBox.Show("We detected you already have BravaTia Applications Manager. Only one Applications Manager Server can be configured in this version.",
                        "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }

            bool validateConfigServers = true;
            if (configServerList == null)
            {
                return validateConfigServers;
            }

            foreach (LicenseServerConfiguration server in configServerList.Where(s => s.IsModified))
            {
                if (server.LicenseManagerType == "LUM" && server.IsTriad == Convert.ToChar(IsTriad.True) && string.IsNullOrWhiteSpace(server.ClusterName))
                {
                    // Switches to the servers page and selects the offending server so the user
                    // sees the field. The description and host checks further down show their
                    // message without doing this.
                    btnLicenseServerBases_Click(btnLicenseServerBases, new EventArgs());
                    panelServers.SelectServerNode(server);
                    MessageBox.Show("The cluster name can not be empty.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    validateConfigServers = false;
                    break;
                }
                if (server.LicenseManagerType == "RMS")
                {
                    if (string.IsNullOrWhiteSpace(server.VendorName))
                    {
                        btnLicenseServerBases_Click(btnLicenseServerBases, new EventArgs());
                        panelServers.SelectServerNode(server);
                        MessageBox.Show("The vendor name can not be empty.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        validateConfigServers = false;
                        break;
                    }
                    else
                    {
                        // A vendor name of 101 characters fails; exactly 100 passes.
                        if (server.VendorName.Length > 100)
                        {
                            btnLicenseServerBases_Click(btnLicenseServerBases, new EventArgs());
                            panelServers.SelectServerNode(server);
                            MessageBox.Show("The vendor name cannot be longer than 100 characters", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            validateConfigServers = false;
                            break;
                        }
                    }
                }
                if (server.Description.IsNullOrWhiteSpace())
                {
                    MessageBox.Show("Please fill description", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    validateConfigServers = false;
                    break;
                }
                // String Equals is an ordinal, case-sensitive comparison, so Main and main count
                // as different descriptions. ReferenceEquals keeps the server being checked from
                // matching itself.
                if (configServerList.Where(s => s.Description.Equals(server.Description) && !ReferenceEquals(s, server)).Any())
                {
                    MessageBox.Show("Server Description must be unique.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    validateConfigServers = false;
                    break;
                }
                if (server.LMHosts.IsNullOrEmpty())
                {
                    MessageBox.Show("The server \"" + server.Description + "\" must have hostname and port definition.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    validateConfigServers = false;
                    break;
                }

                //Validate that no other server in use same combination of hostname and port
                bool stopActions = false;
                // Example: if server A has host lic1 on port 27000 and server B also lists lic1 on
                // 27000, the first match is reported with both descriptions and validation stops.
                // Hostnames are compared exactly, so names that differ only in letter case are not
                // treated as duplicates.
                foreach (LMHostBase server2 in server.LMHosts)
                {
                    var results = configServerList.Where(s => s != server && s.LMHosts.Any(x => x.Hostname == server2.Hostname && x.Port == server2.Port));
                    if (results.Any())
                    {
                        MessageBox.Show(string.Format("Duplicate hostname and port:{0}({1}@{2}) on: [{3}] [{4}]{5}",
                            Environment.NewLine, server2.Port, server2.Hostname, server.Description, results.First().Description, Environment.NewLine),
                            "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        validateConfigServers = false;
                        stopActions = true;
                        break;
                    }
                }
                // Needed because the inner break only leaves the host loop; this line ends the
                // server loop too.
                if (stopActions)
                {
                    break;
                }
            }

            return validateConfigServers;
        }

        

        /// <summary>
        /// Builds a name-to-value dictionary for the requested names from _configList. Names not
        /// present are logged at debug level and skipped, and a null _configList gives an empty
        /// dictionary. A name repeated in iList makes Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetConfigs(IList<string> iList)
        {
            Dictionary<string, string> configs = new Dictionary<string, string>();
            if (_configList != null)
            {
                foreach (string item in iList)
                {
                    if (_configList.ContainsKey(item))
                    {
                        configs.Add(item, _configList[item].ConfigVal);
                    }
                    else
                    {
                        _logger.Debug(string.Format("_configList does not conatains {0}", item));
                    }
                }
            }

            return configs;
        }

        /// <summary>
        /// Callback for the Apply request; it starts by assuming success. An error reply clears the
        /// success flag and then either marks an expired session without showing anything, or shows
        /// the server's message and clears _showMessage. A permission-denied reply shows its own
        /// box. Only a success reply saves the local config file, updates the connection when the
        /// UI port or its SSL setting changed, and asks the server for the new configuration.
        /// </summary>
        public void GetConfigUpdateResponse(string response)
        {
            _updateConfigSucceed = true;
            _sessionExpiredOrNotExist = false;
            XmlAnalyzer analyzer = new XmlAnalyzer(response);
            if (analyzer.TypeOfMessage == MessageTypes.ErrorResponse)
            {
                string errorMessage = analyzer.GetErrorMessage();
                _updateConfigSucceed = false;
                // Expiry is detected by this exact text inside the error message; btnSave_Click
                // shows the login dialog when it sees the flag.
                if (errorMessage.Contains("Session does not exist or expired"))
                {
                    _sessionExpiredOrNotExist = true;
                    return;
                }
                else
                {
                    _showMessage = false;
                    MessageBox.Show(errorMessage, "BravaTia configuration update error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }
            else if (analyzer.TypeOfMessage == MessageTypes.PermissionDeniedResponse)
            {
                _updateConfigSucceed = false;
                MessageBox.Show("You don't have permission to change settings.", "Action denied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (analyzer.TypeOfMessage == MessageTypes.SuccessResponse)
            {
                // Save settings to config file
                SaveSettingsToConfig(_configFile);

                //Check port and protocol changed
                PortsData portsData = panelPorts.GetValues();
                // Compares the new UI port and SSL flag with the values this tool currently
                // connects with. For example, if the stored port is 8080 and the panel now says
                // 8443, both the config file and the connector switch to 8443, so the reload
                // request below uses the new port. A non-numeric UI port makes Convert.ToInt32
                // throw FormatException.
                if (portsData.UISSL != BravaTia.Server.Properties.Settings.Default.seltano_secured_connection || Convert.ToInt32(portsData.UIPort.Trim()) != BravaTia.Server.Properties.Settings.Default.bravatia_port)
                {
                    _logger.InfoFormat("Server port/ssl-setting changed to: {0}/{1}. Updating connector + local settings before restart", portsData.UIPort, portsData.UISSL);
                    AppConfigHelper.ChangePortAndServerInConfigFile(BravaTia.Server.Properties.Settings.Default.seltano, portsData.UIPort, "" + portsData.UISSL);
                    ServerConnector.Instance.SetServerPort(BravaTia.Server.Properties.Settings.Default.seltano, Convert.ToInt32(portsData.UIPort), portsData.UISSL);
                }

                string getConfigRequest = XMLBuilder.BuildGetConfigRequest(false, _userSessionID);
                // The reply goes to ReloadConfigResponse, which rebuilds the form from the saved
                // configuration and clears _restartNeeded.
                ServerConnector.Instance.SendMessage(getConfigRequest, ReloadConfigResponse, 120, true);
                return;
            }
        }

        /// <summary>
        /// Copies control values into the existing Config objects of _configList, matched by
        /// ConfigName. A name with no matching entry is not added, so a setting the server did not
        /// send is never written back. Booleans are stored as True or False, which
        /// LoadConfigSettings reads back through its lower-case comparison. The DNS time is stored
        /// as HH:mm:ss, for example 02:30:00. Plugin settings are merged last.
        /// </summary>
        private void SaveConfigSettings()
        {
            #region Save Ports Configs
            PortsData portsData = panelPorts.GetValues();
            #endregion

            foreach (Config item in _configList.Values)
            {
                switch (item.ConfigName)
                {
                    #region Save Ports Configs
                    case "agent_listener_port":
                        item.ConfigVal = portsData.AgentPort;
                        break;
                    case "agent_listener_secure":
                        item.ConfigVal = portsData.AgentSSL + "";
                        break;
                    case "ui_listener_port":
                        item.ConfigVal = portsData.UIPort;
                        break;
                    case "ui_listener_secure":
                        item.ConfigVal = portsData.UISSL + "";
                        break;
                    case "logging_listener_port":
                        item.ConfigVal = portsData.BrokerPort;
                        break;
                    case "logging_listener_secure":
                        item.ConfigVal = portsData.BrokerSSL + "";
                        break;
                    case "api_service_port":
                        item.ConfigVal = portsData.APIServicePort;
                        break;
                    case "api_port_secured":
                        item.ConfigVal = portsData.ApiListenerSSL + "";
                        break;
                    case "router_service_port":
                        item.ConfigVal = portsData.RouterServicePort;
                        break;
                    case "router_port_secured":
                        item.ConfigVal = portsData.RouterListenerSSL + "";
                        break;
                    case "run_dns_resolving":
                        item.ConfigVal = chkResolveDNS.Checked.ToString();
                        break;
                    case "dns_resolve_time":
                        item.ConfigVal = timeToResolveDNS.Value.ToString("HH:mm:ss");
                        break;
                    #endregion
                    case "user_privacy_mode":
                        item.ConfigVal = chkGermanyPrivacyLaw.Checked.ToString();
                        break;
                    case "support_spacious_usernames":
                        item.ConfigVal = chkSupportSpaciousUserNames.Checked.ToString();
                        break;
                }
            }
            SaveConfigSettingsPlugins();
        }

        /// <summary>
        /// First lets every plugin control save its data, then copies each license server type's
        /// ConfigItems into _configList. Existing entries get the new value and category 5; missing
        /// ones are created as string entries with category 5, so every plugin item ends up in the
        /// request. The types come from the static LMPluginsManager.LicenseManagersTypes, not from
        /// the manager registered under _noneCustomerId.
        /// </summary>
        private void SaveConfigSettingsPlugins()
        {
            foreach(LicenseServerTypeConfigControl ltcc in LMPluginsManager.Instance[_noneCustomerId].SupportedTypesConfigControls.Values)
            {
                ltcc.SaveData();
            }
            foreach (KeyValuePair<string, ILicenseServerType> serverType in LMPluginsManager.LicenseManagersTypes)
            {
                foreach (KeyValuePair<string, string> item in ((LicenseServerType)serverType.Value).ConfigItems)
                {
                    if (_configList.ContainsKey(item.Key))
                    {
                        _configList[item.Key].ConfigVal = item.Value;
                        _configList[item.Key].ConfigCategory = 5;
                    }
                    else
                    {
                        Config config = new Config();
                        config.ConfigName = item.Key;
                        config.ConfigType = "string";
                        config.ConfigCategory = 5;
                        config.ConfigVal = item.Value;
                        _configList.Add(item.Key, config);
                    }
                }
            }
        }
        /// <summary>
        /// Writes two entries of the local app config file, and runs only after the server has
        /// accepted the update. enforce_german_privacy_laws takes the permanent checkbox value, and
        /// first_time_execution becomes False. Each element is removed, edited and added back so
        /// the settings collection registers the change; missing entries are not created. Full save
        /// mode writes the whole section.
        /// </summary>
        private void SaveSettingsToConfig(string configfile)
        {
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = configfile;
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            ClientSettingsSection clientSection = (ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections.Get("BravaTia.Server.Properties.Settings");

            SettingElement germanyLaws = clientSection.Settings.Get("enforce_german_privacy_laws");
            if (germanyLaws != null)
            {
                clientSection.Settings.Remove(germanyLaws);
                germanyLaws.Value.ValueXml.InnerText = chkFixGermanyPrivacyLaw.Checked.ToString().Trim();
                clientSection.Settings.Add(germanyLaws);
            }

            SettingElement firstTime = clientSection.Settings.Get("first_time_execution");
            if (firstTime != null)
            {
                clientSection.Settings.Remove(firstTime);
                firstTime.Value.ValueXml.InnerText = "False";
                clientSection.Settings.Add(firstTime);
            }

            config.Save(ConfigurationSaveMode.Full);
        }

        private void btnChangePortConfiguration_Click(object sender, EventArgs e)
        {
            // The cast means this handler must only be attached to buttons. Validation code also
            // calls btnLicenseServerBases_Click directly, passing that button as the sender.
            HandleTabButtonSelection((Button)sender);
            tabControlPanels.SelectTab(tabPagePorts);
        }

        /// <summary>
        /// Resets all five navigation buttons to the unselected colour and highlights the given
        /// one. The hover colour is kept equal to the back colour, so hovering shows no change.
        /// </summary>
        private void HandleTabButtonSelection(Button button)
        {
            foreach (Button item in _tabButtonsList)
            {
                item.BackColor = _tabButtonUnclickedColor;
                item.FlatAppearance.MouseOverBackColor = item.BackColor;
            }
            button.BackColor = _tabButtonClickedColor;
            button.FlatAppearance.MouseOverBackColor = button.BackColor;
        }

        private void btnLicenseServerBases_Click(object sender, EventArgs e)
        {
            HandleTabButtonSelection((Button)sender);
            ShowLicenseServerBasesPanel();
        }
        
        private void btnLicenseManager_Click(object sender, EventArgs e)
        {
            HandleTabButtonSelection((Button)sender);
            tabControlPanels.SelectTab(tabPagePluginConfig);
        }

        /// <summary>
        /// Only selects the page. Unlike the button handler, it does not change the button
        /// highlight, which is why InitTabButtons marks License Servers as selected at the start.
        /// </summary>
        private void ShowLicenseServerBasesPanel()
        {
            tabControlPanels.SelectTab(tabPageLicenseServerBases);
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            HandleTabButtonSelection((Button)sender);
            tabControlPanels.SelectTab(tabPageAdvance);
        }

        /// <summary>
        /// The page is selected first, so an unlicensed user sees the LDAP page behind the
        /// CustomMessageBox.
        /// </summary>
        private void btnActiveDirectory_Click(object sender, EventArgs e)
        {
            HandleTabButtonSelection((Button)sender);
            tabControlPanels.SelectTab(tabPageLDAP);

            if (panelActiveDirectory.IsLDAPLicensed == false)
            {
                CustomMessageBox customMessageBox = new CustomMessageBox();
                customMessageBox.ShowDialog();
            }
        }

        private void btnSoftwareUpdates_Click(object sender, EventArgs e)
        {
            panelServers.Visible = false;
            panelAdvanced.Visible = false;
            panelActiveDirectory.Visible = false;
            panelPorts.Visible = false;
        }

        private void btnSoftwareRegistration_Click(object sender, EventArgs e)
        {
            panelServers.Visible = false;
            panelAdvanced.Visible = false;
            panelActiveDirectory.Visible = false;
            panelPorts.Visible = false;
        }

        private void btnProjects_Click(object sender, EventArgs e)
        {
            panelServers.Visible = false;
            panelAdvanced.Visible = false;
            panelActiveDirectory.Visible = false;
            panelPorts.Visible = false;
        }

        private void chkResolveDNS_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps the time picker usable only while daily resolving is on; the Load handler sets
            // the start state.
            timeToResolveDNS.Enabled = chkResolveDNS.Checked;
        }

        private void txtLMSamplingRate_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = ValidateNumber(e.KeyValue);
        }

        private void txtProductsTimeInterval_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = ValidateNumber(e.KeyValue);
        }

        /// <summary>
        /// Checking Set as permanent forces the privacy box on and locks it; unchecking unlocks it
        /// but leaves it checked. The value reaches the local config only after a successful Apply,
        /// through SaveSettingsToConfig.
        /// </summary>
        private void chkFixGermanyPrivacyLaw_CheckedChanged(object sender, EventArgs e)
        {
            if (chkFixGermanyPrivacyLaw.Checked)
            {
                chkGermanyPrivacyLaw.Checked = true;
                chkGermanyPrivacyLaw.Enabled = false;
                return;
            }
            chkGermanyPrivacyLaw.Enabled = true;
        }

        /// <summary>
        /// Passes the update dialog the features_products_url setting, or an empty string when that
        /// setting is absent, together with the products_features table name.
        /// </summary>
        private void btnUpdateProductFeatureTable_Click(object sender, EventArgs e)
        {
            string featuresProductsUrl = "";
            if (_configList.ContainsKey("features_products_url"))
            {
                featuresProductsUrl = _configList["features_products_url"].ConfigVal.Trim();
            }
            UpdateProductFeaturesForm frm = new UpdateProductFeaturesForm(_userSessionID, featuresProductsUrl, "products_features");
            frm.ShowDialog(this);//Uses in order to appear over the configuration form in multi monitor
        }

        /// <summary>
        /// Works like the product feature update but with features_packages_url and the
        /// features_packages table. button14 is wired to this handler as well.
        /// </summary>
        private void btnUpdateFeaturePackage_Click(object sender, EventArgs e)
        {
            string featuresPackagesUrl = "";
            if (_configList.ContainsKey("features_packages_url"))
            {
                featuresPackagesUrl = _configList["features_packages_url"].ConfigVal.Trim();
            }
            UpdateProductFeaturesForm frm = new UpdateProductFeaturesForm(_userSessionID, featuresPackagesUrl, "features_packages");
            frm.ShowDialog(this);//Uses in order to appear over the configuration form in multi monitor
        }

        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            StringBuilder url = new StringBuilder("mailto:sales@product.example");
            url.Append("?subject=Extend BravaTia ");
            url.Append(_jalderenServerVersion);
            url.Append(" Evaluation Period");
            Process.Start(url.ToString());
        }

        private void btnRequestExtensionNow_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start("http://www.product.example/index.php?option=com_forme&fid=4&version=" + _jalderenServerVersion);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error sending extension request"), ex);
            }
        }

        private DateTime ReadExtensionCode(string code)
        {
            DateTime calculatedEvaluationExpiryDate = (DateTime)SqlDateTime.MinValue;
            int jalderenUnits = code.IndexOf("jalderen%");
            if (jalderenUnits > -1)
            {
                if (code.Length >= jalderenUnits + 4 + 8)
                {
                    string dateString = code.Substring(jalderenUnits + 4, 8);
                    calculatedEvaluationExpiryDate = ReadDate(dateString);
                }
            }
            return calculatedEvaluationExpiryDate;
        }

        private DateTime ReadDate(string dateString)
        {
            DateTime retValue = (DateTime)SqlDateTime.MinValue;

            StringBuilder sbDeduct1 = new StringBuilder("");
            int digit;
            for (int i = 0; i < dateString.Length; i++)
            {
                if (int.TryParse(dateString[i].ToString(), out digit))
                {
                    sbDeduct1.Append((digit + 1) % 10);
                }
            }

            string deduct1 = sbDeduct1.ToString();

            if (deduct1.Length == 8)
            {
                int dd = Convert.ToInt32(deduct1.Substring(0, 2));
                int mm = Convert.ToInt32(deduct1.Substring(2, 2));
                int yyyy = Convert.ToInt32(deduct1.Substring(4, 4));

                retValue = new DateTime(yyyy, mm, dd);
            }

            return retValue;
        }

        private void chkAgentAutomaticUpdates_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Each help button passes its own tip identifier and itself to the shared ToolTipForm.
        /// _tipForm is created in InitializeForm, so these handlers depend on the constructor
        /// having run.
        /// </summary>
        private void btnHelpResolveWorkstation_Click(object sender, EventArgs e)
        {
            _tipForm.ShowToolTip("65", btnHelpResolveWorkstation);
        }

        private void btnHelpComplyGermanyPrivacyLaw_Click(object sender, EventArgs e)
        {
            _tipForm.ShowToolTip("66", btnHelpComplyGermanyPrivacyLaw);
        }

        private void btnHelpSupportSpaciousUserName_Click(object sender, EventArgs e)
        {
            _tipForm.ShowToolTip("68", btnHelpSupportSpaciousUserName);
        }

        /// <summary>
        /// Wired to both button12 and btnHelpUpdateProductFeatureTable, but the tip is always
        /// anchored to btnHelpUpdateProductFeatureTable.
        /// </summary>
        private void btnHelpUpdateProductFeatureTable_Click(object sender, EventArgs e)
        {
            _tipForm.ShowToolTip("73", btnHelpUpdateProductFeatureTable);
        }

        /// <summary>
        /// Wired to both button15 and btnHelpUpdateFeatures_PackagesTable, but the tip is always
        /// anchored to btnHelpUpdateFeatures_PackagesTable.
        /// </summary>
        private void btnHelpUpdateFeatures_PackagesTable_Click(object sender, EventArgs e)
        {
            _tipForm.ShowToolTip("76", btnHelpUpdateFeatures_PackagesTable);
        }

        /// <summary>
        /// Reads an exported file and, only when the first attribute of the first child of the
        /// document's first node has the value ConfigList, extracts every configuration section and
        /// sends them as one update request. Other files are ignored without a message. The wait
        /// cursor set here is restored by GetImportResponse or by the catch block.
        /// </summary>
        private void btnImport_Click(object sender, EventArgs e)
        {
            var browse = new OpenFileDialog();
            browse.Title = "Select BravaTia Export File";
            browse.DefaultExt = "xml";
            browse.FileName = "BravaTiaExportFile.xml";
            browse.Filter = "XML files|*.xml";
            string fileName = "";
            XmlDocument xmlNode = null;
            XmlAttributeCollection attributeCollection = null;
            if (browse.ShowDialog() == DialogResult.OK)
            {
                Cursor = Cursors.WaitCursor;
                fileName = Path.GetFullPath(browse.FileName);
                if (fileName != "" && File.Exists(fileName))
                {
                    xmlNode = new XmlDocument();
                    // A null resolver stops the document from loading external DTDs or entities
                    // referenced in the file.
                    xmlNode.XmlResolver = null;
                    try
                    {
                        xmlNode.Load(fileName);
                        if (xmlNode != null)
                        {
                            XmlNode childXmlNode = xmlNode.FirstChild.FirstChild;
                            if (childXmlNode != null)
                            {
                                attributeCollection = childXmlNode.Attributes;
                            }
                            if (attributeCollection != null)
                            {
                                if (attributeCollection[0].Value == "ConfigList")
                                {
                                    XmlAnalyzer analyzer = new XmlAnalyzer(xmlNode);
                                    IList<LicenseServerConfiguration> configServerList = analyzer.GetConfigServerElements(true);
                                    IList<LdapDomain> configActiveDirectoryList = analyzer.GetConfigLdapDomainsElements();
                                    Dictionary<string, Config> configList = analyzer.GetConfigElements();
                                    IList<ConfigDontSave> configDontSaveList = analyzer.GetConfigDontSaveElements();
                                    IList<ConfigUnreported> configUnreportedList = analyzer.GetConfigUnreportedElements();
                                    IList<MonitoredProcess> configMonitoredProcessesList = analyzer.GetConfigMonitoredProcessesRequest();

                                    // Unlike Apply, this passes no deleted-server list, and it
                                    // includes the don't-save, unreported and monitored-process
                                    // lists read from the file.
                                    string xmlToSend = XMLBuilder.BuildConfigUpdateRequest(true, _userSessionID, configServerList,
                                        null, configList, configDontSaveList, configUnreportedList, configActiveDirectoryList, configMonitoredProcessesList, true);

                                    ServerConnector.Instance.SendMessage(xmlToSend, GetImportResponse, 120, true);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Cursor = Cursors.Default;
                        MessageBox.Show("There was an error importing the file", "Settings Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        _logger.Error("Error importing data xml", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the cursor. On success it reports the result and requests the configuration
        /// again, so ReloadConfigResponse shows the imported values. An error reply only points the
        /// user to the log, and any other reply type does nothing more.
        /// </summary>
        public void GetImportResponse(string response)
        {
            Cursor = Cursors.Default;
            XmlAnalyzer analyzer = new XmlAnalyzer(response);
            if (analyzer.TypeOfMessage == MessageTypes.ErrorResponse)
            {
                MessageBox.Show("Import process failed. Please refer to log file for more details.", "Import process failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (analyzer.TypeOfMessage == MessageTypes.SuccessResponse)
            {
                MessageBox.Show("Import process finished successfully.", "Import process", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                //Reload settings
                string getConfigRequest = XMLBuilder.BuildGetConfigRequest(false, _userSessionID);
                ServerConnector.Instance.SendMessage(getConfigRequest, ReloadConfigResponse, 120, true);
                return;
            }
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            // The chosen path is stored in _path before sending, because GetExportResponse writes
            // to _path when the reply arrives. The previous path's folder is offered only if that
            // file still exists.
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.DefaultExt = "xml";
            saveDialog.FileName = "BravaTiaExportFile.xml";
            if (_path != null && _path.Trim() != "" && File.Exists(_path))
            {
                saveDialog.InitialDirectory = Path.GetDirectoryName(_path);
            }
            if (saveDialog.ShowDialog(this) == DialogResult.OK)
            {
                _path = saveDialog.FileName;
                string xmlString = XMLBuilder.BuildGetExportRequest(SessionID);
                Cursor = Cursors.WaitCursor;
                ServerConnector.Instance.SendMessage(xmlString, GetExportResponse, 120, true);
            }
        }

        /// <summary>
        /// An error containing expired opens the login dialog centred on this form. For example, a
        /// form 900 high at Top 100 with a dialog 300 high gives top 100 + (900 - 300) / 2 = 400. A
        /// configuration reply is written as received, overwriting the chosen file.
        /// </summary>
        private void GetExportResponse(string response)
        {
            Cursor = Cursors.Default;
            XmlAnalyzer analyzer = new XmlAnalyzer(response);
            if (analyzer.TypeOfMessage == MessageTypes.ErrorResponse)
            {
                if (response.Contains("expired"))
                {
                    UserAuthentication userAuthenticationForm = new UserAuthentication(AuthenticationReason.Export, true);
                    int top = this.Top + ((this.Height - userAuthenticationForm.Height) / 2);
                    int left = this.Left + ((this.Width - userAuthenticationForm.Width) / 2);
                    userAuthenticationForm.Location = new Point(left, top);
                    userAuthenticationForm.ShowDialog(this);
                }
                else
                {
                    MessageBox.Show("An error has occurred");
                }
                return;
            }
            else if (analyzer.TypeOfMessage == MessageTypes.ConfigurationResponse)
            {
                string content = response;
                StreamWriter writer = new StreamWriter(_path);
                // Adds a line break after every >, so <a><b/></a> is written as three lines: <a>,
                // <b/> and </a>, each followed by a newline.
                content = content.Replace(">", ">\n");

                writer.Write(content);
                writer.Close();
                MessageBox.Show("Settings were exported successfully", "Settings export Succeeded", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Handles every reply to a configuration request. A configuration reply reruns
        /// InitializeForm without switching pages, reloads the controls (which clears
        /// _restartNeeded) and re-reads the local config file. An expired session asks the user to
        /// log in, offering a second chance before the application exits. Any other error is logged
        /// and shown, then the application exits.
        /// </summary>
        private void ReloadConfigResponse(string response)
        {
            XmlAnalyzer analyzer = new XmlAnalyzer(response);
            if (analyzer.TypeOfMessage == MessageTypes.ConfigurationResponse)
            {
                InitializeForm(analyzer, _userSessionID, _configFile, _showRestartForm, _startService);
                LoadSettings(_configServerList, _configLdapDomainList);

                // Re-read after LoadSettings, so the enforced privacy setting from the local file
                // is applied on top of what the server sent.
                LoadSettingsFromConfig(_configFile);
            }
            else if (analyzer.TypeOfMessage == MessageTypes.ErrorResponse)
            {

                if (response.Contains("expired"))
                {
                    UserAuthentication userAuthenticationForm = new UserAuthentication(AuthenticationReason.Apply, false);
                    if (userAuthenticationForm.ShowDialog(this) == DialogResult.OK)
                    {
                        Authenticate();
                    }
                    else if (MessageBox.Show("Click \"Yes\" to authenticate or \"No\" to close application", "Authentication Cancleled", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    {
                        Authenticate();
                    }
                    else
                    {
                        Application.Exit();
                    }
                }
                else
                {
                    string errorMessage = analyzer.GetErrorMessage();
                    _logger.Error(string.Format("Error Reloading Configuration: {0}", errorMessage));
                    MessageBox.Show(errorMessage, "Reloading Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Application.Exit();
                }
            }
            // Reached on every path, including after Application.Exit, since Exit returns to this
            // method rather than leaving it.
            panelActiveDirectory.RefreshDomainTree();
        }

        /// <summary>
        /// Resends the configuration request with the value _userSessionID holds at that moment,
        /// and reports a connection failure when SendMessage returns false. A reply comes back into
        /// ReloadConfigResponse.
        /// </summary>
        private void Authenticate()
        {
            _logger.InfoFormat("Authenticated now. New session ID: {0}. Resending \"GetConfig\" message to server", _userSessionID);
            Cursor = Cursors.WaitCursor;
            string xmlRequest = XMLBuilder.BuildGetConfigRequest(false, _userSessionID);
            bool bBravaTiaIsUp = ServerConnector.Instance.SendMessage(xmlRequest, ReloadConfigResponse, 120);
            Cursor = Cursors.Default;
            if (!bBravaTiaIsUp)
            {
                MessageBox.Show("Something is going wrong, please reopen the Configuration form", "BravaTia connection failed!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ConfigurationForm_Resize(object sender, EventArgs e)
        {
            // Keeps the background panel 100 pixels shorter than the whole window; for example, a
            // window height of 850 gives a panel height of 750. Height includes the border and
            // title bar, unlike ClientSize.
            panelBackground.Height = this.Height - 100;
        }

        /// <summary>
        /// Has the EventHandler signature so it can be subscribed to change events. It only raises
        /// the flag, which btnSave_Click reads before saving and LoadSettings clears.
        /// </summary>
        internal void ChangeThatNeedRestartOccurred(object sender, EventArgs e)
        {
            _restartNeeded = true;
        }
    }
}
