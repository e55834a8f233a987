/*
 * Tracks, for each customer, which BravaTia features the license allows and how current usage
 * compares with the licensed quantities. Each customer gets one manager from a static registry.
 * The manager sends XML requests to a LicenseFilesManager registered under the same customer name
 * and parses the XML replies. CheckLicensing runs the full pass: it reads the license type, asks
 * for each feature's quantity, sets the Is...Licensed flags, records counts in UsageInfo and
 * reports overuse through the event log, console alerts and optional e-mail. Start runs one pass
 * and, for the "none" customer, schedules a daily repeat. The UI and compliance getters read
 * whatever state the last pass left.
 */
using log4net;
using NHibernate;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.Router;
using BravaTia.Server.Enums;
using BravaTia.Server.Properties;
using BravaTia.Server.Utils;
using BravaTia.Server.VO.Licensing;
using SeltaNo.Shared.Mail.Workers;
using SeltaNo.Shared.Mail.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;
using LicenseServer = BravaTia.LicenseManager.Shared.Domain.LicenseServer;

namespace BravaTia.Server.Logic.Licensing
{
    /// <summary>
    /// Holds the licensing state of one customer. The constructor is private, so instances come
    /// only from Instance, which keeps one per customer name. Most public flags are plain settable
    /// properties, but within this class they are written only by the Check... methods during a
    /// CheckLicensing pass.
    /// </summary>
    internal class BravaTiaLicensingManager
    {
        /// <summary>
        /// These three strings are the message argument passed to OnLicenseChange, so subscribers
        /// can compare the message against these fields to tell which transition happened. The
        /// first two are raised only through the public Notify methods; the third is raised by
        /// CheckRolesLicensed when it turns off ACL use.
        /// </summary>
        public static readonly string DowngradeTrialToLiveMonitoring = "DowngradeTrialToLiveMonitoring";
        public static readonly string UpgradeLightToTrial = "UpgradeLightToTrial";
        public static readonly string DowngradeToLightOrLiveMonitoring = "DowngradeToLightOrLiveMonitoring";
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(BravaTiaLicensingManager));

        /// <summary>
        /// Registry of managers keyed by customer name. Instance and RemoveInstance take _lock
        /// before they add or remove an entry.
        /// </summary>
        static Dictionary<string, BravaTiaLicensingManager> _instances = _instances = new Dictionary<string, BravaTiaLicensingManager>();
        static object _lock = new object();


        /// <summary>
        /// Created only in Start for the "none" customer. Its first interval runs to one minute
        /// past the next midnight; after the first run the callback changes the interval to one
        /// day.
        /// </summary>
        System.Timers.Timer _licensingTimer;
        private bool _shouldStop;
        string _customerName;

        /// <summary>
        /// 0 while no timer callback is running and 1 while one is. LicensingTimer_Elapsed uses
        /// Interlocked.CompareExchange on it, so a second callback that arrives during a check does
        /// nothing.
        /// </summary>
        private int _synchPoint = 0;
        /// <summary>
        /// Marked volatile so a value set by Start on one thread is seen by other threads that read
        /// IsStarted.
        /// </summary>
        private volatile bool _isStarted;
        /// <summary>
        /// Set by CheckBravaTiaLicense, which resets it to None at the start of every pass and
        /// assigns the parsed type only when the license reads correctly. Later checks in the same
        /// pass branch on this value.
        /// </summary>
        public BravaTiaLicenseTypes BravaTiaLicenseType { get; set; }
        /// <summary>
        /// Defaults to License_Usage_Monitoring during a successful type check and becomes
        /// Options_File when the LICENSE_TYPE value carries the OptionsFile_ prefix.
        /// </summary>
        public BravaTiaLicensingProduct BravaTiaLicensingProduct { get; set; }
        /// <summary>
        /// Holds the boolean returned by the most recent CheckLicensing call.
        /// </summary>
        public bool IsLicensed { get; set; }
        public bool IsDBLicensed { get; set; }
        public bool IsProjectBillingLicensed { get; set; }
        /// <summary>
        /// Only CheckGroupsBillingLicensed writes this, from a quantity above zero for
        /// GROUPS_BILLING.
        /// </summary>
        public bool IsGroupsBillingLicensed { get; private set; }
        public bool IsAlertsLicensed { get; set; }
        public bool IsLDAPLicensed { get; set; }
        public bool IsOptionFileLicensed { get; set; }
        public bool IsRolesLicensed { get; set; }
        public bool IsReadLicenseFileLicensed { get; set; }
        public bool IsActualUsageLicensed { get; set; }
        public bool IsUnmanagedProcessesLicensed { get; set; }
        public bool IsActiveAgentLicensed { get; set; }
        public bool IsRouterLicensed { get; set; }
        public bool IsReportsSchedulerLicensed { get; set; }
        /// <summary>
        /// Replaced with a fresh list only when the MULTIPLE_POOL_LIST feature lists at least one
        /// value. Otherwise the list from the previous pass, or the empty list from the
        /// constructor, stays as it was.
        /// </summary>
        public List<string> LicensedMultiplePoolVendors { get; set; }
        public bool IsCustomCommandsLicensed { get; set; }
        public bool IsLicenseUsageMonitoringLicensed { get; set; }
        public bool IsTokenFlexLicensed { get; set; }

        /// <summary>
        /// This class only ever sets the flag to true, in LicenseTermsBreached.
        /// GetLicensedUIOperations gives it priority over the user and port overuse checks.
        /// </summary>
        public bool LiveMonitoringAbused { get; set; }

        /// <summary>
        /// Maps a feature to its licensed quantity and the in-use count from the last pass.
        /// GetComplianceWarning and GetLicensedUIOperations index it with the dictionary indexer,
        /// so the VENDOR, USER and PORT entries must already exist. Those entries are added by the
        /// first CheckLicensing pass. Start replaces the dictionary before it runs its own pass.
        /// </summary>
        public Dictionary<BravaTiaFeatures, FeatureUsageInformation> UsageInfo { get; private set; }

        /// <summary>
        /// Taken from the LICENSE_TYPE entry. GetLicensedUIOperations compares its date part with
        /// today's UTC date to tell an expired license from an unreadable one.
        /// </summary>
        public DateTime BravaTiaLicExpirationDate { get; set; }
        
        public string Version { get; set; }
        /// <summary>
        /// Filled with the MasterID of the LICENSE_TYPE entry on each successful type check.
        /// </summary>
        public string MasterId { get; private set; }

        public bool IsStarted
        {
            get { return _isStarted; }
            set { _isStarted = value; }
        }


        /// <summary>
        /// Signature shared by both events: the manager that raised it, a message text, and the
        /// customer name the manager was created for.
        /// </summary>
        public delegate void LicenseCheck(object sender, string message, string customerName);

        /// <summary>
        /// Raised with a short description when the type, DB, port or Light user-count check fails
        /// during CheckLicensing, and with the caller's message from LicenseTermsBreached.
        /// </summary>
        public event LicenseCheck OnLicenseProblem;
        /// <summary>
        /// Raised with one of the three static message strings declared at the top of the class.
        /// </summary>
        public event LicenseCheck OnLicenseChange;
        /// <summary>
        /// Chooses where the license content comes from. The "none" customer reads license files
        /// from the folder configured in settings. Any other customer needs its content already
        /// present in CustomerMapper.CustomersLicenseFileContent. When that content is missing,
        /// only an error is logged and no LicenseFilesManager is created here; CheckBravaTiaLicense
        /// tries to create it again on every pass.
        /// </summary>
        private BravaTiaLicensingManager(string customerName)
        {
            _customerName = customerName;
            UsageInfo = new Dictionary<BravaTiaFeatures, FeatureUsageInformation>();
            LicensedMultiplePoolVendors = new List<string>();
            if (customerName == "none")
            {
                BravaTia.LicenseManager.LicenseFilesManager.Create(Settings.Default.jalderen_license_files_folder, customerName);
            }
            else if (CustomerMapper.CustomersLicenseFileContent != null && CustomerMapper.CustomersLicenseFileContent.ContainsKey(customerName))
            {
                BravaTia.LicenseManager.LicenseFilesManager.Create(CustomerMapper.CustomersLicenseFileContent[customerName], customerName);
            }
            else
            {
                _logger.Error($"Can't create LicenseFilesManager for customer {customerName}, LicenseFileContent is missing");
            }
        }

        /// <summary>
        /// Returns the manager for a customer and creates it on first request. The key is checked a
        /// second time inside the lock, so two callers that both miss the first check still add
        /// only one manager. The final lookup reads the dictionary after any insert has finished.
        /// </summary>
        public static BravaTiaLicensingManager Instance(string customerName = CustomerMapper.noneCustomerId)
        {
            if (!_instances.ContainsKey(customerName))
            {
                lock (_lock)
                {
                    if (!_instances.ContainsKey(customerName))
                    {
                        _instances.Add(customerName, new BravaTiaLicensingManager(customerName));
                    }
                }
            }
            return _instances[customerName];
        }

