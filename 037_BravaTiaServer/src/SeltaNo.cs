/*
 * Controls the server's lifecycle. Start runs the first-time configuration update, then brings up
 * the license manager supervisors, listeners on their own threads, web services, timers, optional
 * LDAP sync and SaaS registration. StartErroneous starts only the UI listener and the UI web
 * service. Listener and service objects are kept in fields so that Stop and RefreshACL can reach
 * them later, while per-customer subsystems and the broker listener live in the static
 * CustomerMapper. Elapsed times in the logs are measured from ServerStartTimeUTC, which comes from
 * the static import of BravaTia_Services.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Listeners;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Properties;
using BravaTia.Server.Services;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using static BravaTia.Server.BravaTia_Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BravaTia.Server.Logic.LDAP;

namespace BravaTia.Server
{
    public class SeltaNo
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SeltaNo));
        // LDAP Sync
        private SyncManager _ldapSyncManager;
        // Listeners And Threads
        private UIListener _uiListener;
        private System.Threading.Thread _uiListenerThread;

        private AgentsListener _agentWorker;
        /// <summary>
        /// StoptListeners checks this thread field, not the listener object, to decide whether the
        /// agent listener was started.
        /// </summary>
        private System.Threading.Thread _agentListenerThread;

        /// <summary>
        /// Assigned only in SaaS mode, and the background InitPort call in Start depends on it
        /// having been created.
        /// </summary>
        private SaasListener _saasListener;
        private System.Threading.Thread _saasListenerThread;

        private UIService _uiService;
        private RouterService _routerService;
        private SubscriptionService _subscriptionService;

        /// <summary>
        /// Nothing is set up here. Every component is created by the Start methods.
        /// </summary>
        public SeltaNo()
        {

        }

        /// <summary>
        /// The null checks let repeated calls, or a call made after Start already created the UI
        /// listener or service, reuse the existing instances instead of starting duplicates.
        /// </summary>
        public void StartErroneous()
        {
            LoggerServiceStartup.Error("Starting BravaTia Server in Erroneous state (only UI services)");
            _logger.Fatal("Start BravaTia Server in Erroneous state");
            // START Listeners
            if (_uiListener == null)
            {
                _uiListener = new UIListener();
                _uiListenerThread = new System.Threading.Thread(new ThreadStart(_uiListener.Start));
                _uiListenerThread.Start();
            }
            else
            {
                _logger.Debug("UI Listener is already initialized");
            }

            if(_uiService == null)
            {
                _uiService = new UIService();
                _uiService.Start();
            }
            else
            {
                _logger.Debug("UI Web Service is already initialized");
            }
        }

        /// <summary>
        /// startUIListener switches both the UI listener and the UI web service. isLicensed decides
        /// whether anything beyond the supervisors and the UI listener starts.
        /// </summary>
        public void Start(bool isLicensed, bool startUIListener = true)
        {
            LoggerServiceStartup.Info("Starting BravaTia Server");
            _logger.Debug(CustomerMapper.SaasMode ? "Start BravaTia Server in SAAS mode" : "Start BravaTia Server in NON-saas mode");

            LoggerServiceStartup.Info(CustomerMapper.SaasMode ? "Starting BravaTia Server in SAAS mode" : "Start BravaTia Server in NON-saas mode");

            // Runs first, so the path settings are rewritten before the supervisors, listeners and
            // timers below are started.
            FirstExecutionUpdate();

            // Called with the license flag before the license branch, so the supervisors are
            // started on both the licensed and the unlicensed path.
            CustomerMapper.StartLMsSupervisors(isLicensed);

            // START Listeners
            StartUiListener(startUIListener);

            // Without a license, only the supervisors and the UI listener have been started, and
            // this branch just logs fatal messages.
            if (isLicensed)
            {
                LoggerServiceStartup.Info("Licensing Ok! ");
                StartAgentsListener();
                StartUIWebService(startUIListener);
                
                if (CustomerMapper.SaasMode)
                {
                    // Must run before the SaaS notification block further down, whose background
                    // task calls InitPort on _saasListener.
                    StartSaasListener();
                }

                LoggerServiceStartup.Info("Starting Options Files Manager");
                CustomerMapper.StartOptFileManagers();
                _logger.Debug(string.Format("=====================================Options Files Manager started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));

                LoggerServiceStartup.Info("Starting System Timers");
                CustomerMapper.StartTimers();
                _logger.Debug(string.Format("=====================================System Timers started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));

                // LDAP Automatic Sync
                if (!CustomerMapper.SaasMode)
                {
                    // LDAP sync is considered only outside SaaS mode, and only if the licensing
                    // manager instance for "none" reports an LDAP license.
                    var licMgr = BravaTiaLicensingManager.Instance("none");
                    if (licMgr.IsLDAPLicensed)
                    {
                        LoggerServiceStartup.Info("Starting LDAP Sync Manager");
                        // The reference is kept so that Stop can stop the sync manager.
                        _ldapSyncManager = SyncManager.Instance();
                        _logger.Debug(string.Format("=====================================LDAP Sync Manager started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
                    }
                    else
                    {
                        LoggerServiceStartup.Info("No license for LDAP Sync Manager");
                    }
                }


                _logger.Info(string.Format("=====================================Startup time: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
                if (CustomerMapper.SaasMode)
                {
                    int saasPort;
                    _logger.Debug("Start BravaTia Server - Notify SAAS Manager <url:port> at: " + Settings.Default.saasManager);
                    // Customer licenses are fetched before the manager is notified. The notify
                    // call returns, through saasPort, the port that the SAAS listener is then
                    // given.
                    CustomerMapper.GetCustomersLicensesFromSaasManager(Settings.Default.saasManager, null);
                    CustomerMapper.NotifySaasManager(Settings.Default.saasManager, out saasPort);
                    _logger.Debug("Start BravaTia Server - Saas returned port no: " + saasPort);
                    CustomerMapper.CustomerReloadInProcess = false;
                    Task.Factory.StartNew(() => // we start it in a task to avoid long response time from the saas manager http requests
                    {
                        _saasListener.InitPort(saasPort);
                    });
                }

                // Started after the SaaS block, so in SaaS mode the customer licenses have already
                // been requested and the manager notified.
                StartBrokerListener();

                // In SaaS mode the router is always tried. Otherwise it is tried only when the
                // server is neither the light nor the live-monitoring version. StartRouterService
                // still checks the router license itself.
                if (CustomerMapper.SaasMode || (!ServerTools.IsLightVersion() && !ServerTools.IsLiveMonitoringVersion()))
                {
                    StartRouterService();
                }
                else
                {
                    _logger.InfoFormat("RouterService will not start - Router is not licensed or BravaTia server is light or live monitoring version ");
                }
                if (CustomerMapper.SaasMode)
                {
                    StartSubscriptionService();
                }

                LoggerServiceStartup.Info("---------------------------------BravaTia server started --------------------------------------------");

            }
            else
            {
                LoggerServiceStartup.Fatal("Licensing problem! BravaTia server can't start!");
                _logger.Fatal("Some licensing problems avoid BravaTia server from loading correctly.");
            }
        }

        /// <summary>
        /// Public, so it can also be called outside Start. The null check prevents a second
        /// RouterService, and nothing starts unless the router license is present.
        /// </summary>
        public void StartRouterService()
        {
            var licMgr = BravaTiaLicensingManager.Instance("none");
            if (_routerService == null && licMgr.IsRouterLicensed)
            {
                LoggerServiceStartup.Info("Starting Router service");
                _routerService = new RouterService();
                _routerService.Start();
                _logger.Debug(string.Format("=====================================Router Service started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
            }
        }

        public void StopRouterService()
        {
            LoggerServiceStartup.Info("Stopping Router service");
            // The null-conditional call makes this a no-op when the router was never started.
            _routerService?.Stop();
        }

        /// <summary>
        /// Called only in SaaS mode. The instance is kept so that Stop can shut it down.
        /// </summary>
        private void StartSubscriptionService()
        {
            LoggerServiceStartup.Info("Starting Subscription service");
            _subscriptionService = new SubscriptionService();
            _subscriptionService.Start();
            _logger.Debug(string.Format("=====================================Subscription Service started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
        }

        /// <summary>
        /// Acts only when the first_time_execution setting is true. It rewrites three path settings
        /// of the "none" configuration so they point inside the installation folder.
        /// </summary>
        private void FirstExecutionUpdate()
        {
            try
            {
                if (Settings.Default.first_time_execution)
                {
                    LoggerServiceStartup.Info("BravaTia First time execution. Updating configuration parameters");
                    _logger.Info("First time execution. Updating configuration parameters");

                    //Set the lm_utility, lmx_endutil and agent_manifest path to the BravaTia installation folder.
                    string BravaTiaInstallationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Takes the parent of the folder that holds the executing assembly: an
                    // assembly under ...\Server\bin gives ...\Server, so lm_path becomes
                    // ...\Server\LM.
                    BravaTiaInstallationDirectory = Path.GetDirectoryName(BravaTiaInstallationDirectory);
                    _logger.InfoFormat("BravaTia installation folder: {0}", BravaTiaInstallationDirectory);
                    LoggerServiceStartup.InfoFormat("BravaTia installation folder: {0}", BravaTiaInstallationDirectory);

                    List<string> paths = new List<string>();
                    paths.Add("lm_path");
                    paths.Add("lmx_endutil_path");
                    paths.Add("agent_manifest_path");


                    ConfigService cfgMgr = CustomerMapper.Map["none"].Config;
                    // All updates share one session and one transaction, committed once after the
                    // loop.
                    using (ISession session = SessionProducer.Instance.OpenSession("none", false, 120, null))
                    {
                        using (ITransaction transaction = session.BeginTransaction())
                        {
                            foreach (var row in cfgMgr.GetValues(paths))
                            {
                                switch (row.Key)
                                {
                                    case "lm_path":
                                        var lmDir = Path.Combine(BravaTiaInstallationDirectory, "LM");
                                        // A change is logged, with its old and new value, only
                                        // when SetValue returns true.
                                        if (cfgMgr.SetValue(row.Key, lmDir, session))
                                        {
                                            _logger.InfoFormat("Changing: {0} from: {1} to: {2}", row.Key, row.Value, lmDir);
                                        }
                                        break;
                                    case "lmx_endutil_path":
                                        var lmExecutable = Path.Combine(BravaTiaInstallationDirectory, "LM\\lmxendutil.exe");
                                        if (cfgMgr.SetValue(row.Key, lmExecutable, session))
                                        {
                                            _logger.InfoFormat("Changing: {0} from: {1} to: {2}", row.Key, row.Value, lmExecutable);
                                        }
                                        break;
                                    case "agent_manifest_path":
                                        var manifestPath = Path.Combine(BravaTiaInstallationDirectory, @"Manifest\jalderen.manifest");
                                        if (cfgMgr.SetValue(row.Key, manifestPath, session))
                                        {
                                            _logger.InfoFormat("Changing: {0} from: {1} to: {2}", row.Key, row.Value, manifestPath);
                                        }
                                        break;
                                }
                            }
                            transaction.Commit();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so startup continues.
                LoggerServiceStartup.Error("First execution. Error initializing  parameters", ex);
                _logger.Error($"Error initializing first time parameters", ex);
            }

        }

        private void StartAgentsListener()
        {
            LoggerServiceStartup.Info("Starting Agents listener");
            _agentWorker = new AgentsListener();
            _agentListenerThread = new System.Threading.Thread(_agentWorker.Start);
            _agentListenerThread.Name = "Agent Listener Thread";
            _agentListenerThread.Start();
            _logger.Debug(string.Format("=====================================Agent Listener started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
        }

        /// <summary>
        /// Does nothing when startUIListener is false. It also skips creation when a UI listener
        /// already exists, for example after StartErroneous.
        /// </summary>
        private void StartUiListener(bool startUIListener)
        {
            if (startUIListener)
            {
                LoggerServiceStartup.Info("Starting UI Listener");
                var started = DateTime.UtcNow;
                if (_uiListener == null)
                {
                    _uiListener = new UIListener();
                    _uiListenerThread = new System.Threading.Thread(_uiListener.Start);
                    _uiListenerThread.Name = "UI Listener Thread";
                    _uiListenerThread.Start();
                    _logger.Debug(string.Format("=====================================UI Listener started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
                }
            }
        }

        private void StartUIWebService(bool startUIListener)
        {
            if (startUIListener)
            {
                LoggerServiceStartup.Info("Starting UI WebService");
                _uiService = new UIService();
                _uiService.Start();
                var elapsed = DateTime.UtcNow.Subtract(ServerStartTimeUTC);
                // Subscribes to a static event on UIService, so each ACL refresh it raises reaches
                // RefreshACL and from there the UI and agent listeners.
                UIService.ACLRefreshed += this.ACLRefreshed;
                _logger.Debug(string.Format("=====================================UI Web Service started after: {0}", elapsed.ToString()));
            }
        }

        private void ACLRefreshed(object sender, RefreshACLEventArgs e)
        {
            RefreshACL(e.NewValue);
        }

        /// <summary>
        /// The null-conditional calls let this run before either listener exists. Only the
        /// listeners already created receive the new value.
        /// </summary>
        public void RefreshACL(bool value)
        {
            _uiListener?.RefreshACL(value);
            _agentWorker?.RefreshACL(value);
        }

        /// <summary>
        /// The broker manager for "none" starts first, then one for each customer name. Last, a
        /// single BrokersListener thread is started and stored on CustomerMapper, where Stop later
        /// finds it.
        /// </summary>
        private void StartBrokerListener()
        {
            LoggerServiceStartup.Info("Starting Broker Listener");

            CustomerMapper.Map["none"].BrokersMgr.Start();

            // CustomerNames can be null, in which case only the "none" manager is started.
            if (CustomerMapper.CustomerNames != null)
            {
                foreach (string key in CustomerMapper.CustomerNames)
                {
                    CustomerMapper.Map[key].BrokersMgr.Start();
                }
            }
            CustomerMapper.BrokerListener = new BrokersListener();
            CustomerMapper.BrokerListenerThread = new Thread(CustomerMapper.BrokerListener.Start);
            CustomerMapper.BrokerListenerThread.Name = "Broker Listener Thread";
            CustomerMapper.BrokerListenerThread.Start();
            _logger.Debug(string.Format("=====================================Broker Listener started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));

        }

        private void StartSaasListener()
        {
            LoggerServiceStartup.Info("Starting SAAS Listener");

            _saasListener = new SaasListener();
            _saasListenerThread = new System.Threading.Thread(_saasListener.Start);
            _saasListenerThread.Name = "SAAS Listener Thread";
            _saasListenerThread.Start();
            _logger.Debug(string.Format("=====================================SAAS Listener started after: {0}", DateTime.UtcNow.Subtract(ServerStartTimeUTC).ToString()));
        }

        /// <summary>
        /// Asks each started listener to stop but does not join the threads. The broker listener's
        /// threads are joined later, in Stop.
        /// </summary>
        private void StoptListeners(bool stopUIListener)
        {
            // Stop broker listener
            if (CustomerMapper.BrokerListenerThread != null)
            {
                CustomerMapper.BrokerListener.Stop();
            }

            if (_uiListener != null)
            {
                // The UI listener keeps running when stopUIListener is false, which mirrors the
                // startUIListener switch in Start.
                if (stopUIListener)
                {
                    _uiListener.Stop();
                }
            }

            if (_agentListenerThread != null)
            {
                _agentWorker.Stop();
            }

            if (_saasListenerThread != null)
            {
                _saasListener.Stop();
            }
        }

        private void StopWebServices(bool stopUIService)
        {
            if (_uiService != null)
            {
                if (stopUIService)
                {
                    _uiService.Stop();
                }
            }
        }

        /// <summary>
        /// The one stopUIListener flag governs both the UI listener and the UI web service.
        /// removeLMHandlers is passed on to the supervisors' stop.
        /// </summary>
        public void Stop(bool stopUIListener, bool removeLMHandlers = false)
        {
            LoggerServiceStartup.Info("Stopping BravaTia server");
            // The steps run in sequence inside one try, so an exception in any step is logged and
            // every later step is skipped, including closing the session factories.
            try
            {
                StoptListeners(stopUIListener);
                StopWebServices(stopUIListener);
                CustomerMapper.StopLMsSupervisors(removeLMHandlers);
                CustomerMapper.StopTimers();
                CustomerMapper.StopComputerServices();
                CustomerMapper.OnStop();

                _subscriptionService?.Stop();
                _ldapSyncManager?.Stop();

                if (CustomerMapper.BrokerListener != null)
                {
                    // Waits for the broker listener's threads only after the other subsystems have
                    // been told to stop.
                    CustomerMapper.BrokerListener.JoinThreads();
                }
                // Closed last, after all other components have been stopped.
                SessionProducer.Instance.CloseAllFactories();

            }
            catch (Exception ex)
            {
                _logger.Error("Error stopping BravaTia Server", ex);
            }
        }
    }
}
