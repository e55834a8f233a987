/*
 * Keeps one object per customer that holds that customer's configuration lists, in-memory caches,
 * log supervisor, brokers manager and timer-driven workers, all in a static dictionary keyed by
 * lowercase customer name. Init always creates a "none" entry for the server's own database, and
 * the static start, stop and reload methods read that entry directly, so Init has to run before
 * them. In SaaS mode, NotifySaasManager posts this server's id and token to the manager and passes
 * the XML reply to ReloadCustomersList, which creates and starts entries for newly listed
 * customers and stops and removes entries that are no longer listed. License XML takes a similar
 * path through ReloadCustomersLicensesList into the licensing manager. CustomerReloadInProcessList
 * holds the names whose entry is being built, torn down or relicensed while that work runs.
 */
using log4net;
using Newtonsoft.Json;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.Broker;
using BravaTia.Server.Logic.Cleanup;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.Projects;
using BravaTia.Server.Utils;
using BravaTia.Server.Utils.Rijndael;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using static BravaTia.Server.BravaTia_Services;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using System.ServiceProcess;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Instances can only be created inside this class (the constructor is private), and each one
    /// is filled in by CustomerInit right after it is added to the map.
    /// </summary>
    internal class CustomerMapper
    {
        #region Constants

        /// <summary>
        /// The update agent statistic in database interval in seconds. After every X seconds, updated statistic will save in DB.
        /// OM-76076
        /// </summary>
        private const int UpdateAgentStatisticInDatabaseIntervalSec = 300;
        #endregion

        #region Private fields and readonly variables
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(CustomerMapper));

        /// <summary>
        /// Keyed by lowercase customer name. Init replaces the whole dictionary, and
        /// ReloadCustomersList adds and removes customer keys but never the "none" key.
        /// </summary>
        private static Dictionary<string, CustomerMapper> _map = new Dictionary<string, CustomerMapper>();
        /// <summary>
        /// Key of the entry for the server's own database. It stays in the map through every
        /// customer reload, and GetBillingCartURL reads the billing URL setting from it.
        /// </summary>
        public const string noneCustomerId = "none";
        /// <summary>
        /// Read only in CustomerInit, so it must be set before an entry is initialized for that
        /// entry to get a billing cart URL.
        /// </summary>
        public static bool SaasMode;

        /// <summary>
        /// Names from the latest customer list, without "none". It is null until
        /// ReloadCustomersList first runs, which is why the fan-out methods check it before
        /// looping.
        /// </summary>
        private static string[] _customerNames;
        /// <summary>
        /// Always lowercase, because CustomerInit lowers the name it is given. Every per-customer
        /// service is constructed with this form.
        /// </summary>
        private string _customerName;
        private BravaTia.Server.DAL.Repositories.IConfigUnreportedRepository _unreportedRepo;
        private BravaTia.Server.DAL.Repositories.IConfigDontSaveRepository _dontSaveRepo;
        private BravaTia.Server.DAL.Repositories.IExcludeDenialRepository _excludeDenialRepo;
        private BravaTia.Server.DAL.Repositories.IAuditVendorMainSubMappingRepository _auditVendorMainSubMappingRepo;
        private LMsSupervisor _lmsSupervisor;
        private LMUtils _lmUtils;
        private BravaTia.Server.Logic.Broker.BrokersManager _brokersMgr;
        private ConfigService _config;
        /// <summary>
        /// Optional. While it is null, the register and unregister helpers used by StartCustomer
        /// and StopCustomer do nothing because of their null-conditional calls.
        /// </summary>
        public static BravaTia.Server.Listeners.BrokersListener BrokerListener = null;
        public static Thread BrokerListenerThread = null;
        /// <summary>
        /// Filled in by InitDoNotSaveDirectoryList. It stays null if the repository throws on the
        /// first load, and the lazy getter then retries the load.
        /// </summary>
        private IList<ConfigDontSave> _doNotSaveDirectoryList;
        /// <summary>
        /// Filled in by InitUnreportedSoftwareList. A failed first load leaves it null, and the
        /// UnreportedSotwareList getter retries.
        /// </summary>
        private IList<ConfigUnreported> _unreportedSoftwareList;
        /// <summary>
        /// Filled in by UpdateExcludeDenialList. A failed reload keeps the previous list, and a
        /// failed first load leaves it null for the lazy getter.
        /// </summary>
        private IList<ExcludeDenial> _excludedDenials;
        /// <summary>
        /// Filled in only by InitAuditVendorMainSubMapping. Its getter has no retry, so it stays
        /// null if the load in CustomerInit failed.
        /// </summary>
        private IList<AuditVendorMainSubMapping> _auditVendorMainSubMapping;
        private BravaTia.Server.DAL.Cache.LoginSessionService _loginSessions;
        private BravaTia.Server.DAL.Cache.MonitoredProcessService _monitoredProcesses;
        private BravaTia.Server.DAL.Cache.FeaturesStatisticsCache _featuresStatisticsCache;
        private BravaTia.Server.DAL.Cache.CustomerServerResources _customerServerResources;
        private SystemTasksExecutor _systemTasksExecutor;
        private ServerChecks _serverChecker;
        private ApplicationsCloser _appCloser;
        private CleanupManager _cleanupMgr;
        private GeneralStatisticsCollector _statCollector;
        private DNSResolve _dnsResolve;
        private DenialsClassifier _denialsClsfr;
        private SessionCleaner _sessnCleaner;
        private OptionFileManager _optFileMgr;
        private BravaTia.Server.Logic.Alerts.AlertsHandler _alertsHandler;
        private BravaTia.Server.Logic.Projects.ProjectSessionAssignmentHandler _projectSessionAssignmentHandler;
        /// <summary>
        /// Static, so a single lock guards the lazy unreported-software load for every customer
        /// entry.
        /// </summary>
        private static object unrepoertedlocker = new object();
        /// <summary>
        /// Static, so a single lock guards the lazy exclude-denial load for every customer entry.
        /// </summary>
        private static object configDenialslocker = new object();
        /// <summary>
        /// Set only when SaasMode is true during CustomerInit; otherwise it stays null.
        /// </summary>
        private string _billingCartURL;
        #endregion

        #region Public fields and properties
        /// <summary>
        /// Returns the live dictionary, so callers see adds and removes made by later reloads.
        /// </summary>
        public static Dictionary<string, CustomerMapper> Map
        {
            get { return _map; }
        }

        /// <summary>
        /// Null until ReloadCustomersList has run once. After that it holds only the SaaS customer
        /// names.
        /// </summary>
        public static string[] CustomerNames
        {
            get { return _customerNames; }
        }

        /// <summary>
        /// Name, Content
        /// </summary>
        public static Dictionary<string, string> CustomersLicenseFileContent { get; private set; }

        // volatile when Accessed on multithreaded or a member of a class that accessed by multiple threads
        public static volatile bool CustomerReloadInProcess = false;
        /// <summary>
        /// Names are added before an entry is created, stopped, refreshed or relicensed and removed
        /// afterwards. The reload methods do the removal in finally blocks, so a failed step does
        /// not leave the name behind.
        /// </summary>
        public static volatile List<string> CustomerReloadInProcessList = new List<string>();

        public LMsSupervisor LmsSupervisor
        {
            get { return _lmsSupervisor; }
        }

        public LMUtils LmUtils
        {
            get { return _lmUtils; }
        }

        public BravaTia.Server.Logic.Broker.BrokersManager BrokersMgr
        {
            get { return _brokersMgr; }
        }

        public ConfigService Config
        {
            get { return _config; }
        }

        /// <summary>
        /// Each CustomerInit creates a new cache named "&lt;customer&gt;_cache", and the user
        /// header cache built in CustomerInit stores its data in it.
        /// </summary>
        public System.Runtime.Caching.MemoryCache Cache { get; private set; }

        /// <summary>
        /// Built and warmed up at the end of CustomerInit. It shares its computer repository with
        /// ComputerService.
        /// </summary>
        public ActiveAgentUserService ActiveAgentUserService { get; private set; }
        public BravaTia.Server.DAL.Cache.ProductFeatureService ProductFeatureService { get; private set; }
        public BravaTia.Server.DAL.Cache.UsageProcessService UsageProcessService { get; private set; }

        public CancellationTokenSource LogLevelCancellationTokenSource { get; set; }

        public DateTime? LastEmailTestTime { get; set; }
        public DateTime? LastSMSTestTime { get; set; }

        public BravaTia.Server.DAL.Cache.LoginSessionService LoginSessions
        {
            get { return _loginSessions; }
        }

        public BravaTia.Server.DAL.Cache.MonitoredProcessService MonitoredProcesses
        {
            get { return _monitoredProcesses; }
        }

        public BravaTia.Server.DAL.Cache.FeaturesStatisticsCache CustomerFeaturesStatisticsCache
        {
            get { return _featuresStatisticsCache; }
        }

        public BravaTia.Server.DAL.Cache.CustomerServerResources CustomerServerResources
        {
            get { return _customerServerResources; }
        }

        public string CustomerName
        {
            get { return _customerName; }
        }

        public SystemTasksExecutor SystemTasksExecutor
        {
            get { return _systemTasksExecutor; }
        }

        public ServerChecks ServerChecker
        {
            get { return _serverChecker; }
        }

        public ApplicationsCloser AppCloser
        {
            get { return _appCloser; }
        }

        public CleanupManager CleanupMgr
        {
            get { return _cleanupMgr; }
        }

        public GeneralStatisticsCollector StatCollector
        {
            get { return _statCollector; }
        }

        public DNSResolve DnsResolve
        {
            get { return _dnsResolve; }
        }

        public DenialsClassifier DenialsClsfr
        {
            get { return _denialsClsfr; }
        }

        public SessionCleaner SessnCleaner
        {
            get { return _sessnCleaner; }
        }

        public OptionFileManager OptFileMgr
        {
            get { return _optFileMgr; }
        }

        public BravaTia.Server.Logic.Alerts.AlertsHandler AlertsHandler
        {
            get { return _alertsHandler; }
        }

        public BravaTia.Server.Logic.Projects.ProjectSessionAssignmentHandler ProjectSessionAssignmentHandler
        {
            get { return _projectSessionAssignmentHandler; }
        }

        public string BillingCartURL
        {
            get { return _billingCartURL; }
        }
        
        /// <summary>
        /// RefreshCustomer replaces it with a new instance. StopCustomer and StopComputerServices
        /// stop it.
        /// </summary>
        public ComputerService ComputerService { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Builds a new map that holds only the "none" entry, which drops any customer entries that
        /// existed before, then initializes that entry. Each repository left null defaults to one
        /// bound to "none", and callers can pass their own repositories to replace those defaults.
        /// </summary>
        public static void Init(BravaTia.Server.DAL.Repositories.IConfigRepository configRepo = null,
            BravaTia.Server.DAL.Repositories.IConfigUnreportedRepository unreportedRepo = null,
            BravaTia.Server.DAL.Repositories.IConfigDontSaveRepository dontSaveRepo = null,
            BravaTia.Server.DAL.Repositories.IExcludeDenialRepository excludeDenialRepo = null,
            BravaTia.Server.DAL.Repositories.IAuditVendorMainSubMappingRepository auditVendorMainSubMappingRepository = null
            )
        {
            _map = new Dictionary<string, CustomerMapper>();
            // The entry is added before CustomerInit runs because, in SaaS mode, CustomerInit
            // calls GetBillingCartURL, which looks up Map["none"].Config. By then the entry's
            // _config has already been set.
            _map.Add(noneCustomerId, new CustomerMapper());

            if (configRepo == null)
            {
                configRepo = new ConfigRepository(noneCustomerId);
            }
            if (unreportedRepo == null)
            {
                unreportedRepo = new ConfigUnreportedRepository(noneCustomerId);
            }
            if (dontSaveRepo == null)
            {
                dontSaveRepo = new ConfigDontSaveRepository(noneCustomerId);
            }
            if (excludeDenialRepo == null)
            {
                excludeDenialRepo = new ExcludeDenialRepository(noneCustomerId);
            }
            if(auditVendorMainSubMappingRepository == null)
            {
                  auditVendorMainSubMappingRepository = new AuditVendorMainSubMappingRepository(noneCustomerId);
            }
            // An ArgumentNullException from CustomerInit cannot happen here, because configRepo
            // was given a default above.
            _map[noneCustomerId].CustomerInit(noneCustomerId, configRepo, unreportedRepo, dontSaveRepo, excludeDenialRepo, auditVendorMainSubMappingRepository);
        }

        private CustomerMapper()
        {
        }

        /// <summary>
        /// Update Customer License Files Contents. Create valid customer license content
        /// in memory to be used by customer license validation thread
        /// </summary>
        public static void UpdateCustomerLicenseFileContent(string customer, string licenseContent)
        {
            // The dictionary is created on the first call, so CustomersLicenseFileContent is null
            // until some license has been stored.
            if (CustomersLicenseFileContent == null)
            {
                CustomersLicenseFileContent = new Dictionary<string, string>();
            }

            // Adds the content or overwrites it. For example, storing content X and then Y for the
            // same customer leaves only Y.
            if (!CustomersLicenseFileContent.ContainsKey(customer))
            {
                CustomersLicenseFileContent.Add(customer, licenseContent);
            }
            else
            {
                CustomersLicenseFileContent[customer] = licenseContent;
            }
        }

        /// <summary>
        /// Do customer initialization.
        /// </summary>
        private void CustomerInit(string customerName, BravaTia.Server.DAL.Repositories.IConfigRepository configRepository, BravaTia.Server.DAL.Repositories.IConfigUnreportedRepository unreportedRepo,
            BravaTia.Server.DAL.Repositories.IConfigDontSaveRepository dontSaveRepo, BravaTia.Server.DAL.Repositories.IExcludeDenialRepository excludeDenialRepo,
            BravaTia.Server.DAL.Repositories.IAuditVendorMainSubMappingRepository auditVendorMainSubMappingRepository)
        {
            // Only the config repository is checked. The other repositories are stored as given,
            // and a null one causes its list load below to fail and be logged.
            if (configRepository == null)
            {
                throw new ArgumentNullException("configRepository");
            }

            _unreportedRepo = unreportedRepo;
            _dontSaveRepo = dontSaveRepo;
            _excludeDenialRepo = excludeDenialRepo;
            _auditVendorMainSubMappingRepo = auditVendorMainSubMappingRepository;
            // Lowering the name makes the services below use the same form as the map keys, which
            // ReloadCustomersList also lowers.
            _customerName = customerName.ToLower();

            // The config service must exist before ServerChecks takes it and before
            // GetBillingCartURL reads the "none" entry's config.
            _config = new ConfigService(_customerName, configRepository);
            // The four lists load eagerly here. Each loader catches and logs its own failure, so
            // initialization continues with that list left unset.
            InitDoNotSaveDirectoryList();
            InitUnreportedSoftwareList();
            UpdateExcludeDenialList();
            InitAuditVendorMainSubMapping();
            _lmsSupervisor = new LMsSupervisor(_customerName);
            _lmUtils = new LMUtils(_customerName);
            _brokersMgr = new BravaTia.Server.Logic.Broker.BrokersManager(_customerName);
            _systemTasksExecutor = new SystemTasksExecutor(_customerName, null);
            _serverChecker = new ServerChecks(this._config);
            _appCloser = new ApplicationsCloser(_customerName);
            _cleanupMgr = new CleanupManager(_customerName);
            _statCollector = new GeneralStatisticsCollector(_customerName);
            _dnsResolve = new DNSResolve(_customerName);
            _denialsClsfr = new DenialsClassifier(_customerName);
            _sessnCleaner = new SessionCleaner(_customerName);
            _optFileMgr = new OptionFileManager(_customerName);
            _alertsHandler = new BravaTia.Server.Logic.Alerts.AlertsHandler(_customerName);
            _projectSessionAssignmentHandler = new BravaTia.Server.Logic.Projects.ProjectSessionAssignmentHandler(_customerName);
            // A new MemoryCache is created on every call, separate from those of other customers.
            this.Cache = new MemoryCache(_customerName + "_cache");
            if (SaasMode)
            {
                _billingCartURL = GetBillingCartURL(_customerName);
            }
            // If CustomerInit runs again on the same object, the previous services are disposed
            // before new ones replace them. On the first run these fields are null and the calls
            // are skipped.
            _loginSessions?.Dispose();
            _monitoredProcesses?.Dispose();
            UsageProcessService?.Dispose();
            _loginSessions = new BravaTia.Server.DAL.Cache.LoginSessionService();
            _monitoredProcesses = new BravaTia.Server.DAL.Cache.MonitoredProcessService(_customerName, SessionProducer.Instance, _logger);
            _featuresStatisticsCache = new BravaTia.Server.DAL.Cache.FeaturesStatisticsCache(_customerName);
            _customerServerResources = new BravaTia.Server.DAL.Cache.CustomerServerResources(_customerName);
            // The user header cache keeps its entries in this customer's MemoryCache and loads
            // missing ones through a repository for the same customer.
            var uhCache = UserHeaderCache.Create(this.Cache, new UserHeaderRepository(_customerName, null));
            // One repository instance is shared by ActiveAgentUserService and ComputerService.
            ComputerRepository computerRepository = new ComputerRepository(_customerName);
            this.ActiveAgentUserService = new ActiveAgentUserService(_customerName,
                                                                     SessionProducer.Instance,
                                                                     uhCache,
                                                                     computerRepository,
                                                                     UpdateAgentStatisticInDatabaseIntervalSec,
                                                                     _logger);
            // Warmed up right after construction, so the service is loaded before the entry is
            // used.
            ActiveAgentUserService.WarmUp();
            this.ProductFeatureService = new BravaTia.Server.DAL.Cache.ProductFeatureService(_customerName, SessionProducer.Instance, _logger);
            this.ComputerService = new ComputerService(computerRepository);
            // The usage process service is built with a 300-second TimeSpan.
            this.UsageProcessService = new BravaTia.Server.DAL.Cache.UsageProcessService(TimeSpan.FromSeconds(300));
        }

        /// <summary>
        /// Get customers list from SaaS manager. Created each customer mapping.
        /// </summary>
        /// <param name="msg">Message sent from SaaS manager web site</param>
        public static void ReloadCustomersList(string msg)
        {
            // The whole reload sits inside one try. A missing "name" attribute or malformed XML
            // throws, and the catch logs it and stops the reload at that point, keeping any
            // changes already made.
            _logger.Info("Reloading SAAS customers list");
            XmlDocument xdoc = new XmlDocument();
            List<string> customerList = new List<string>();
            try
            {
                xdoc.LoadXml(msg);
                // The XPath "//customer" matches lowercase customer elements at any depth, unlike
                // the "//Customer" query used for licenses.
                XmlNodeList customerNodeList = xdoc.SelectNodes("//customer");
                if (customerNodeList.Count > 0)
                {
                    foreach (XmlNode n in customerNodeList)
                    {
                        string value = n.Attributes["name"].Value.ToLower();
                        customerList.Add(value);
                        _logger.Debug("SAAS customer received: " + value);
                    }
                }
                else
                {
                    // With an empty list, every entry except "none" is stopped and removed further
                    // down.
                    _logger.Debug("No SAAS customers found. Continues as single DB");
                }

                // Sessions are reloaded for the received names once before the map changes (false)
                // and again after all additions and removals (true).
                SessionProducer.Instance.ReloadSessions(customerList, false);

                // If a name appears twice, it is added only once, because the second occurrence
                // finds the key already in the map.
                _customerNames = customerList.ToArray();
                if (_customerNames != null)
                {
                    // Init new customers
                    foreach (string customer in _customerNames)
                    {
                        // Only names missing from the map are created. Example: the map holds
                        // none, a and b and the list is b and c. Then c is created and started, a
                        // is stopped and removed, and b is left running untouched.
                        if (_map.ContainsKey(customer) == false)
                        {
                            try
                            {
                                CustomerReloadInProcessList.Add(customer);
                                // The entry is added before CustomerInit. If init or start throws,
                                // the entry stays in the map, the finally removes the name from
                                // the in-process list, and the outer catch ends the reload.
                                _map.Add(customer, new CustomerMapper());
                                _map[customer].CustomerInit(customer, new ConfigRepository(customer), new ConfigUnreportedRepository(customer), new ConfigDontSaveRepository(customer),
                                    new ExcludeDenialRepository(customer), new BravaTia.Server.DAL.Repositories.AuditVendorMainSubMappingRepository(customer));
                                StartCustomer(customer);
                            }
                            finally
                            {
                                CustomerReloadInProcessList.Remove(customer);
                            }
                        }
                    }
                }

                // Remove removed customers
                foreach (string customer in _map.Keys.ToArray())
                {
                    if (customer != noneCustomerId)
                    {
                        if (_customerNames == null || !_customerNames.Contains(customer))
                        {
                            CustomerReloadInProcessList.Add(customer);
                            try 
                            {
                                // The customer is stopped before it is removed, so its supervisor,
                                // timers, computer service and brokers manager are shut down while
                                // the entry can still be found.
                                StopCustomer(customer);
                                _map.Remove(customer);
                            }
                            finally
                            {
                                CustomerReloadInProcessList.Remove(customer);
                            }
                        }
                    }
                }
                SessionProducer.Instance.ReloadSessions(customerList, true);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers such as NotifySaasManager
                // continue.
                _logger.Fatal("Error reloading customers from SAAS", ex);
            }
        }

        /// <summary>
        /// Does nothing when no BrokerListener has been assigned.
        /// </summary>
        private static void RegisterCustomerLmSupervisorForPersistence(string customerName)
        {
            // Registering to the customer lmsSupervisor events (if the persistence process is in use)
            BrokerListener?.RegisterLmSupervisorEvents(customerName);
        }

        private static void UnRegisterCustomerLmSupervisorForPersistence(string customerName)
        {
            // Unregistering to the customer lmsSupervisor events (if the persistence process is in use)
            BrokerListener?.UnRegisterLmSupervisorEvents(customerName);
        }

        /// <summary>
        /// Get customers licenses list from SAAS manager. Change configurations from SAAS manager.
        /// </summary>
        /// <param name="msg">Message sent from SaaS manager web site</param>
        public static void ReloadCustomersLicensesList(string msg)
        {
            // Each Customer element is handled on its own. One customer's failure is logged in the
            // inner catch and does not stop the others.
            _logger.Info("Reloading SAAS customers licenses list");
            XmlDocument xdoc = new XmlDocument();
            try
            {
                xdoc.LoadXml(msg);
                // This query matches the capitalized element name "Customer", not the lowercase
                // "customer" used by the customer list.
                XmlNodeList customerListNodes = xdoc.SelectNodes("//Customer");
                if (customerListNodes.Count > 0)
                {
                    foreach (XmlNode customerListNode in customerListNodes)
                    {
                        // A missing or empty name attribute gives null or empty here. That element
                        // is skipped after the error log below.
                        var customerName = customerListNode.Attributes["name"]?.Value?.ToLower();
                        if (!string.IsNullOrEmpty(customerName))
                        {
                            try
                            {
                                CustomerReloadInProcessList.Add(customerName);

                                // A missing "valid" attribute counts as false. A value bool.Parse
                                // cannot read throws FormatException, which the per-customer catch
                                // logs.
                                bool valid = bool.Parse(customerListNode.Attributes["valid"]?.Value ?? "false");
                                string licenseContent = customerListNode.InnerText?.Trim();

                                // There are three cases. A valid license with content is stored
                                // and the licensing manager is started or updated. A valid license
                                // with blank content is only logged. An invalid license removes
                                // the customer's licensing manager instance.
                                if (valid && !string.IsNullOrWhiteSpace(licenseContent))
                                {
                                    _logger.Debug("SAAS customer license received for " + customerName);

                                    // Set customer license date in memory
                                    UpdateCustomerLicenseFileContent(customerName, licenseContent);

                                    //Create customer session
                                    List<string> customerList = new List<string> { customerName };
                                    // Sessions are reloaded for this single customer only, not the
                                    // full list.
                                    SessionProducer.Instance.ReloadSessions(customerList, false);

                                    BravaTiaLicensingManager jalderenLicMgr = BravaTiaLicensingManager.Instance(customerName);

                                    // On the first valid license, the manager is started. After
                                    // that, each new license goes through UpdateLicenseContent,
                                    // once the new content has been stored above.
                                    if (!jalderenLicMgr.IsStarted)
                                    {
                                        if (!jalderenLicMgr.Start())
                                        {
                                            _logger.Error($"Licensing failed for customer {customerName}");
                                        }
                                    }
                                    else
                                    {
                                        if (!jalderenLicMgr.UpdateLicenseContent())
                                        {
                                            _logger.Error($"Failed to update license of customer {customerName}");
                                        }
                                    }
                                }
                                else if (valid)
                                {
                                    _logger.Error($"License file is empty for customer {customerName}");
                                }
                                else
                                {
                                    // OM-38559: Demo Only Customers: In case license is invalid, then remove JALDERENLicensingManage instance.
                                    BravaTiaLicensingManager.RemoveInstance(customerName);
                                    _logger.Info($"BravaTiaLicensingManager instance removed for customer {customerName} since its status is invalid.");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Licensing failed for customer {customerName}", ex);
                            }
                            finally
                            {
                                CustomerReloadInProcessList.Remove(customerName);
                            }

                            // Skips the missing-name error below, which is reached only when the
                            // name check failed.
                            continue;
                        }

                        _logger.Error("Customer name attribute is missing.");
                    }

                    // Returns after a non-empty list, so the empty-list error below is logged only
                    // when no Customer element matched.
                    return;
                }

                _logger.Error("The SAAS customers licenses list is empty.");
            }
            catch (Exception ex)
            {
                _logger.Fatal("Error reloading customers licenses from SAAS", ex);
            }
        }

        /// <summary>
        /// Start LMsSupervisors (LM log file parsers).
        /// Start only new entered customers.
        /// </summary>
        /// <param name="isLicense">Use license for getting features</param>
        public static void StartLMsSupervisors(bool isLicense)
        {
            // The "none" supervisor starts first, then the one for each listed customer. Every
            // listed name is looked up with the indexer, so a name without a map entry throws
            // KeyNotFoundException.
            LoggerServiceStartup.InfoFormat("Starting LMsSupervisors");
            _map[noneCustomerId]._lmsSupervisor.Start(isLicense);
            if (_customerNames != null && _customerNames.Length > 0)
            {
                foreach (string customer in _customerNames)
                {
                    _map[customer]._lmsSupervisor.Start(isLicense);
                }
            }
        }

        /// <summary>
        /// Stop all LMsSupervisors.
        /// </summary>
        /// <param name="removeLmHandlers">Do not send data to listeners</param>
        public static void StopLMsSupervisors(bool removeLmHandlers)
        {
            // Mirrors StartLMsSupervisors: "none" first, then each name in _customerNames.
            _map[noneCustomerId]._lmsSupervisor.Stop(removeLmHandlers);
            if (_customerNames != null && _customerNames.Length > 0)
            {
                foreach (string customer in _customerNames)
                {
                    _map[customer]._lmsSupervisor.Stop(removeLmHandlers);
                }
            }
        }

        /// <summary>
        /// Reload configuration tables, when user changes configuration.
        /// </summary>
        public static void ReloadConfigs()
        {
            // Reloads the configuration for "none" and for each listed customer.
            _map[noneCustomerId]._config.LoadList();
            if (_customerNames != null && _customerNames.Length > 0)
            {
                foreach (string customer in _customerNames)
                {
                    _map[customer]._config.LoadList();
                }
            }
        }

        /// <summary>
        /// Start all customers timers.
        /// </summary>
        public static void StartTimers()
        {
            // Covers every map entry, "none" included. StartCustomerTimers does not start the
            // brokers manager; StartCustomer starts it separately.
            foreach (CustomerMapper customerMapper in _map.Values)
            {
                customerMapper.StartCustomerTimers();
            }
        }

        /// <summary>
        /// Stop all customers timers.
        /// </summary>
        public static void StopTimers()
        {
            foreach (CustomerMapper customerMapper in _map.Values)
            {
                customerMapper.StopCustomerTimers();
            }        
        }

        /// <summary>
        /// Start all customers option files managers.
        /// </summary>
        public static void StartOptFileManagers()
        {
            // Passes each map key as the customer name for that entry's option file monitors.
            foreach (KeyValuePair<string, CustomerMapper> keyValuePair in _map)
            {
                keyValuePair.Value.StartOptFileMonitors(keyValuePair.Key);
            }
        }

        /// <summary>
        /// Starts a monitor for each of the customer's monitored option files.
        /// </summary>
        private void StartOptFileMonitors(string customerName)
        {
            // Only adds monitors and never clears them, which is why RefreshCustomer clears
            // OptionFileMonitors before calling it again. A null result from the repository adds
            // nothing.
            OptionFileRepository optFileRepo = new OptionFileRepository(customerName);
            var optionFiles = optFileRepo.GetOptionsFilesForMonitoring();
            if (null != optionFiles)
            {
                foreach (BravaTia.Server.VO.OptionFileDetails optionFileDetail in optionFiles)
                {
                    OptionFileMonitor optFileMonitor = new OptionFileMonitor(optionFileDetail.OptFileID, customerName);
                    // Each monitor's timer is started with the file's own UpdateTime before the
                    // monitor is handed to the manager.
                    optFileMonitor.StartTimer(optionFileDetail.UpdateTime);
                    _optFileMgr.AddOptionFileMonitor(optFileMonitor);
                }
            }
        }

        /// <summary>
        /// Start customer timers.
        /// </summary>
        private void StartCustomerTimers()
        {
            // Starts the timer-driven workers in a fixed order. The brokers manager and the option
            // file manager are not started here.
            _systemTasksExecutor.Start();
            _serverChecker.Start();
            _appCloser.Start();
            _cleanupMgr.Start();
            _statCollector.Start();
            _dnsResolve.Start();
            _denialsClsfr.Start();
            _sessnCleaner.Start();
            _alertsHandler.Start();
            _projectSessionAssignmentHandler.Start();
        }

        /// <summary>
        /// Stop customer timers.
        /// </summary>
        private void StopCustomerTimers()
        {
            // Besides the workers started in StartCustomerTimers, this also stops the brokers
            // manager and the option file manager, so StartTimers followed by StopTimers does more
            // stopping than starting.
            _logger.DebugFormat("Stopping Broker Manager timer for customer: [{0}]", _customerName);
            _brokersMgr.Stop();
            _logger.DebugFormat("Stopping System Tasks Executor for customer: [{0}]", _customerName);
            _systemTasksExecutor.Stop();
            _logger.DebugFormat("Stopping Server Checker timer for customer: [{0}]", _customerName);
            _serverChecker.Stop();
            _logger.DebugFormat("Stopping Application Closer timer for customer: [{0}]", _customerName);
            _appCloser.Stop();
            _logger.DebugFormat("Stopping Cleanup Manager timer for customer: [{0}]", _customerName);
            _cleanupMgr.Stop();
            _logger.DebugFormat("Stopping Statistics Collector timer for customer: [{0}]", _customerName);
            _statCollector.Stop();
            _logger.DebugFormat("Stopping DNS Resolver timer for customer: [{0}]", _customerName);
            _dnsResolve.Stop();
            _logger.DebugFormat("Stopping Denials Classifier timer for customer: [{0}]", _customerName);
            _denialsClsfr.Stop();
            _logger.DebugFormat("Stopping Sessions Cleaner timer for customer: [{0}]", _customerName);
            _sessnCleaner.Stop();
            _logger.DebugFormat("Stopping Alerts Handler timer for customer: [{0}]", _customerName);
            _alertsHandler.Stop();
            _logger.DebugFormat("Stopping Options Files Manager timer for customer: [{0}]", _customerName);
            _optFileMgr.Stop();
            _logger.DebugFormat("Stopping Project Sessions Assignment timer for customer: [{0}]", _customerName);
            _projectSessionAssignmentHandler.Stop();
        }

        /// <summary>
        /// Notify SaaS manager that server is ready to transfer data.
        /// </summary>
        /// <param name="saasManager">SaaS manager address</param>
        public static void NotifySaasManager(string saasManager, out int saasPort)
        {
            // Stays -1 when no manager address is set, when the reply has no saasport tag, or when
            // the request or the number parse fails.
            saasPort = -1; // For non SAAS server saasPort=-1.

            if (string.IsNullOrWhiteSpace(saasManager))
            {
                return;
            }

            // The id and token are computed outside the try, so a host lookup failure in
            // CreateIdAndToken reaches the caller.
            Tuple<string, string> idToken = CreateIdAndToken();
            try 
            {
                WebClient wc = new WebClient();
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                string url = "http://" + saasManager + "/Notify/ServerReady?id=" + idToken.Item1 + "&token=" + idToken.Item2;
                // WebClient.UploadData sends a POST with an empty body and returns the raw
                // response bytes.
                byte[] arr = wc.UploadData(url, new byte[] { });
                string msg = Encoding.ASCII.GetString(arr);
                // The customer list is reloaded before the port is parsed. ReloadCustomersList
                // catches its own errors, so a bad list does not block reading the port.
                ReloadCustomersList(msg);
                // Example: for "<r><saasport>9000</saasport></r>", start is 3 and becomes 13 after
                // adding the tag length, end is 17, so the 4 characters at 13 give 9000. A missing
                // tag returns -1 and skips parsing.
                int start = msg.IndexOf("<saasport>");
                if (start > 0)
                {
                    start += 10; // Size of "<saasport>"
                    int end = msg.IndexOf("</saasport>");
                    // Non-numeric text throws FormatException, which the catch below logs.
                    // saasPort is assigned only on a successful parse, so it stays -1.
                    saasPort = int.Parse(msg.Substring(start, end - start));
                }

                _logger.Info("SAAS Customers list received and updated");
            }
            catch (Exception ex)
            {
                _logger.FatalFormatEx($"SAAS Customers list failed to retrieve. saasManager: {saasManager}. Please note - saasManager should be of format <saasserver>:<saasport>/SaasPages e.g. saasserver.example:8084/SaasPages", ex);
            }
        }

        /// <summary>
        /// Get customers licenses from SaaS manager.
        /// </summary>
        /// <param name="saasManager">SaaS manager address</param>
        /// <param name="customerName">Get the license of a specific customer. Send null for all customers.</param>
        public static void GetCustomersLicensesFromSaasManager(string saasManager, string customerName = null)
        {
            // Same id and token handshake as NotifySaasManager, but it asks for license details
            // and feeds the reply to ReloadCustomersLicensesList.
            if (string.IsNullOrWhiteSpace(saasManager))
            {
                return;
            }
            Tuple<string, string> idToken = CreateIdAndToken();
            try
            {
                WebClient wc = new WebClient();
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                string url = "http://" + saasManager + "/Notify/GetLicenseDetails?id=" + idToken.Item1 + "&token=" + idToken.Item2;
                if (!string.IsNullOrWhiteSpace(customerName))
                {
                    // With a customer name the manager is asked for that one customer; without it,
                    // for all customers.
                    url += "&customer=" + customerName;
                }
                byte[] arr = wc.UploadData(url, new byte[] { });
                string msg = Encoding.ASCII.GetString(arr);
                ReloadCustomersLicensesList(msg);

                _logger.Info("SAAS Customers Licenses list received and updated");
            }
            catch (Exception ex)
            {
                _logger.FatalFormat($"SAAS Customers licenses list failed to retrieve. saasManager: {saasManager}. Please note - saasManager should be of format <saasserver>:<saasport>/SaasPages e.g. saasserver.example:8084/SaasPages", ex);
            }
        }

        /// <summary>
        /// Create ID from machine name and IP, and token from the ID with MD5. Send them to
        /// SaaS manager in order to identify this server that wants to connect to it.
        /// </summary>
        /// <returns></returns>
        public static Tuple<string, string> CreateIdAndToken()
        {
            // The id is "<machine name>|<first IPv4 address>". If the host has no IPv4 address,
            // BaseBuilder.NOT_AVAILABLE takes the address's place.
            string machineName = Environment.MachineName;
            string ip = BaseBuilder.NOT_AVAILABLE;

            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ipAddress in host.AddressList)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = ipAddress.ToString();
                    break;
                }
            }
            // The token is the lowercase hex MD5 of the id, so the same machine and address give
            // the same pair on every call.
            string id = machineName + "|" + ip;
            string token = GetMd5HashOf(id);
            return Tuple.Create(id, token);
        }

        /// <summary>
        /// Presses Edit->save... <br/> Executes the Cleanup
        /// </summary>
        /// <param name="customerName">customer name</param>
        public static void RefreshCustomer(string customerName)
        {
            try
            {
                _logger.DebugFormat("Refreshing customer: {0}", customerName);
                // Stops and restarts the customer, replaces its ComputerService (the old one was
                // stopped in StopCustomer), then rebuilds its option file monitors. A name missing
                // from the map throws from StopCustomer and is logged below.
                CustomerReloadInProcessList.Add(customerName);
                _logger.Debug("Stopping customer handlers");
                StopCustomer(customerName);
                _logger.Debug("Restarting customer handlers");
                StartCustomer(customerName);
                _map[customerName].ComputerService = new ComputerService(new ComputerRepository(customerName));
                // The list is cleared first because StartOptFileMonitors only appends, and
                // otherwise each file would get a second monitor.
                _map[customerName]._optFileMgr.OptionFileMonitors.Clear();
                _map[customerName].StartOptFileMonitors(customerName);
                CustomerReloadInProcessList.Remove(customerName);
                _logger.Debug("Refresh ended");
            }
            catch (Exception ex)
            {
                _logger.ErrorFormatEx($"Customer '{customerName}' refresh failed", ex);
            }
        }

        private static void StartCustomer(string customerName)
        {
            // The supervisor starts with true. Its events are then registered for persistence, and
            // the configuration is reloaded before the timers start, so the workers begin with
            // current settings.
            _map[customerName]._lmsSupervisor.Start(true);
            RegisterCustomerLmSupervisorForPersistence(customerName);
            _map[customerName]._config.LoadList();
            _map[customerName].StartCustomerTimers();
            _map[customerName]._brokersMgr.Start();
        }

        private static void StopCustomer(string customerName)
        {
            // Reverses StartCustomer: it stops the supervisor without removing its handlers,
            // unregisters its events, and stops the timers, the computer service and the brokers
            // manager.
            _map[customerName]._lmsSupervisor.Stop(false);
            UnRegisterCustomerLmSupervisorForPersistence(customerName);
            _map[customerName].StopCustomerTimers();
            _map[customerName].ComputerService.Stop();
            _map[customerName]._brokersMgr.Stop();
        }

        /// <summary>
        /// Create MD5 of a string.
        /// </summary>
        /// <param name="input">String to calculate MD5</param>
        /// <returns>String MD5</returns>
        public static string GetMd5HashOf(string input)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                {
                    // "x2" writes two lowercase hex digits per byte, for example 10 becomes "0a",
                    // so the 16-byte hash becomes a 32-character string.
                    sBuilder.Append(data[i].ToString("x2"));
                }

                // Return the hexadecimal string.
                return sBuilder.ToString();
            }
        }

        /// <summary>
        /// Verify a hash against a string.
        /// </summary>
        /// <param name="input">String to calculate MD5</param>
        /// <param name="hash">MD5 string</param>
        /// <returns>true if MD5 is calculate from input</returns>
        private bool VerifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string inputHash = GetMd5HashOf(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // The comparison ignores case, so an uppercase hex hash of the same input also
            // matches.
            if (0 == comparer.Compare(inputHash, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public IList<ExcludeDenial> ExcludeDenialList
        {
            get
            {
                // This is double-checked lazy loading. CustomerInit already loads the list, so the
                // locked path runs only if that load failed. If the retry also fails, the getter
                // returns null.
                if (_excludedDenials == null)
                {
                    lock (configDenialslocker)
                    {
                        if (_excludedDenials == null)
                        {
                            _logger.Debug("Creating Excluded Denials List");
                            UpdateExcludeDenialList();
                        }
                    }
                }
                return _excludedDenials;
            }
        }

        public void UpdateExcludeDenialList()
        {
            try
            {
                // Replaces the whole list with the rules from enabled servers. If the repository
                // throws, the previous list is kept.
                _excludedDenials = _excludeDenialRepo.GetFromEnabledServers();
                _logger.InfoFormat("Updated from DB {0} 'ExcludeDenial' rules", _excludedDenials.Count());
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting unreported list", ex);
            }
        }

        public IList<ConfigUnreported> UnreportedSotwareList
        {
            get
            {
                // Same double-checked pattern as ExcludeDenialList, retrying only while the list
                // is still null.
                if (_unreportedSoftwareList == null)
                {
                    lock (unrepoertedlocker)
                    {
                        if (_unreportedSoftwareList == null)
                        {
                            _logger.Debug("Creating Unreported Software List");
                            InitUnreportedSoftwareList();
                        }
                    }
                }
                return _unreportedSoftwareList;
            }
        }

        public void InitUnreportedSoftwareList()
        {
            try
            {
                // A failure leaves the previous list in place, or null on the first load.
                _unreportedSoftwareList = _unreportedRepo.GetAll();
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting unreported list", ex);
            }
        }

        private static object dontsavelocker = new object();
        /// <summary>
        /// Same lazy retry as the other lists, with its own static lock shared by all customers.
        /// </summary>
        public IList<ConfigDontSave> DoNotSaveDirectoryList
        {
            get
            {
                if (_doNotSaveDirectoryList == null)
                {
                    lock (dontsavelocker)
                    {
                        if (_doNotSaveDirectoryList == null)
                        {
                            _logger.Debug("Creating Do Not Save Directory List");
                            InitDoNotSaveDirectoryList();
                        }
                    }
                }
                return _doNotSaveDirectoryList;
            }
        }

        public IList<AuditVendorMainSubMapping> AuditVendorMainSubMapping
        {
            get
            {
                // Has no lazy retry, unlike the other lists. It returns null if the load in
                // CustomerInit failed.
                return _auditVendorMainSubMapping;
            }
        }

        public void InitAuditVendorMainSubMapping()
        {
            try
            {
                _auditVendorMainSubMapping = _auditVendorMainSubMappingRepo.GetAll();
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting AuditVendorMainSubMapping ", ex);
            }
        }

        public void InitDoNotSaveDirectoryList()
        {
            try
            {
                // A failure leaves the previous list in place, or null on the first load.
                _doNotSaveDirectoryList = _dontSaveRepo.GetAll();
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting dont save list", ex);
            }
        }

        public static string GetBillingCartURL(string customerName)
        {
            // The base URL always comes from the "none" entry's configuration, whatever the
            // customer is, so that entry must already be initialized.
            string billingCartURL = Map[noneCustomerId].Config.Get("billing_cart_url");
            if (!string.IsNullOrWhiteSpace(billingCartURL))
            {
                // If the embedded key resource cannot be read, the base URL is returned unchanged
                // after an error is logged.
                byte[] bytes = ServerTools.ExtractResource("BravaTia.Server.Utils.Rijndael.LoginKeys.bin");
                if (bytes != null)
                {
                    var encryption = new EasyEncryption(bytes);
                    var encryptedCustomerName = encryption.Encrypt(customerName);
                    Tuple<string, string> idToken = CreateIdAndToken();
                    // The result has the form "<base>/<encrypted customer name>?token=<server
                    // token>", using the same token that CreateIdAndToken sends to the SaaS
                    // manager.
                    billingCartURL = $"{billingCartURL}/{encryptedCustomerName}?token={idToken.Item2}";
                }
                else
                {
                    _logger.Error("Failed to extract resource file");
                }
            }
            else
            {
                _logger.Error($"billing_cart_url configuration is missing for customer: {customerName}");
            }

            // When the setting is missing, the value read (null or blank) is returned after the
            // error log.
            return billingCartURL;
        }

        public static void OnStop()
        {
        }

        public static void StopComputerServices()
        {
            foreach (KeyValuePair<string, CustomerMapper> keyValuePair in Map)
            {
                // The null-conditional call skips any entry whose ComputerService was never set.
                keyValuePair.Value.ComputerService?.Stop();
            }
        }
        #endregion
    }
}