        /// <summary>
        /// Drops the manager for a customer and, when one is registered, its LicenseFilesManager
        /// too. A later Instance call for the same name therefore builds both from the current
        /// license content. Unknown names are ignored.
        /// </summary>
        public static void RemoveInstance(string customerName)
        {
            if (_instances.ContainsKey(customerName))
            {
                lock (_lock)
                {
                    if (_instances.ContainsKey(customerName))
                    {
                        if (BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(customerName) != null)
                        {
                            BravaTia.LicenseManager.LicenseFilesManager.Remove(customerName);
                        }
                        _instances.Remove(customerName);
                    }
                }
            }
        }
        /// <summary>
        /// Pushes the latest content from CustomerMapper into this customer's LicenseFilesManager,
        /// creating the manager if none exists, and then runs a full CheckLicensing pass whose
        /// result it returns. When no content is stored for the customer, it logs an error and
        /// still runs the check against whatever the existing LicenseFilesManager holds.
        /// </summary>
        public Boolean UpdateLicenseContent()
        {
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            if (CustomerMapper.CustomersLicenseFileContent != null && CustomerMapper.CustomersLicenseFileContent.ContainsKey(_customerName))
            {
                if (lm == null)
                {
                    BravaTia.LicenseManager.LicenseFilesManager.Create(CustomerMapper.CustomersLicenseFileContent[_customerName], _customerName);
                }
                else
                {
                    lm.UpdateLicenseContent(CustomerMapper.CustomersLicenseFileContent[_customerName]);
                }
            }
            else
            {
                _logger.Error($"Can't update UpdateLicenseContent for customer {_customerName}, LicenseFileContent is missing");
            }
            return CheckLicensing();
        }
        /// <summary>
        /// This getter and the two after it return null when no LicenseFilesManager is registered
        /// for the customer.
        /// </summary>
        public List<string> GetLicenseFiles()
        {
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            return lm?.GetLicenseFilesContent();
        }
        public List<string> GetLicenseFilesNames()
        {
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            return lm?.GetLicenseFilesNames();
        }
        public string GetLicenseFilesDirectory()
        {
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            return lm?.GetLicenseFilesDirectory();
        }
        /// <summary>
        /// The boolean from CheckLicensing is discarded here, but IsLicensed and every feature flag
        /// still reflect the reloaded files when the call returns.
        /// </summary>
        public void ReloadLicenseFilesAndCheckLicensing()
        {
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            lm?.ReloadLicenseFiles();
            CheckLicensing();
        }
        /// <summary>
        /// Marks the manager started and clears UsageInfo, so counts from any earlier pass are
        /// dropped before the first check. The returned value is that check's result. Only the
        /// "none" customer gets a timer; other customers are checked again only through
        /// UpdateLicenseContent or ReloadLicenseFilesAndCheckLicensing.
        /// </summary>
        public bool Start()
        {
            IsStarted = true;
            UsageInfo = new Dictionary<BravaTiaFeatures, FeatureUsageInformation>();
            bool status = CheckLicensing();
            if (_customerName == "none")
            {
                // Works out the delay to one minute past the next midnight. For example, at 15:30
                // the target is 00:01 the next day, so timeLeft is 8 hours 31 minutes and the
                // first check runs at 00:01.
                var before = DateTime.Today;
                before = before.AddDays(1);
                TimeSpan timeLeft = before.AddMinutes(1) - DateTime.Now;
                _licensingTimer = new System.Timers.Timer(timeLeft.TotalMilliseconds);
                _licensingTimer.Elapsed += LicensingTimer_Elapsed;
                _licensingTimer.Enabled = true;
                _licensingTimer.Start();
            }
            return status;
        }
        /// <summary>
        /// Sets _shouldStop before disabling the timer. A callback that is already running checks
        /// this flag and does not re-enable the timer after its pass.
        /// </summary>
        public void Stop()
        {
            _shouldStop = true;
            _licensingTimer.Stop();
            _licensingTimer.Enabled = false;
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            lm?.Stop();
        }

        /// <summary>
        /// Disables the timer first, so it cannot fire again while the check runs; it is re-enabled
        /// only at the end of a completed pass. The compare-exchange lets exactly one callback
        /// through when two events overlap.
        /// </summary>
        private void LicensingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _licensingTimer.Enabled = false;
            if (Interlocked.CompareExchange(ref _synchPoint, 1, 0) == 0)
            {
                Thread.CurrentThread.Name = "CheckLicensingTimer Thread";
                if (!_shouldStop)
                {
                    CheckLicensing();
                    // In SaaS mode the "none" manager also refreshes every customer's license
                    // content from the SaaS manager after its own check. The refreshed content is
                    // used by later per-customer calls such as UpdateLicenseContent.
                    if (CustomerMapper.SaasMode && _customerName == "none")
                    {
                        CustomerMapper.GetCustomersLicensesFromSaasManager(Settings.Default.saasManager);
                    }
                    // 8.64E+07 milliseconds is 24 hours. After the first run, which used the delay
                    // to just past midnight, each later run starts one day after the timer is
                    // re-enabled at the end of the previous run.
                    if (_licensingTimer.Interval != 8.64E+07)
                    {
                        _licensingTimer.Interval = 8.64E+07;
                    }
                    if (!_shouldStop)
                    {
                        _licensingTimer.Enabled = true;
                    }
                    // Resetting to 0 lets the next timer event run a check.
                    _synchPoint = 0;
                }
            }
        }
        /// <summary>
        /// Notifies subscribers first and then sets LiveMonitoringAbused. From then on
        /// GetLicensedUIOperations returns LiveMonitoringAbuse unless the license type or DB check
        /// fails.
        /// </summary>
        public void LicenseTermsBreached(string message)
        {
            OnLicenseProblem?.Invoke(this, message, _customerName);
            this.LiveMonitoringAbused = true;
        }
        /// <summary>
        /// This method and NotifyUpgradeLightToTrial only raise OnLicenseChange with their
        /// constant; they change no licensing state themselves.
        /// </summary>
        public void NotifyDowngradeTrialToLiveMonitoring()
        {
            OnLicenseChange?.Invoke(this, DowngradeTrialToLiveMonitoring, _customerName);
        }
        public void NotifyUpgradeLightToTrial()
        {
            OnLicenseChange?.Invoke(this, UpgradeLightToTrial, _customerName);
        }
        /// <summary>
        /// Runs every check in a fixed order and returns false if the license type, DB or port
        /// check fails, or if the user check fails under a Light license. All other checks only set
        /// flags, update UsageInfo or adjust stored settings, so they never change the result. Each
        /// check still runs after an earlier one has failed. The combined result is also stored in
        /// IsLicensed.
        /// </summary>
        private bool CheckLicensing()
        {
            bool result = true;
            if (!CustomerMapper.SaasMode)
            {
                _logger.Info("Checking license");
            }
            else
            {
                _logger.Info($"Checking license for customer: {_customerName}");
            }
            // The license type check must run first. CheckNumOfUsers, CheckRolesLicensed,
            // CheckUnmanagedNumeberOfprocesses and CheckLicenseUsageMonitoringLicensed all read
            // BravaTiaLicenseType or BravaTiaLicensingProduct set by it.
            if (!CheckBravaTiaLicense())
            {
                if (OnLicenseProblem != null)
                    OnLicenseProblem(this, "Checking license", _customerName);
                result = false;
            }
            _logger.Info("Checking DB license");
            if (!CheckOpenLMDBLicense())
            {
                if (OnLicenseProblem != null)
                    OnLicenseProblem(this, "Checking DB license", _customerName);
                result = false;
            }
            _logger.Info("Check List of Vendors");
            CheckNumOfVendors();

            _logger.Info("Check List of Users");
            // CheckNumOfUsers writes its own event log entry and alert on any overuse. Only a
            // Light license turns that overuse into a failed pass and an OnLicenseProblem event;
            // for other types it stays a warning.
            if (!CheckNumOfUsers())
            {
                if (this.BravaTiaLicenseType == BravaTiaLicenseTypes.Light)
                {
                    if (OnLicenseProblem != null)
                        OnLicenseProblem(this, "Number of active users exceeds the number of licensed users", _customerName);
                    result = false;
                }
            }

            _logger.Info("Check Number of Active Agent Users");
            CheckNumOfActiveAgentUsers();

            _logger.Info("Check Number of Ports");
            if (!CheckNumberOfPorts())
            {
                if (OnLicenseProblem != null)
                    OnLicenseProblem(this, "Number of configured ports exceeds number of licensed ports", _customerName);
                result = false;
            }
            _logger.Info("Check Projects licensing");
            CheckProjectLicensed();

            _logger.Info("Check Groups licensing");
            CheckGroupsBillingLicensed();

            _logger.Info("Check Alerts licensing");
            CheckAlertsLicensed();

            _logger.Info("Check LDAP licensing");
            CheckLDAPLicensed();

            _logger.Info("Check Option Files licensing");
            CheckOptionFileLicensed();

            _logger.Info("Check Roles licensing");
            CheckRolesLicensed();

            _logger.Info("Check Reading license files licensing");
            CheckReadLicenseFilesLicensed();

            _logger.Info(" Check Actual Usage Licensing");
            CheckActualUsageLicensing();

            _logger.Info("Check number of unmanaged processes");
            CheckUnmanagedNumeberOfprocesses();

            _logger.Info("Check Multiple Pool Vendors Licensing");
            CheckMultiplePoolVendorsLicensing();

            _logger.Info("Check Router Licensing");
            CheckRouterLicensing();

            _logger.Info("Check Reports Scheduler Licensing");
            CheckReportsSchedulerLicensed();

            _logger.Info("Check Custom Commands Licensing");
            CheckCustomCommandsLicensed();

            _logger.Info("Check License Usage Monitoring Licensing");
            CheckLicenseUsageMonitoringLicensed();

            _logger.Info("Check TokenFlex Licensing");
            CheckTokenFlexLicensed();

            _logger.Info("Finished processing license file.");

            // IsLicensed is assigned only after every check has run, so readers on other threads
            // see the previous value while a pass is in progress.
            IsLicensed = result;
            return result;
        }
        /// <summary>
        /// Sends a GET_LICENSE_SERVICES_DETAILS request and deserializes the reply into a
        /// LicenseServer. Any exception along the way is logged and the method returns null, so
        /// callers must handle a null result.
        /// </summary>
        public LicenseServer GetLicenseManagerDetails()
        {
            LicenseServer result = null;
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            try
            {
                if (lm == null)
                {
                    _logger.Error("There was a problem processing the license file. Please refer to the BravaTia License Manger log for more details.");
                }
                string request = BuildGetLicenseManagerDetailsRequest();
                string response = lm.ProcessRequest(request);
                result = AnalyzeLicenseServerDetailsResponse(response);
            }
            catch (Exception ex)
            {
                _logger.Error("There was a problem processing the license file. Please refer to the BravaTia License Manger log for more details.", ex);
            }
            return result;
        }

        /// <summary>
        /// Picks the first LM_DETAILS element under ULM and deserializes its outer XML on its own.
        /// If the element is missing, node is null and reading OuterXml throws;
        /// GetLicenseManagerDetails catches that and returns null.
        /// </summary>
        private LicenseServer AnalyzeLicenseServerDetailsResponse(string response)
        {
            LicenseServer result = new LicenseServer();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlNode node = doc.SelectSingleNode("//ULM/LM_DETAILS");
            XmlSerializer ser = new XmlSerializer(typeof(LicenseServer));
            using (TextReader reader = new StringReader(node.OuterXml))
            {
                result = (LicenseServer)ser.Deserialize(reader);
            }
            return result;
        }


        /// <summary>
        /// Builds a warning from three independent overuse tests and returns an empty string when
        /// none applies. Outside SaaS mode users are compared with the exact quantity. In SaaS mode
        /// they get a 15% margin rounded down: for a quantity of 20 the limit is Math.Floor(23.0) =
        /// 23, so 24 active users trigger the text. Agent users are tested only when
        /// IsActiveAgentLicensed is true, because the ACTIVE_AGENT_USER entry may not exist in
        /// UsageInfo otherwise.
        /// </summary>
        public string GetComplianceWarning()
        {
            string warning = "";
            string vendorsStr = string.Empty;
            if (UsageInfo[BravaTiaFeatures.VENDOR].InUse > UsageInfo[BravaTiaFeatures.VENDOR].Quantity)
            {
                vendorsStr = string.Format("{0} vendors licensed; {1} in use.", UsageInfo[BravaTiaFeatures.VENDOR].Quantity, UsageInfo[BravaTiaFeatures.VENDOR].InUse);
            }
            string usersStr = string.Empty;
            if (!CustomerMapper.SaasMode && UsageInfo[BravaTiaFeatures.USER].InUse > UsageInfo[BravaTiaFeatures.USER].Quantity
                || CustomerMapper.SaasMode && UsageInfo[BravaTiaFeatures.USER].InUse > Math.Floor(UsageInfo[BravaTiaFeatures.USER].Quantity * 1.15))
            {
                usersStr = string.Format("{0} users licensed; {1} active users in last 30 days.", UsageInfo[BravaTiaFeatures.USER].Quantity, UsageInfo[BravaTiaFeatures.USER].InUse);
            }
            string agentUsersStr = string.Empty;
            if (IsActiveAgentLicensed && UsageInfo[BravaTiaFeatures.ACTIVE_AGENT_USER].InUse > UsageInfo[BravaTiaFeatures.ACTIVE_AGENT_USER].Quantity)
            {
                agentUsersStr = string.Format("{0} agent users licensed; {1} active agent users in last 90 days.", UsageInfo[BravaTiaFeatures.ACTIVE_AGENT_USER].Quantity, UsageInfo[BravaTiaFeatures.ACTIVE_AGENT_USER].InUse);
            }
            // The three parts are joined with single spaces, so any part that is empty leaves
            // extra spaces in the text.
            if (vendorsStr != string.Empty || usersStr != string.Empty || agentUsersStr != String.Empty)
            {
                warning = string.Format("BravaTia compliance warning: {0} {1} {2}", vendorsStr, usersStr, agentUsersStr);
                // In SaaS mode the customer must be present in CustomerMapper.Map. The purchase
                // sentence is appended only when that customer has a non-empty BillingCartURL.
                if (CustomerMapper.SaasMode)
                {
                    string url = CustomerMapper.Map[_customerName].BillingCartURL;
                    if (!String.IsNullOrEmpty(url))
                    {
                        warning += " You overuse your subscription, click <a id=uu9q title=here href='" + url + "' target='_blank'>here</a> to purchase/extend the subscription license.";
                    }
                }

            }
            return warning;
        }
        /// <summary>
        /// Chooses one UI mode, tested in order: unlicensed or expired, live-monitoring abuse, user
        /// overuse, port overuse, and otherwise All. Users get a 10% margin rounded down. With a
        /// quantity of 50 the limit is Math.Floor(55.0) = 55, so 56 users give UsersOveruse. Ports
        /// have no margin, so one port over the quantity gives ConfigurationOnly.
        /// </summary>
        public LicensedUIOperations GetLicensedUIOperations()
        {
            LicensedUIOperations licensedUIOperations = LicensedUIOperations.All;
            // A missing DB license also lands here. With a readable type whose expiration date has
            // not passed, a missing DB license gives None rather than Expired.
            if ((this.BravaTiaLicenseType == BravaTiaLicenseTypes.None) || (!this.IsDBLicensed))
            {
                // CheckBravaTiaLicense resets the type to None whenever the license cannot be
                // read. A type other than None here means the license was read, so a past
                // expiration date is reported as Expired rather than as unlicensed.
                if ((this.BravaTiaLicenseType != BravaTiaLicenseTypes.None) && ((this.BravaTiaLicExpirationDate.Date < DateTime.UtcNow.Date)))
                {
                    licensedUIOperations = LicensedUIOperations.Expired;
                }
                else
                {
                    licensedUIOperations = LicensedUIOperations.None;
                }
            }
            else if (this.LiveMonitoringAbused)
            {
                licensedUIOperations = LicensedUIOperations.LiveMonitoringAbuse;
            }
            else if (this.UsageInfo[BravaTiaFeatures.USER].InUse > Math.Floor(this.UsageInfo[BravaTiaFeatures.USER].Quantity * 1.1))
            {
                licensedUIOperations = LicensedUIOperations.UsersOveruse;
            }
            else if (this.UsageInfo[BravaTiaFeatures.PORT].InUse > this.UsageInfo[BravaTiaFeatures.PORT].Quantity)
            {
                licensedUIOperations = LicensedUIOperations.ConfigurationOnly;
            }
            return licensedUIOperations;
        }
        /// <summary>
        /// Builds a request without a feature name, so the license manager answers for every
        /// feature, and returns one EffectiveLicenseFeature per FEATURE element. Any exception is
        /// logged and the method returns null.
        /// </summary>
        public List<EffectiveLicenseFeature> GetFeatureAvailability()
        {
            List<EffectiveLicenseFeature> result = null;
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            try
            {
                if (lm == null)
                {
                    _logger.Error("There was a problem processing the license file. Service aborted. Please refer to the BravaTia License Manger log for more details.");
                }
                string request = BuildGetLicenseAvailabilityRequest(null);
                string response = lm.ProcessRequest(request);
                result = AnalyzeFeatureAvailabilityResponse(response);
            }
            catch (Exception ex)
            {
                _logger.Error("There was a problem processing the license file. Service aborted. Please refer to the BravaTia License Manger log for more details.", ex);
            }
            return result;
        }

        /// <summary>
        /// Each FEATURE element is deserialized on its own from its outer XML, so the result keeps
        /// the order of the reply. A reply with no FEATURE elements gives an empty list.
        /// </summary>
        private List<EffectiveLicenseFeature> AnalyzeFeatureAvailabilityResponse(string response)
        {
            List<EffectiveLicenseFeature> result = new List<EffectiveLicenseFeature>();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            XmlNodeList nodes = doc.SelectNodes("//ULM/FEATURE");
            XmlSerializer ser = new XmlSerializer(typeof(EffectiveLicenseFeature));
            foreach (XmlNode node in nodes)
            {
                using (TextReader reader = new StringReader(node.OuterXml))
                {
                    result.Add((EffectiveLicenseFeature)ser.Deserialize(reader));
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the license type and resets it to None first, so any failure leaves None behind.
        /// Like the constructor, it creates a missing LicenseFilesManager, so a customer whose
        /// content arrived late starts working here. Every failure step sets serviceErrMsg, and the
        /// shared tail writes it to the event log and the fatal log. On success the type is also
        /// published as the log4net global property LicenseType, where log layouts can include it.
        /// </summary>
        private bool CheckBravaTiaLicense()
        {
            bool bResult = false;
            _logger.Info("Checking license type");
            this.BravaTiaLicenseType = BravaTiaLicenseTypes.None;
            string serviceErrMsg = string.Empty;
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            if (lm == null)
            {
                if (_customerName == "none")
                {
                    BravaTia.LicenseManager.LicenseFilesManager.Create(Settings.Default.jalderen_license_files_folder, _customerName);
                }
                else if (CustomerMapper.CustomersLicenseFileContent != null && CustomerMapper.CustomersLicenseFileContent.ContainsKey(_customerName))
                {
                    BravaTia.LicenseManager.LicenseFilesManager.Create(CustomerMapper.CustomersLicenseFileContent[_customerName], _customerName);
                }
                lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            }
            if (lm == null)
            {
                serviceErrMsg = "There was a problem processing the license file. Service aborted. Please refer to the BravaTia License Manger log for more details.";
            }
            else
            {
                // This asks the license manager for the vendor-defined LICENSE_TYPE entry of the
                // BravaTia vendor. The reply carries the type name, expiration date, version and
                // master id.
                string request = string.Format("<ULM><MESSAGE type=\"{0}\" /><NAME>{1}</NAME><VENDOR>{2}</VENDOR></ULM>", BravaTia.LicenseManager.Shared.Enums.MessageTypes.VENDOR, "LICENSE_TYPE", "BravaTia");
                string response = lm.ProcessRequest(request);
                if (response == null)
                {
                    serviceErrMsg = "Problems connecting with license manager. Service aborted.";
                }
                else
                {
                    LicenseMessageAnalyzer licenseMessageAnalyzer = new LicenseMessageAnalyzer(response);
                    if (licenseMessageAnalyzer.TypeOfMessage == BravaTia.LicenseManager.Shared.Enums.MessageTypes.ERROR)
                    {
                        string errorMessage = licenseMessageAnalyzer.GetErrorMessage();
                        _logger.ErrorFormat("License manager returned following error: {0}", errorMessage);
                        serviceErrMsg = string.Format("License manager returned following error: {0}", errorMessage);
                    }
                    else
                    {
                        List<VendorDeinedInformation> vendors = licenseMessageAnalyzer.GetVendorDefinedResponse();
                        if (vendors == null)
                        {
                            serviceErrMsg = "LICENSING_TYPE is missing from the license file or expired. Service aborted.";
                        }
                        else
                        {
                            // SingleOrDefault throws InvalidOperationException if the reply holds
                            // more than one LICENSE_TYPE entry, and it returns null when there is
                            // none.
                            VendorDeinedInformation licenseType = vendors.Where(f => f.Name == "LICENSE_TYPE").SingleOrDefault();
                            if (licenseType == null)
                            {
                                serviceErrMsg = "LICENSE_TYPE is missing from the license file or expired. Service aborted.";
                            }
                            else
                            {
                                // The prefix selects the product. For example, a value of
                                // "OptionsFile_Light" becomes licenseTypeStr "Light" with product
                                // Options_File, while a plain "Light" keeps the default product
                                // License_Usage_Monitoring.
                                BravaTiaLicensingProduct = BravaTiaLicensingProduct.License_Usage_Monitoring;
                                string licenseTypeStr = licenseType.Value;
                                if (licenseType.Value.StartsWith("OptionsFile_"))
                                {
                                    licenseTypeStr = licenseType.Value.Substring("OptionsFile_".Length).ToString();
                                    BravaTiaLicensingProduct = BravaTiaLicensingProduct.Options_File;
                                }
                                // Enum.Parse throws ArgumentException for a name that is not a
                                // member of BravaTiaLicenseTypes, and this method has no handler
                                // around it.
                                BravaTiaLicenseType = (BravaTiaLicenseTypes)Enum.Parse(typeof(BravaTiaLicenseTypes), licenseTypeStr);
                                BravaTiaLicExpirationDate = licenseType.ExpirationDate;
                                Version = licenseType.Version;
                                MasterId = licenseType.MasterID;
                                bResult = true;
                            }
                        }
                    }
                }
            }
            if (bResult == false)
            {
                WriteToEventLog(serviceErrMsg);
                _logger.Fatal(serviceErrMsg);
            }
            else
            {
                log4net.GlobalContext.Properties["LicenseType"] = BravaTiaLicenseType.ToString();
                _logger.InfoFormat("The license type is {0}", BravaTiaLicenseType.ToString());
            }
            return bResult;
        }
        /// <summary>
        /// Maps the db_type setting to the matching DB feature, with any unknown setting treated as
        /// Firebird, and passes only when that feature's quantity is above zero. A missing feature
        /// or a lookup error yields -1 from GetAvailability and fails the check. The availability
        /// response's own error message goes to the event log.
        /// </summary>
        private bool CheckOpenLMDBLicense()
        {
            BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures dbType;
            string dbTypeSetting = Settings.Default.db_type;
            switch (dbTypeSetting)
            {
                case "SQLEXPRESS":
                case "SqlServer_WinAuth":
                case "SqlServer_SQLServerAuth":
                    dbType = BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.DB_SQL_Server;
                    break;
                case "Firebird":
                    dbType = BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.DB_Firebird;
                    break;
                case "MySql":
                    dbType = BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.DB_MySQL;
                    break;
                default:
                    dbType = BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.DB_Firebird;
                    break;
            }
            LicenseAvailabiltyResponse licenses = GetAvailability(dbType);
            if (licenses.Quantity > 0)
            {
                this.IsDBLicensed = true;
                return true;
            }
            else
            {
                WriteToEventLog(licenses.ErrorMessage);
                _logger.Fatal(licenses.ErrorMessage + ". Service aborted");
                this.IsDBLicensed = false;
                return false;
            }
        }

        /// <summary>
        /// Writes to the Windows Application log under source "BravaTia" with event id 234.
        /// Creating the source needs administrative rights, so any failure is logged rather than
        /// thrown, keeping the license check running.
        /// </summary>
        private static void WriteToEventLog(string message)
        {
            try
            {
                string sSource = "BravaTia";
                string sLog = "Application";
                if (!System.Diagnostics.EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                System.Diagnostics.EventLog.WriteEntry(sSource, message, EventLogEntryType.Error, 234);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error writing this message to event log: {0}", message), ex);
            }
        }
        /// <summary>
        /// Counts vendors through LicenseRepository and stores the count in UsageInfo for
        /// GetComplianceWarning. The result never fails the pass. Above the limit it writes an
        /// event log entry, sends an e-mail, adds a console alert and logs a warning. The e-mail
        /// goes out only when the quantity is positive and the customer's send_license_violations
        /// setting is true. For example, 12 vendors against a quantity of 10 produce all four.
        /// </summary>
        private void CheckNumOfVendors()
        {
            LicenseRepository lr = new LicenseRepository(_customerName);
            int numOfVendors = lr.GetVendorCount();
            BravaTiaFeatures feature = BravaTiaFeatures.VENDOR;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            FeatureUsageInformation usageInfo;

            // When the entry already exists, TryGetValue returns the stored object, so setting
            // InUse below updates the dictionary entry directly. The same pattern is repeated in
            // the other counting checks.
            if (!UsageInfo.TryGetValue(feature, out usageInfo))
            {
                usageInfo = new FeatureUsageInformation()
                {
                    FeatureName = feature,
                    Quantity = licenses.Quantity
                };

                UsageInfo.Add(feature, usageInfo);
            }
            else
            {
                UsageInfo[feature].Quantity = licenses.Quantity;
            }
            usageInfo.InUse = numOfVendors;
            // A count of zero always passes, even against a quantity of -1 from a missing feature.
            if (numOfVendors == 0 || numOfVendors <= licenses.Quantity)
                return;
            licenses.ErrorMessage = string.Format("The number of vendors is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", numOfVendors.ToString(), licenses.Quantity.ToString());
            WriteToEventLog(licenses.ErrorMessage);
            // The e-mail and the console alert each sit in their own try block whose exceptions
            // are swallowed, so a failing mail setup or database write does not block the other
            // channel or the rest of the pass.
            try
            {
                if (licenses.Quantity > 0 && CustomerMapper.Map[_customerName].Config.GetBool("send_license_violations", false))
                {
                    StringBuilder sbBody = new StringBuilder("<h3>Number of vendors exceeded.");
                    sbBody.Append("</h3><br>");
                    sbBody.Append("<p><strong>");
                    sbBody.Append(string.Format("The number of vendors is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", numOfVendors.ToString(), licenses.Quantity.ToString()));
                    sbBody.Append("</strong></p>");
                    string subject = "Number of vendors exceeded.";
                    SendEmailNotification(subject, sbBody);
                }
            }
            catch
            { }
            try
            {
                ConsoleAlertRepository alertRepo = new ConsoleAlertRepository(_customerName);
                ConsoleAlert alert = new ConsoleAlert()
                {
                    AlertTitle = string.Format("The number of vendors is {0}. This exceeds the set limitation in the BravaTia license file: {1}.", numOfVendors.ToString(), licenses.Quantity.ToString()),
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Severity = "Alert",
                    Source = AlertSource.Licensing
                };
                alertRepo.Add(alert);
            }
            catch
            { }
            _logger.Warn(licenses.ErrorMessage);
        }
        /// <summary>
        /// Counts monitored ports from the customer's effective license server list when
        /// CustomerMapper.Map holds the customer, and otherwise from LicenseServerRepository.
        /// Returns false only when the count is above the quantity, which fails the whole pass.
        /// Unlike the vendor check, the e-mail here depends only on a positive quantity and on the
        /// mail settings read in SendEmailNotification.
        /// </summary>
        private bool CheckNumberOfPorts()
        {
            bool result = false;
            LicenseServerRepository lsr = new LicenseServerRepository(_customerName);
            int intNumOfServers = 0;
            if (CustomerMapper.Map.ContainsKey(_customerName))
            {
                intNumOfServers = CustomerMapper.Map[_customerName].LmsSupervisor.BuildEffectiveLicenseServersList().Count;
            }
            else
            {
                intNumOfServers = lsr.GetNumOfServers(true);
            }
            BravaTiaFeatures feature = BravaTiaFeatures.PORT;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            FeatureUsageInformation usageInfo;
            if (!UsageInfo.TryGetValue(feature, out usageInfo))
            {
                usageInfo = new FeatureUsageInformation()
                {
                    FeatureName = feature,
                    Quantity = licenses.Quantity
                };

                UsageInfo.Add(feature, usageInfo);
            }
            else
            {
                UsageInfo[feature].Quantity = licenses.Quantity;
            }
            usageInfo.InUse = intNumOfServers;

            if (intNumOfServers == 0 || intNumOfServers <= licenses.Quantity)
            {
                result = true;
            }
            else
            {
                // In SaaS mode the customer name is prefixed to the message and to the mail
                // subject, so alerts from different customers can be told apart.
                licenses.ErrorMessage = (CustomerMapper.SaasMode ? "Customer: " + _customerName + ", " : string.Empty)
                        + "The number of BravaTia monitored ports is " + intNumOfServers.ToString() + ". This exceeds the set limitation in the BravaTia license file: " + licenses.Quantity.ToString() + ". \r\n Please contact sales@licensing.example for more information.";

                WriteToEventLog(licenses.ErrorMessage);
                try
                {
                    if (licenses.Quantity > 0)
                    {
                        StringBuilder sbBody = new StringBuilder("<h3>Number of monitored ports exceeded.");
                        sbBody.Append("</h3><br>");
                        sbBody.Append("<p><strong>");
                        sbBody.Append(string.Format("The number of monitored ports is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", intNumOfServers.ToString(), licenses.Quantity.ToString()));
                        sbBody.Append("</strong></p>");
                        string subject = (CustomerMapper.SaasMode ? "Customer: " + _customerName + ", " : string.Empty) + "Number of monitored licenses exceeded.";
                        SendEmailNotification(subject, sbBody);
                    }
                }
                catch
                { }

                try
                {
                    ConsoleAlertRepository alertRepo = new ConsoleAlertRepository(_customerName);
                    ConsoleAlert alert = new ConsoleAlert()
                    {
                        AlertTitle = string.Format("The number of BravaTia monitored ports is {0}. This exceeds the set limitation in the BravaTia license file: {1}.", intNumOfServers.ToString(), licenses.Quantity.ToString()),
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Severity = "Alert",
                        Source = AlertSource.Licensing
                    };
                    alertRepo.Add(alert);
                }
                catch
                { }
                _logger.Warn(licenses.ErrorMessage);
            }

            return result;
        }
        /// <summary>
        /// Counts unique users active since the same date one month ago and records the count in
        /// UsageInfo, which feeds the user limits in the UI and compliance getters. For example, a
        /// run on 15 March counts users since 15 February. Returns false when the count is above
        /// the quantity; CheckLicensing treats that as a failure only for Light licenses.
        /// </summary>
        private bool CheckNumOfUsers()
        {
            bool result = false;
            UserRepository ur = new UserRepository(_customerName);
            DateTime since = DateTime.Today.AddMonths(-1);
            _logger.DebugFormatEx($"Last month's user count for compliance check [since: {since.Date}]");
            int numOfUsers = ur.GetNumberOfUniqueUsers(since);
            _logger.DebugFormatEx($"Number of unique users: {numOfUsers}");

            BravaTiaFeatures feature = BravaTiaFeatures.USER;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            FeatureUsageInformation usageInfo;
            if (!UsageInfo.TryGetValue(feature, out usageInfo))
            {
                usageInfo = new FeatureUsageInformation()
                {
                    FeatureName = feature,
                    Quantity = licenses.Quantity
                };

                UsageInfo.Add(feature, usageInfo);
            }
            else
            {
                UsageInfo[feature].Quantity = licenses.Quantity;
            }

            usageInfo.InUse = numOfUsers;

            if (numOfUsers == 0 || numOfUsers <= licenses.Quantity)
            {
                result = true;
            }
            else
            {
                // A negative count is reported with a generic message instead of the numbers.
                if (numOfUsers < 0)
                {
                    licenses.ErrorMessage = string.Format("There was a problem getting the number of users. Please refer to the log file for more info.");
                }
                else
                {
                    licenses.ErrorMessage = (CustomerMapper.SaasMode ? "Customer: " + _customerName + ", " : string.Empty)
                        + string.Format("The number of BravaTia users is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", numOfUsers.ToString(), licenses.Quantity.ToString());
                }

                WriteToEventLog(licenses.ErrorMessage);
                try
                {
                    if (licenses.Quantity > 0)
                    {
                        StringBuilder sbBody = new StringBuilder("<h3>Number of users exceeded.");
                        sbBody.Append("</h3><br>");
                        sbBody.Append("<p><strong>");
                        sbBody.Append(string.Format("The number of users is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", numOfUsers.ToString(), licenses.Quantity.ToString()));
                        sbBody.Append("</strong></p>");
                        string subject = (CustomerMapper.SaasMode ? "Customer: " + _customerName + ", " : string.Empty) + "Number of users exceeded.";
                        SendEmailNotification(subject, sbBody);
                    }
                }
                catch
                { }
                try
                {
                    ConsoleAlertRepository alertRepo = new ConsoleAlertRepository(_customerName);
                    ConsoleAlert alert = new ConsoleAlert()
                    {
                        AlertTitle = string.Format("The number of BravaTia users is {0}. This exceeds the set limitation in the BravaTia license file: {1}.", numOfUsers.ToString(), licenses.Quantity.ToString()),
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Severity = "Alert",
                        Source = AlertSource.Licensing
                    };
                    alertRepo.Add(alert);
                }
                catch
                { }
                _logger.Warn(licenses.ErrorMessage);
            }

            return result;
        }
        /// <summary>
        /// When ACTIVE_AGENT_USER has no positive quantity, this turns off the ShutIdleSessions
        /// action on monitored processes and returns before touching UsageInfo. In that case there
        /// may be no entry for the feature, and GetComplianceWarning skips it because
        /// IsActiveAgentLicensed is false. When the feature is licensed, active agents are counted
        /// over ActiveUserPeriod, and overuse is reported like the other counts without affecting
        /// the pass result.
        /// </summary>
        private void CheckNumOfActiveAgentUsers()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.ACTIVE_AGENT_USER;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            this.IsActiveAgentLicensed = licenses.Quantity > 0;
            if (!IsActiveAgentLicensed)
            {
                new MonitoredProcessRepository(_customerName).DisableProcessesShutIdleSessionsAction();
                _logger.Info("Active Agent is not licensed => Monitored Processes ShutIdleSessions action is disabled");
                return;
            }

            DateTime since = DateTime.Today.Subtract(ActiveAgentUserService.ActiveUserPeriod);
            _logger.DebugFormat($"Last 3 month's active agent users count for compliance check [since: {since.Date}]");

            ActiveAgentUsersRepository aaur = new ActiveAgentUsersRepository(_customerName);
            int numOfActiveAgentUsers = aaur.NoOfActiveAgents(ActiveAgentUserService.ActiveUserPeriod);
            _logger.DebugFormat($"Number of active agent users: {numOfActiveAgentUsers}");

            FeatureUsageInformation usageInfo;
            if (!UsageInfo.TryGetValue(feature, out usageInfo))
            {
                usageInfo = new FeatureUsageInformation()
                {
                    FeatureName = feature,
                    Quantity = licenses.Quantity
                };

                UsageInfo.Add(feature, usageInfo);
            }
            else
            {
                UsageInfo[feature].Quantity = licenses.Quantity;
            }

            usageInfo.InUse = numOfActiveAgentUsers;
            if (numOfActiveAgentUsers == 0 || numOfActiveAgentUsers <= licenses.Quantity)
                return;

            if (numOfActiveAgentUsers < 0)
            {
                licenses.ErrorMessage = string.Format("There was a problem getting the number of active agent users. Please refer to the log file for more info.");
            }
            else
            {
                licenses.ErrorMessage = (CustomerMapper.SaasMode ? "Customer: " + _customerName + ", " : string.Empty)
                    + string.Format("The number of active agent users is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", numOfActiveAgentUsers.ToString(), licenses.Quantity.ToString());
            }

            WriteToEventLog(licenses.ErrorMessage);
            try
            {
                if (licenses.Quantity > 0)
                {
                    StringBuilder sbBody = new StringBuilder("<h3>Number of active agent users exceeded.");
                    sbBody.Append("</h3><br>");
                    sbBody.Append("<p><strong>");
                    sbBody.Append(string.Format("The number of active agent users is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information.", numOfActiveAgentUsers.ToString(), licenses.Quantity.ToString()));
                    sbBody.Append("</strong></p>");
                    string subject = (CustomerMapper.SaasMode ? "Customer: " + _customerName + ", " : string.Empty) + "Number of active agent users exceeded.";
                    SendEmailNotification(subject, sbBody);
                }
            }
            catch
            { }
            try
            {
                ConsoleAlertRepository alertRepo = new ConsoleAlertRepository(_customerName);
                ConsoleAlert alert = new ConsoleAlert()
                {
                    AlertTitle = string.Format("The number of active agent users is {0}. This exceeds the set limitation in the BravaTia license file: {1}.", numOfActiveAgentUsers.ToString(), licenses.Quantity.ToString()),
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Severity = "Alert",
                    Source = AlertSource.Licensing
                };
                alertRepo.Add(alert);
            }
            catch
            { }
            _logger.Warn(licenses.ErrorMessage);
        }
        /// <summary>
        /// When PROJECT_BILLING is not licensed, this switches the customer setting
        /// use_project_select_tool_at_agent to "False". The setting is written only when it exists
        /// and has a different value, so repeated passes do not rewrite it. The customer must be
        /// present in CustomerMapper.Map.
        /// </summary>
        private void CheckProjectLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.PROJECT_BILLING;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            if (licenses.Quantity > 0)
            {
                this.IsProjectBillingLicensed = true;
            }
            else
            {
                string useProjectSelectToolAtAgent = CustomerMapper.Map[_customerName].Config.Get("use_project_select_tool_at_agent");
                if (useProjectSelectToolAtAgent != null && useProjectSelectToolAtAgent != "False")
                {
                    CustomerMapper.Map[_customerName].Config.SetValue("use_project_select_tool_at_agent", "False", null);
                }
                this.IsProjectBillingLicensed = false;
            }
        }
        /// <summary>
        /// This check and the ALERT, LDAP, reports scheduler, custom commands and TokenFlex checks
        /// only turn a quantity above zero into their flag.
        /// </summary>
        private void CheckGroupsBillingLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.GROUPS_BILLING;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            this.IsGroupsBillingLicensed = licenses.Quantity > 0;
        }
        private void CheckAlertsLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.ALERT;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            if (licenses.Quantity > 0)
            {
                this.IsAlertsLicensed = true;
            }
            else
            {
                this.IsAlertsLicensed = false;
            }
        }
        private void CheckLDAPLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.LDAP;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            if (licenses.Quantity > 0)
            {
                this.IsLDAPLicensed = true;
            }
            else
            {
                this.IsLDAPLicensed = false;
            }
        }
        /// <summary>
        /// With a license, every stored override flag is set to true only on a first-time
        /// execution, so later passes keep the values that have been stored since. Without a
        /// license, every pass forces all of them to false.
        /// </summary>
        private void CheckOptionFileLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.OPTION_FILE;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            OptionFileRepository ofr = new OptionFileRepository(_customerName);
            if (licenses.Quantity > 0)
            {
                if (Settings.Default.first_time_execution)
                {
                    ofr.UpdateAllOverrideOnLicenseServer(true);
                }
                this.IsOptionFileLicensed = true;
            }
            else
            {
                ofr.UpdateAllOverrideOnLicenseServer(false);
                this.IsOptionFileLicensed = false;
            }
        }
        /// <summary>
        /// Uses ENABLED '2' to park custom roles while roles are unlicensed. A license moves every
        /// parked role back to '1'. Without a license, Light and LiveMonitoring licenses turn off
        /// the use_acl setting instead, and raise the downgrade event only when it was on. Other
        /// license types park all enabled roles. This relies on BravaTiaLicenseType having been set
        /// earlier in the same pass.
        /// </summary>
        private void CheckRolesLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.Roles;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            if (licenses.Quantity > 0)
            {
                _logger.Info("Enabling all custom roles");
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    // Only rows marked '2' are re-enabled, so roles holding any other ENABLED
                    // value are left as they are.
                    string sqlCustomroles2 = "UPDATE " + Tables.ACL_ROLES + " SET ENABLED = '1' WHERE ENABLED = '2'";

                    session.CreateSQLQuery(sqlCustomroles2).ExecuteUpdate();
                }
                this.IsRolesLicensed = true;
                _logger.Info("Custom roles are enabled");
            }
            else
            {
                this.IsRolesLicensed = false;

                if (this.BravaTiaLicenseType == BravaTia.LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.Light ||
                    this.BravaTiaLicenseType == BravaTia.LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.LiveMonitoring)
                {
                    ConfigService cfgService = CustomerMapper.Map[_customerName].Config;
                    if (cfgService.GetBool("use_acl", false))
                    {
                        cfgService.SetValue("use_acl", false);
                        OnLicenseChange?.Invoke(this, DowngradeToLightOrLiveMonitoring, _customerName);
                        _logger.Info("Roles are not supported in Light or Live Monitoring license types and have been disabled.");
                    }
                }
                else
                {
                    _logger.Info("User is not licensed to use role - disabling all custom roles");
                    using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                    {
                        string sqlCustomroles2 = "UPDATE " + Tables.ACL_ROLES + " SET ENABLED = '2' WHERE ENABLED = '1'";

                        session.CreateSQLQuery(sqlCustomroles2).ExecuteUpdate();
                    }
                    _logger.Info("Custom roles are disabled");
                }
            }
        }
        /// <summary>
        /// Uses the same parking scheme as roles on the HAS_LICENSE_FILE column: '1' means reading
        /// is on, and '2' means it was turned off because the feature is not licensed. Each pass
        /// moves rows in one direction only, so rows with other values are never changed.
        /// </summary>
        private void CheckReadLicenseFilesLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.READ_LICENSE_SERVER_FILE;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            if (licenses.Quantity > 0)
            {
                _logger.Info("Enabling reading from License Manager license file");
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    string sqlLmsLicenseFile2 = "UPDATE " + Tables.JALDEREN_LICENSE_SERVERS + " SET HAS_LICENSE_FILE = '1' WHERE HAS_LICENSE_FILE = '2'";

                    session.CreateSQLQuery(sqlLmsLicenseFile2).ExecuteUpdate();
                }
                this.IsReadLicenseFileLicensed = true;
                _logger.Info("Reading from License Manager license file is enabled");
            }
            else
            {
                _logger.Info("Disabling reading from License Manager license file");
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    string sqlLmsLicenseFile2 = "UPDATE " + Tables.JALDEREN_LICENSE_SERVERS + " SET HAS_LICENSE_FILE = '2' WHERE HAS_LICENSE_FILE = '1'";

                    session.CreateSQLQuery(sqlLmsLicenseFile2).ExecuteUpdate();
                }
                this.IsReadLicenseFileLicensed = false;
                _logger.Info("Reading from License Manager license file is disabled");
            }
        }
        /// <summary>
        /// Without ACTUAL_USAGE, every pass turns off the TrackIdleTimes action on monitored
        /// processes. A later license does not turn it back on here.
        /// </summary>
        private void CheckActualUsageLicensing()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.ACTUAL_USAGE;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            if (licenses.Quantity > 0)
            {
                this.IsActualUsageLicensed = true;
            }
            else
            {
                this.IsActualUsageLicensed = false;
                new MonitoredProcessRepository(_customerName).DisableProcessesTrackIdleTimesAction();
                _logger.Info("Monitored Processes TrackIdleTimes action is disabled");
            }
        }
        /// <summary>
        /// For each listed vendor value with a positive quantity, this records the vendor name and
        /// marks that vendor's active licenses with JALDERENLicensed '1'. All updates share one
        /// session and one transaction, which is committed only when the session holds changes. A
        /// lookup that failed gives null ValuesQuantities, and an absent feature gives an empty
        /// list; either way nothing is changed.
        /// </summary>
        private void CheckMultiplePoolVendorsLicensing()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.MULTIPLE_POOL_LIST;
            LicenseWithValuesAvailabiltyResponse licenses = GetFeatureWithValuesAvailability(feature);
            if (licenses != null && licenses.ValuesQuantities != null && licenses.ValuesQuantities.Count > 0)
            {
                this.LicensedMultiplePoolVendors = new List<string>();
                LicenseRepository lr = new LicenseRepository(_customerName);
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        foreach (ValueQuantity valueQty in licenses.ValuesQuantities)
                        {
                            if (valueQty.Quantity > 0)
                            {
                                LicensedMultiplePoolVendors.Add(valueQty.Value);
                                var licenseForMultiplePools = lr.GetActiveNotJALDERENLicensedPerVendor(session, valueQty.Value);
                                if (licenseForMultiplePools != null && licenseForMultiplePools.Count > 0)
                                {
                                    foreach (var license in licenseForMultiplePools)
                                    {
                                        license.JALDERENLicensed = '1';
                                        session.Update(license);
                                    }
                                }
                            }
                        }
                        if (session.IsDirty())
                        {
                            transaction.Commit();
                        }
                    }
                }
            }
        }
        private void CheckRouterLicensing()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.ROUTER;
            // Nothing else in this method runs without a router license, so an earlier ROUTER
            // entry in UsageInfo keeps its old numbers.
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            this.IsRouterLicensed = licenses.Quantity > 0;
            if (this.IsRouterLicensed)
            {
                RouteInstructionRepository rcr = new RouteInstructionRepository(_customerName);
                int numOfDest = rcr.GetUniqueNumberOfDestinations();
                FeatureUsageInformation usageInfo = new FeatureUsageInformation();
                if (!UsageInfo.TryGetValue(feature, out usageInfo))
                {
                    usageInfo = new FeatureUsageInformation()
                    {
                        FeatureName = feature,
                        Quantity = licenses.Quantity
                    };

                    UsageInfo.Add(feature, usageInfo);
                }
                else
                {
                    UsageInfo[feature].Quantity = licenses.Quantity;
                }
                usageInfo.InUse = numOfDest;
                // Whenever the destination count differs from the quantity, the count is passed
                // through ValidateCompliance and the returned value becomes the recorded usage.
                // When they are equal, the raw count is kept.
                if (usageInfo.InUse > usageInfo.Quantity)
                {
                    usageInfo.InUse = rcr.ValidateCompliance(usageInfo.InUse, usageInfo.Quantity);
                }
                else if (usageInfo.Quantity > usageInfo.InUse)
                {
                    usageInfo.InUse = rcr.ValidateCompliance(usageInfo.InUse, usageInfo.Quantity);
                }
            }
        }
        private void CheckReportsSchedulerLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.REPORTS_SCHEDULER;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            this.IsReportsSchedulerLicensed = licenses.Quantity > 0;
        }
        private void CheckLicenseUsageMonitoringLicensed()
        {
            // This is not a license feature lookup. It depends on the product derived from the
            // LICENSE_TYPE prefix in CheckBravaTiaLicense.
            this.IsLicenseUsageMonitoringLicensed = (this.BravaTiaLicensingProduct == BravaTiaLicensingProduct.License_Usage_Monitoring);
            if (!this.IsLicenseUsageMonitoringLicensed)
            {
                _logger.Info($"License_Usage_Monitoring is not licensed for product {this.BravaTiaLicensingProduct.ToString()}.");
            }
        }
        /// <summary>
        /// Counts unmanaged processes and compares them with UNMANAGED_LICENSES. Under a Light
        /// license any unmanaged servers and their processes are deleted first, and the count is
        /// set to 0 so no overuse is reported; if the delete throws, the original count is kept.
        /// Overuse here only goes to the event log and the warning log, with no e-mail, no console
        /// alert and no effect on the pass result.
        /// </summary>
        private void CheckUnmanagedNumeberOfprocesses()
        {
            IsUnmanagedProcessesLicensed = false;
            MonitoredProcessRepository mpr = new MonitoredProcessRepository(_customerName);

            int numberUnManagedProcesses = mpr.GetNumberOfUnmanagedProcesses();
            if (BravaTiaLicenseType == BravaTiaLicenseTypes.Light && numberUnManagedProcesses > 0)
            {
                try
                {
                    LicenseServerRepository lsr = new LicenseServerRepository(_customerName);
                    RequestProcessor.DeleteUnmanagedServersAndProcesses(lsr.GetUnmanagedEnabledServers(), _customerName);
                    numberUnManagedProcesses = 0;
                }
                catch (Exception ex)
                {
                    _logger.Error("Light licensing - Failed to delete unmanaged servers.", ex);
                }
            }

            BravaTiaFeatures feature = BravaTiaFeatures.UNMANAGED_LICENSES;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            FeatureUsageInformation usageInfo;
            if (!UsageInfo.TryGetValue(feature, out usageInfo))
            {
                usageInfo = new FeatureUsageInformation()
                {
                    FeatureName = feature,
                    Quantity = licenses.Quantity
                };

                UsageInfo.Add(feature, usageInfo);
            }
            else
            {
                UsageInfo[feature].Quantity = licenses.Quantity;
            }
            usageInfo.InUse = numberUnManagedProcesses;

            if (licenses.Quantity > 0)
            {
                IsUnmanagedProcessesLicensed = true;
            }
            else
            {
                IsUnmanagedProcessesLicensed = false;
            }
            if (numberUnManagedProcesses == 0 || numberUnManagedProcesses <= licenses.Quantity)
                return;
            licenses.ErrorMessage = string.Format("The number of BravaTia unmnaged processes is {0}. This exceeds the set limitation in the BravaTia license file: {1}. \r\n Please contact sales@licensing.example for more information. ",
                                    numberUnManagedProcesses.ToString(), licenses.Quantity.ToString());
            WriteToEventLog(licenses.ErrorMessage);
            _logger.Warn(licenses.ErrorMessage);
        }

        private void CheckCustomCommandsLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.CUSTOM_COMMANDS;
            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            this.IsCustomCommandsLicensed = licenses.Quantity > 0;
        }
        private void CheckTokenFlexLicensed()
        {
            BravaTiaFeatures feature = BravaTiaFeatures.TOKEN_FLEX;

            LicenseAvailabiltyResponse licenses = GetAvailability(feature);
            this.IsTokenFlexLicensed = licenses.Quantity > 0;
        }

        /// <summary>
        /// Always reads the mail settings of the "none" customer, whichever customer raised the
        /// notice, and sends only when send_email_alerts is true there. The mail is sent on a
        /// thread-pool task that is not awaited, so the check pass continues at once. The outcome
        /// is reported only through the error and success handlers, which log it.
        /// </summary>
        private void SendEmailNotification(string subject, StringBuilder sbBody)
        {
            if (CustomerMapper.Map["none"].Config.GetBool("send_email_alerts", false))
            {
                _logger.Info("Sending registration warning by e-mail to system administrator");
                string email_server = CustomerMapper.Map["none"].Config.Get("email_server");
                int email_port = CustomerMapper.Map["none"].Config.GetInt("email_port", -1);
                string emailFrom = CustomerMapper.Map["none"].Config.Get("email_from");
                string emailUser = CustomerMapper.Map["none"].Config.Get("email_user");
                string emailPassword = CustomerMapper.Map["none"].Config.Get("email_password");
                string emailTo = CustomerMapper.Map["none"].Config.Get("email_recipient");
                bool emailUseSSL = CustomerMapper.Map["none"].Config.GetBool("email_useSSL", false);
                MailWorker mSender = MailWorker.GetMailWorker(
                    new MailServerSettings
                    {
                        Host = email_server,
                        Port = email_port,
                        UserName = emailUser,
                        Password = emailPassword,
                        EnableSsl = emailUseSSL
                    }
                );
                mSender.OnMailError += m => _logger.ErrorFormat("Failed sending mail to: {0}, description: {1}", emailTo, m);
                mSender.OnMailSuccess += () => _logger.InfoFormat("Email notice was sent to: {0}", emailTo);
                Task.Run(() => mSender?.SendMailAsync(new MailParameters 
                {
                    From = emailFrom, 
                    To = emailTo, 
                    Subject = subject, 
                    Msg = sbBody.ToString() 
                }));
            }
        }

        /// <summary>
        /// Asks for a single feature and reads the quantity attribute of the FEATURE element whose
        /// name attribute equals the enum name. For example, a reply containing a USER FEATURE
        /// element with quantity 25 gives 25. A missing element, a non-integer quantity or any
        /// exception, including a missing quantity attribute, gives -1. When no LicenseFilesManager
        /// exists, it returns with only the error message set.
        /// </summary>
        private LicenseAvailabiltyResponse GetAvailability(BravaTiaFeatures featureName)
        {
            LicenseAvailabiltyResponse result;
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            try
            {
                result = new LicenseAvailabiltyResponse();
                if (lm == null)
                {
                    result.ErrorMessage = "There was a problem processing the license file. Service aborted. Please refer to the BravaTia License Manger log for more details.";
                    return result;
                }
                string request = BuildGetLicenseAvailabilityRequest(featureName);
                string response = lm.ProcessRequest(request);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);
                if (doc != null)
                {
                    // The placeholder is replaced with the enum member name, so for PORT the XPath
                    // becomes //ULM/FEATURE[@name='PORT'].
                    string xmlNodeStr = "//ULM/FEATURE[@name='[featureName]']".Replace("[featureName]", featureName.ToString());
                    XmlNode node = doc.SelectSingleNode(xmlNodeStr);
                    if (node != null)
                    {
                        int quantity = 0;
                        if (int.TryParse(node.Attributes["quantity"].Value, out quantity))
                        {
                            result.Quantity = quantity;
                        }
                        else
                        {
                            result.Quantity = -1;
                            result.ErrorMessage = string.Format("You are not licensed to use this feature: {0}. Please contact BravaTia support for help.", featureName);
                            _logger.Error(result.ErrorMessage);
                        }
                    }
                    else
                    {
                        result.Quantity = -1;
                        result.ErrorMessage = string.Format("{0} is missing from the license file. ", featureName);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                LicenseAvailabiltyResponse result2 = new LicenseAvailabiltyResponse();
                result2.ErrorMessage = (ex.InnerException ?? ex).Message;
                result2.Quantity = -1;
                _logger.Error(string.Format("An error has occurred in BravaTiaLicenseChecker->ProcessRequest() for feature: {0}", featureName), ex);
                return result2;
            }
        }

        /// <summary>
        /// Handles features that the reply lists once per value, each FEATURE element carrying its
        /// own value and quantity. Elements with blank values are skipped. A non-integer quantity
        /// keeps the entry with -1 and logs a warning. If an exception is thrown, the returned
        /// object has no ValuesQuantities list at all, which CheckMultiplePoolVendorsLicensing
        /// tests for before reading it.
        /// </summary>
        private LicenseWithValuesAvailabiltyResponse GetFeatureWithValuesAvailability(BravaTiaFeatures featureName)
        {
            LicenseWithValuesAvailabiltyResponse result;
            BravaTia.LicenseManager.LicenseFilesManager lm = BravaTia.LicenseManager.LicenseFilesManager.GetLMInstance(_customerName);
            try
            {
                result = new LicenseWithValuesAvailabiltyResponse();
                result.ValuesQuantities = new List<ValueQuantity>();
                if (lm == null)
                {
                    result.ErrorMessage = "There was a problem processing the license file. Service aborted. Please refer to the BravaTia License Manger log for more details.";
                    return result;
                }
                string request = BuildGetLicenseAvailabilityRequest(featureName);
                string response = lm.ProcessRequest(request);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);
                if (doc != null)
                {
                    string xmlNodeStr = "//ULM/FEATURE[@name='[featureName]']".Replace("[featureName]", featureName.ToString());
                    XmlNodeList nodeList = doc.SelectNodes(xmlNodeStr);
                    if (nodeList != null && nodeList.Count > 0)
                    {
                        foreach (XmlNode xmlNode in nodeList)
                        {
                            string value = xmlNode.Attributes["value"].Value;
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                ValueQuantity valueQty = new ValueQuantity();
                                valueQty.Value = value;
                                int quantity = 0;
                                if (int.TryParse(xmlNode.Attributes["quantity"].Value, out quantity))
                                {
                                    valueQty.Quantity = quantity;
                                }
                                else
                                {
                                    valueQty.Quantity = -1;
                                    string msg = string.Format("You are not licensed to use the feature: {0} value {1}. Please contact BravaTia support for help.", featureName, value);
                                    _logger.Warn(msg);
                                }
                                result.ValuesQuantities.Add(valueQty);
                            }
                        }
                    }
                    else
                    {
                        result.ErrorMessage = string.Format("{0} is missing from the license file. ", featureName);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                LicenseWithValuesAvailabiltyResponse result2 = new LicenseWithValuesAvailabiltyResponse();
                result2.ErrorMessage = (ex.InnerException ?? ex).Message;
                _logger.Error(string.Format("An error has occurred in BravaTiaLicenseChecker->ProcessRequest() for feature: {0}", featureName), ex);
                return result2;
            }
        }
        /// <summary>
        /// A null feature omits NAME, which asks for every feature. For example, USER gives
        /// &lt;ULM&gt;&lt;MESSAGE type="LICENSING"
        /// /&gt;&lt;NAME&gt;USER&lt;/NAME&gt;&lt;VENDOR&gt;BravaTia&lt;/VENDOR&gt;&lt;/ULM&gt;. On
        /// an exception the method returns null.
        /// </summary>
        private string BuildGetLicenseAvailabilityRequest(BravaTiaFeatures? feature)
        {
            string xmlRequest = null;
            try
            {
                XmlDocument requestDoc = new XmlDocument();
                XmlElement rootNode = requestDoc.CreateElement("ULM");
                requestDoc.AppendChild(rootNode);
                XmlElement messageNode = requestDoc.CreateElement("MESSAGE");
                messageNode.SetAttribute("type", BravaTia.LicenseManager.Shared.Enums.MessageTypes.LICENSING.ToString());
                rootNode.AppendChild(messageNode);
                if (feature.HasValue)
                {
                    XmlElement featureNode = requestDoc.CreateElement("NAME");
                    // ToString on the nullable enum gives the member name, such as USER, which is
                    // the same name GetAvailability later matches in the reply.
                    featureNode.InnerText = feature.ToString();
                    rootNode.AppendChild(featureNode);
                }
                XmlElement vendorNode = requestDoc.CreateElement("VENDOR");
                vendorNode.InnerText = "BravaTia";
                rootNode.AppendChild(vendorNode);
                xmlRequest = requestDoc.OuterXml;
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Error building GetLicenseAvailability request for: {0}", !feature.HasValue ? "All features" : feature.ToString()), e);
            }
            return xmlRequest;
        }

        /// <summary>
        /// Produces a request with only a MESSAGE element of type GET_LICENSE_SERVICES_DETAILS
        /// inside ULM, with no feature name and no vendor. Any exception is logged and the method
        /// returns null.
        /// </summary>
        private string BuildGetLicenseManagerDetailsRequest()
        {
            string xmlRequest = null;
            try
            {
                XmlDocument requestDoc = new XmlDocument();
                XmlElement rootNode = requestDoc.CreateElement("ULM");
                requestDoc.AppendChild(rootNode);
                XmlElement messageNode = requestDoc.CreateElement("MESSAGE");
                messageNode.SetAttribute("type", BravaTia.LicenseManager.Shared.Enums.MessageTypes.GET_LICENSE_SERVICES_DETAILS.ToString());
                rootNode.AppendChild(messageNode);
                xmlRequest = requestDoc.OuterXml;
            }
            catch (Exception e)
            {
                _logger.Error("Error building GetLicenseManagerDetails request", e);
            }
            return xmlRequest;
        }
    }
}
