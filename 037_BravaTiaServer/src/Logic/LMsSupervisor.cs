/*
 * Keeps one LMHandler per license server for a single customer and decides when each handler is
 * built, swapped, started or dropped. Start optionally clears live-monitoring tables, loads
 * license manager plugins, reads the configured servers and pending configuration requests, and
 * passes them to StartMonitorServers. That call sorts servers into new, updated and unchanged,
 * registers the handlers in the shared dictionary, raises HandlerUpdated, and then starts them in
 * the background. A one-minute timer runs housekeeping until Stop sets the stop flag, disposes the
 * timer and stops every handler. ProcessServerConfigurationChanges checks a proposed server list
 * and sends only the changed servers back through StartMonitorServers.
 */
using log4net;
using NHibernate;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.LicenseServers;
using BravaTia.Shared.Enums;
using System.Timers;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using static BravaTia.Server.BravaTia_Services;
using SeltaNo.Shared.LicenseServerPlugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using BravaTia.Shared.Public;
using BravaTia.Server.DAL;
using SeltaNo;
using SeltaNo.Shared;
using LicenseServer = BravaTia.Server.DAL.Domain.LicenseServer;
using ServerTools = BravaTia.Server.Utils.ServerTools;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Per-customer supervisor. Its handler dictionary is written from the startup thread, from
    /// configuration-change calls and from Stop, so it is read through snapshot properties rather
    /// than enumerated directly.
    /// </summary>
    public class LMsSupervisor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LMsSupervisor));

        /// <summary>
        /// Milliseconds between housekeeping runs: 60000 ms is one minute.
        /// </summary>
        private const int OneMinuteCycleInterval = 60000;
        private System.Timers.Timer _lmSupervisorTimer;
        /// <summary>
        /// Set only by StopSupervisor. The timer callback checks it before and after RunSupervisor,
        /// so a stop that arrives during a run keeps the timer from being re-enabled.
        /// </summary>
        private bool _shouldStop;
        /// <summary>
        /// Keyed by LicenseServer ID. UpdateHandlerList is the only method that adds or removes
        /// entries, and it never stores a server whose Enabled is '2'.
        /// </summary>
        private readonly ConcurrentDictionary<int, LMHandler> _lmHandlers = new ConcurrentDictionary<int, LMHandler>();
        /// <summary>
        /// Returns a copied list, so callers such as StopAllLMHandlers can change the dictionary
        /// while they loop over it.
        /// </summary>
        internal IList<LMHandler> LMHandlers => _lmHandlers.Values.ToList();
        internal IList<LicenseServer> ConfigServers => _lmHandlers.Values.Select(h => h.ConfigServer).ToList();
        /// <summary>
        /// Maps each plugin descriptor (a server LmType) to its initiator. Several descriptors can
        /// point to the same initiator. LoadLMHandler indexes it directly, so an LmType with no
        /// entry raises an exception that the calling Init loop logs before moving on.
        /// </summary>
        private Dictionary<string, IPluginInitiator> _licenseManagersPluginInitiators = new Dictionary<string, IPluginInitiator>();
        /// <summary>
        /// When true, RunHandlerAsync skips the end-time-candidate update and the flag is passed to
        /// LMHandler.Start.
        /// </summary>
        public static bool IgnoreLMSampling { get; set; }
        public static bool DisableUsageHash { get; set; }
        public static bool ShowSQL { get; set; }
        public static bool UseNHProfiler { get; set; }
        /// <summary>
        /// Becomes true only when Start finishes, and is set false when live-monitoring cleanup
        /// fails.
        /// </summary>
        public bool SupervisorUP { get; private set; }
        private BravaTia.Server.Logic.LicenseServers.FileFetchCleaner _fileFetchCleaner;
        public enum HandlerChangeType {None,New,Updated,Deleted}
        /// <summary>
        /// Receives the customer name, the kind of change and the (hostname, port) pairs of every
        /// host of the affected server.
        /// </summary>
        public delegate void OnHandlersListUpdated(string customerName, HandlerChangeType changeType, IList<Tuple<string, int>> hostsPorts);
        public event  OnHandlersListUpdated HandlerUpdated;
        private bool? _isLightVersion;
        private string _customerName;
        /// <summary>
        /// Unconfigured servers offered as candidates. UpdateHandlerList removes any candidate that
        /// shares a host and port with a server that now has a handler.
        /// </summary>
        public ConcurrentBag<BravaTia.Shared.Public.LicenseServerBase> LicenseServerCandidates { get; set; }

        /// <summary>
        /// Only records the customer. Nothing is loaded or started until Start is called.
        /// </summary>
        public LMsSupervisor(string custName)
        {
            _customerName = custName;
        }

        /// <summary>
        /// Finalizer. The timer exists only after a licensed start, and StopLMSupervisorTimer
        /// checks for null.
        /// </summary>
        ~LMsSupervisor()
        {
            StopLMSupervisorTimer();
        }

        /// <summary>
        /// Collects the per-server values the plugin needs. The main token feature name is set only
        /// when the repository returns a feature with a non-blank name. The feature-to-vendor
        /// mapping and the customer's multiple-pool vendors are always copied in.
        /// </summary>
        private AdditionalParams GetPluginAdditionalParams(LicenseServer configServer)
        {
            var pluginParams = new AdditionalParams();

            var repository = new LicenseRepository(_customerName);
            var tokenFeature = repository.GetMainTokenFeatureByServer(configServer);
            if (tokenFeature != null && !string.IsNullOrWhiteSpace(tokenFeature.Name))
            {
                pluginParams.MainTokenFeatureName = tokenFeature.Name;
            }
             var lmFeatureVendorMapping = repository.GetFeatureVendorMapping(configServer);
            pluginParams.FeatureVendorMapping = lmFeatureVendorMapping;
            pluginParams.BravaTiaLicensedVendorsToMultiplePools = BravaTiaLicensingManager.Instance(_customerName).LicensedMultiplePoolVendors;

            return pluginParams;
        }

        /// <summary>
        /// Splits the work three ways. Requests without a LicenseServerId describe brand-new
        /// servers. Requests with one change an existing server. Stored servers that no request
        /// refers to are loaded as they are. The results go into a dictionary keyed by server ID,
        /// and any exception is logged and ends the method with the handlers gathered so far.
        /// </summary>
        private Dictionary<int, LMHandler> InitLMHandlers(IList<LicenseServer> configServers, IList<LicenseServerConfigurationRequest> configRequests)
        {
            var ret = new Dictionary<int, LMHandler>();
            try
            {
                var newConfigServerRequests = configRequests.Where(cr => !cr.LicenseServerId.HasValue).ToList();
                var updatedConfigServerRequests =
                    configRequests.Where(cr => cr.LicenseServerId.HasValue)
                        .OrderByDescending(cs => cs.Request.Enabled).ToList(); // 2, 1, 0 (deleted, enabled, disable)
                // A new-server request has a null LicenseServerId, which never equals a stored ID,
                // so new requests never keep an existing server out of this list.
                var notChangedServers = configServers.Where(cs => configRequests.All(cr => cr.LicenseServerId != cs.ID)).ToList();
                
                // Updated servers are registered first, then new ones, then unchanged ones. If the
                // same ID shows up in more than one group, the later loop overwrites it in ret and
                // replaces it again in _lmHandlers.
                var updatedServers = InitUpdatedLMHandlers(configServers, updatedConfigServerRequests);
                var newServers = InitNewLMHandlers(newConfigServerRequests);
                var currentServers = InitLMHandlerNoChange(notChangedServers);
                foreach (var server in updatedServers)
                {
                    ret[server.ConfigServer.ID] = server;
                    UpdateHandlerList(server, HandlerChangeType.Updated);
                }
                foreach (var server in newServers)
                {
                    ret[server.ConfigServer.ID] = server;
                    UpdateHandlerList(server, HandlerChangeType.New);
                }
                foreach (var server in currentServers)
                {
                    ret[server.ConfigServer.ID] = server;
                    UpdateHandlerList(server, HandlerChangeType.None);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error creating licenses handlers", e);
            }
            return ret;
        }

        /// <summary>
        /// Swaps in a handler for its server ID. Any handler already stored under that ID is
        /// stopped and removed first, so two handlers never sample the same server. A server marked
        /// '2' (deleted) is not stored back. When StopAllLMHandlers calls this with the stored
        /// handler itself, that handler is stopped, removed and, unless it is marked deleted, put
        /// back.
        /// </summary>
        private void UpdateHandlerList(LMHandler handler, HandlerChangeType changeType)
        {
            // remove handler that is going to be replaced
            if (_lmHandlers.ContainsKey(handler.ConfigServer.ID))
            {
                var lmHandler = _lmHandlers[handler.ConfigServer.ID];
                lmHandler.RequestStop();
                _lmHandlers.TryRemove(lmHandler.ConfigServer.ID, out lmHandler);
                lmHandler = null;
            }

            if (handler.ConfigServer.Enabled != '2')
            {
                _lmHandlers[handler.ConfigServer.ID] = handler;
                HandlerUpdated?.Invoke(_customerName, changeType, handler.ConfigServer.LMHosts.Select(h => Tuple.Create(h.Hostname, h.Port)).ToList());
            }
            else
            {
                // A server marked '2' always reports Deleted, whatever change type the caller
                // passed.
                changeType = HandlerChangeType.Deleted;
                HandlerUpdated?.Invoke(_customerName, changeType, handler.ConfigServer.LMHosts.Select(h => Tuple.Create(h.Hostname, h.Port)).ToList());
            }

            // Finds candidates that share at least one host with the handler's server, comparing
            // hostnames without regard to case and ports exactly. The ?. leaves the result null
            // when LicenseServerCandidates is null.
            var handlerHostsPortsFromCandidates = this.LicenseServerCandidates?.Where(c => c.LMHosts.Any(candidateHost =>
                handler.ConfigServer.LMHosts.Any(hs =>
                    hs.Hostname.Equals(candidateHost.Hostname, StringComparison.OrdinalIgnoreCase) &&
                    hs.Port == candidateHost.Port))).ToList();

            if (!handlerHostsPortsFromCandidates.IsNullOrEmpty())
            {
                // Writes the filtered bag to the supervisor registered for this customer in
                // CustomerMapper. Example: candidates A (host1:27000) and B (host2:5053), with a
                // handler on host1:27000, leave a bag holding only B.
                CustomerMapper.Map[_customerName].LmsSupervisor.LicenseServerCandidates
                    = new ConcurrentBag<LicenseServerBase>(this.LicenseServerCandidates.Except(handlerHostsPortsFromCandidates));
            }
        }

        /// <summary>
        /// Loads servers that have no pending request. A null handler (unmanaged type, disabled
        /// server or unknown type) is skipped. Each server has its own try/catch, so one failing
        /// server does not stop the rest from loading.
        /// </summary>
        private IList<LMHandler> InitLMHandlerNoChange(IList<LicenseServer> configServersWithNoChange)
        {
            var handlers = new List<LMHandler>();
            foreach (LicenseServer server in configServersWithNoChange)
            {
                try
                {
                    var handler = LoadLMHandler(server);
                    if (handler != null)
                    {
                        handlers.Add(handler);
                    }
                }
                catch (Exception e)
                {
                    // Only the first host goes into the log line, and the host fields are empty
                    // when the server has no hosts.
                    _logger.Error($"Problem reading license manager. description: {server.Description}. name: {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Hostname : "")}. port: {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Port.ToString() : "")}. license manager: {server.LmType}. time zone: {server.TimeZone}. sample rate: {server.SampleRate} seconds. enabled: {server.Enabled}", e);
                }
            }
            return handlers;
        }

        /// <summary>
        /// Matches each request to its stored server by ID. SingleOrDefault throws if two stored
        /// servers share that ID, and the catch below logs this using the request's own fields.
        /// </summary>
        private IList<LMHandler> InitUpdatedLMHandlers(IList<LicenseServer> configServers, IList<LicenseServerConfigurationRequest> configRequestsOfExistingServers)
        {
            var handlers = new List<LMHandler>();
            foreach (var configRequest in configRequestsOfExistingServers)
            {
                try
                {
                    LicenseServer server = configServers.Where(cs => cs.ID == configRequest.LicenseServerId).SingleOrDefault();
                    var handler = InitUpdatedLMHandler(configRequest, server);
                    if (handler != null)
                    {
                        handlers.Add(handler);
                    }
                }
                catch (Exception e)
                {
                    var server = configRequest.Request;
                    _logger.Error($"Problem reading license manager. description: {server.Description}. name: {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Hostname : "")}. port: {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Port.ToString() : "")}. license manager: {server.LmType}. time zone: {server.TimeZone}. sample rate: {server.SampleRate} seconds. enabled: {server.Enabled}", e);
                }
            }

            return handlers;
        }

        /// <summary>
        /// For requests that create a server, a request already marked '2' was deleted before it
        /// was ever saved, so the request is only cleared. Otherwise a LicenseServer is built from
        /// the request and saved through AddServer, and then its handler is loaded without the
        /// request.
        /// </summary>
        private IList<LMHandler> InitNewLMHandlers(IList<LicenseServerConfigurationRequest> configRequestsOfNewServers)
        {
            var handlers = new List<LMHandler>();
            var licenseServerConfigurationRequestRepository = new LicenseServerConfigurationRequestRepository(_customerName);
            foreach (var configRequest in configRequestsOfNewServers)
            {
                try
                {
                    if (configRequest.Request.Enabled != '2')
                    {
                        var licenseServer = new LicenseServer();
                        licenseServer.UpdateFromRequest(configRequest.Request);
                        AddServer(licenseServer, configRequest);
                        var handler = LoadLMHandler(licenseServer);
                        if (handler != null)
                        {
                            handlers.Add(handler);
                        }
                    }
                    else
                    {
                        licenseServerConfigurationRequestRepository.ClearRequestByID(configRequest.ID);
                    }
                }
                catch (Exception e)
                {
                    var server = configRequest.Request;
                    _logger.Error($"Problem reading license manager. description: {server.Description}. name: {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Hostname : "")}. port: {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Port.ToString() : "")}. license manager: {server.LmType}. time zone: {server.TimeZone}. sample rate: {server.SampleRate} seconds. enabled: {server.Enabled}", e);
                }
            }
            return handlers;
        }

        /// <summary>
        /// Returns null, after logging, when the request points to a server ID that is not stored.
        /// </summary>
        private LMHandler InitUpdatedLMHandler(LicenseServerConfigurationRequest configRequest, LicenseServer licenseServer)
        {
            LMHandler handler = null;
            if (licenseServer != null)
            {
                RenameServerResource(licenseServer, configRequest);
                handler = LoadLMHandler(licenseServer, configRequest);
            }
            else
            {
                _logger.ErrorFormatEx($"Configuration change request was found for server ID: {configRequest.LicenseServerId} but such server does not exist");
            }

            return handler;
        }

        /// <summary>
        /// Renames the server's resource only when the request is not a deletion, has a non-blank
        /// description and that description differs from the current one. It runs before
        /// LoadLMHandler applies the request, so ServerBase.Description still holds the old name
        /// here.
        /// </summary>
        private void RenameServerResource(LicenseServer licenseServer, LicenseServerConfigurationRequest configRequest)
        {
            var needToRename = configRequest.Request.Enabled != '2' && !string.IsNullOrWhiteSpace(configRequest.Request.Description) && licenseServer.ServerBase.Description != configRequest.Request.Description;
            if (needToRename)
            {
                var repository = new ResourceRepository(_customerName);
                repository.RenameServerResource(licenseServer.ServerBase.Description, configRequest.Request.Description);
            }
        }

        /// <summary>
        /// Builds the handler and plugin for one server, or returns null. With a request, the
        /// request is applied to the server and the handler is built whatever Enabled now holds,
        /// including '2', so a deleted server still gets a handler to finish its sessions. Without
        /// a request, a handler is built only for an enabled server of a registered type.
        /// </summary>
        private LMHandler LoadLMHandler(LicenseServer server, LicenseServerConfigurationRequest configRequest = null)
        {
            if (server.LmType == LMPluginsManager.LicenseServerTypeUnmanaged.Type)
            {
                return null;
            }

            LMHandler handler = null;
            bool changed = false;

            var licenseServerType = LMPluginsManager.LicenseManagersTypes.ContainsKey(server.LmType)
                ? LMPluginsManager.LicenseManagersTypes[server.LmType]
                : null;

            // The copy is taken before UpdateFromRequest, so ApplyConfigurationChanges can compare
            // the old settings with the new ones.
            var oldServerBase = (LicenseServerBase)server.ServerBase.Clone();
            LicenseServer.LicenseServerConfigurationChanges changes = null;
            if (configRequest != null)
            {
                changes = server.UpdateFromRequest(configRequest.Request);
                changed = true;
            }
            else if (oldServerBase.ConfigurationIsDirty == '1')
            {
                server.ConfigurationIsDirty = '0';
                oldServerBase.ConfigurationIsDirty = '0';
                changed = true;
            }
            
            if (configRequest != null || (server.Enabled == '1' && licenseServerType != null))
            {
                // Builds the host list for the log line. Hosts (27000, "a") and (27001, "b") give
                // "27000@a,27001@b" once the trailing comma is trimmed.
                var hosts = string.Empty;
                if (server.LMHosts != null && server.LMHosts.Count > 0)
                {
                    foreach (var host in server.LMHosts)
                    {
                        hosts += host.Port + "@" + host.Hostname + ",";
                    }
                    hosts = hosts.TrimEnd(",".ToCharArray());
                }
                _logger.Info($"Creating handler for license manager. description: {server.Description}. server {(server.IsTriad == '1' ? "[Triad]" : "")}: {hosts}. license manager: {server.LmType}. time zone: {server.TimeZone}. sample rate: {server.SampleRate} seconds. enabled: {server.Enabled}. reading from license file mode: {(server.HasLicenseFile == '1' ? "true" : "false")}. jalderen server side sampling: {(server.ServerSideSampling == '1' ? "true" : "false")}");

                var plugin = _licenseManagersPluginInitiators[server.LmType].CreatePlugin();
                handler = new LMHandler(_customerName, server, plugin, GetPluginAdditionalParams(server), _logger);
                // Registers the new plugin under the server ID in the customer's plugin manager,
                // replacing any plugin that was there before.
                LMPluginsManager.Instance[_customerName].AddOrReplaceServerPlugin(server.ID, server.LmType, licenseServerType, plugin);

                if (changed)
                {
                    // The reference time is the request time when there is a request, and
                    // otherwise the server's last successful query time. changes is null when
                    // there is no request.
                    handler.ApplyConfigurationChanges(oldServerBase, changes, configRequest != null ? (DateTime?)configRequest.RequestTimeUtc : server.RecentSuccessfulQueryDateUTC);
                }

            }
            else
            {
                _logger.Info($"Server {server.Description} {(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Port.ToString() : "")}@{(server.LMHosts != null && server.LMHosts.Count > 0 ? server.LMHosts[0].Hostname : "")} is disabled and will not be sampled");
            }
      
            return handler;
        }

        /// <summary>
        /// Stops the handler before touching its sessions, updates the end time candidates of its
        /// open sessions unless sampling is ignored, and restarts it only when the server is
        /// enabled ('1'). A disabled or deleted server therefore has its sessions updated but is
        /// left stopped.
        /// </summary>
        private async Task RunHandlerAsync(LicenseServer server, LMHandler handler)
        {
            handler.RequestStop();
            _logger.InfoFormat("Updating EndTimeCandidate for open sessions for server [{0}/{1}]", server.ID, server.Description);
            if (!IgnoreLMSampling)
            {
                await handler.HandleEndTimeCandidateAsync();
            }
            if (server.Enabled == '1')
            {
                // For license-file servers this branch only logs. Start does the rest.
                if (server.HasLicenseFile == '1')
                {
                    _logger.Info($"Creating new license file watcher for server [{server.ID}/{server.Description}]");
                }
                handler.Start(IgnoreLMSampling);
            }
        }

        /// <summary>
        /// A failure while loading plugins is logged and ignored, so startup goes on with whatever
        /// plugins did register. When isLicense is false, no handlers, timer or file cleaner are
        /// started, and only the logging-level reset runs.
        /// </summary>
        private void StartLMsSupervisorTasks(bool isLicense)
        {
            try
            {
                try
                {
                    InitLicenseManagersPlugins();
                }
                catch (Exception)
                {
                    _logger.Error("Some error occurred during initializing plugins, it might be bad implementation of type");
                    //because this can happen only because of bad implementation (not a real exception) and there is no need to parse the error into milliseconds at old log to be meaningful 
                }
                var licenseServerRepository = new LicenseServerRepository(_customerName);
                var configServers = licenseServerRepository.GetConfigServers(false)?.ToList();
                if (isLicense)
                {
                    LMHandler.InitLoggerDefaultParams();
                    var licenseServerConfigurationRequestRepository = new LicenseServerConfigurationRequestRepository(_customerName);
                    IList<LicenseServerConfigurationRequest> licSrvConfigRequests = licenseServerConfigurationRequestRepository.GetConfigServersRequest();
                    StartMonitorServers(configServers, licSrvConfigRequests);
                    _lmSupervisorTimer = new System.Timers.Timer(OneMinuteCycleInterval);
                    // Elapsed runs on a thread-pool thread. The handler turns the timer off during
                    // each run, so runs never overlap.
                    _lmSupervisorTimer.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs e) => { this.LmSupervisorTimerHandler(_customerName); });
                    _lmSupervisorTimer.Enabled = true;
                    _lmSupervisorTimer.Start();

                    StartFileFetchCleaner();
                }

                LoggingTools.CheckAndCompleteLoggingLevelReset( _customerName);
            }
            catch (Exception x)
            {
                _logger.Error("Error initializing timer.", x);
            }
        }

        /// <summary>
        /// Builds and registers the handlers on the calling thread, so _lmHandlers and the
        /// HandlerUpdated events are up to date when this returns. Starting the handlers runs in a
        /// background task that is not awaited.
        /// </summary>
        public void StartMonitorServers(IList<LicenseServer> configServers, IList<LicenseServerConfigurationRequest> licSrvConfigRequests)
        {
            var handlers = InitLMHandlers(configServers, licSrvConfigRequests);
            Task.Run(() => StartLMHandlersAsync(handlers));
        }

        private async Task StartLMHandlersAsync(Dictionary<int, LMHandler> handlers)
        {
            // All handlers start in parallel, and the ready message is logged only after every
            // RunHandlerAsync has finished.
            await Task.WhenAll(handlers.Select(handler => RunHandlerAsync(handler.Value.ConfigServer, handler.Value)));
            LoggerServiceStartup.Info("Handlers are running and ready!");
        }

        private void StartFileFetchCleaner()
        {
            _logger.Debug("Creating File fetch cleaner...");
            _fileFetchCleaner = new BravaTia.Server.Logic.LicenseServers.FileFetchCleaner(_customerName);
            _fileFetchCleaner.Start();
        }

        /// <summary>
        /// Uses the plugins already loaded by the shared loader, and reads the plugin config file
        /// only when none are loaded yet. Descriptors that are already registered are skipped,
        /// which is what happens when handlers are refreshed. Each plugin's configuration items are
        /// filled from this customer's config values, and its type is added to the customer's
        /// plugin manager.
        /// </summary>
        private void InitLicenseManagersPlugins()
        {
            var plugins = PluginsLoader<IPluginInitiator>.Instance.Plugins;
            if (plugins.Count == 0)
            {
                plugins = PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(
                    Server.Properties.Settings.Default.LicenseServerPluginConfigFileName);
            }

            // Makes sure the customer has its own plugin manager before any type is added or
            // LoadLMHandler looks it up.
            if (!LMPluginsManager.Instance.ContainsKey(_customerName))
                LMPluginsManager.Instance.Add(_customerName, new LMPluginsManager());

            foreach (var plugin in plugins)
            {
                try
                {
                    if (
                        !_licenseManagersPluginInitiators.ContainsKeyRange(plugin.PluginDescriptors))
                    {
                        _licenseManagersPluginInitiators.AddRangeOfKeysWithSameValue(plugin.PluginDescriptors,
                            plugin.Plugin);
                        plugin.Plugin.LicenseManagerType.InitConfigItems(
                            CustomerMapper.Map[_customerName].Config.GetValues(plugin.Plugin.LicenseManagerType
                                .ConfigNames));
                        LMPluginsManager.Instance[_customerName]
                            .AddSupportedLicenseServerType(plugin.PluginDescriptors,
                                plugin.Plugin.LicenseManagerType);
                    }
                    else
                    {
                        _logger.InfoFormat(
                            "_licenseManagersPluginInitiators already contains: {0}. Probably already initialized (happens when refreshing handlers). Ignoring",
                            string.Join(", ", plugin.PluginDescriptors));
                    }
                }
                catch (Exception ex)
                {
                    // A failing plugin is logged and recorded as a Warning console alert, and the
                    // loop goes on with the next plugin.
                    var message = $"Could not load plugin of type:{plugin.Plugin.LicenseManagerType.Type}. {ex}";
                    _logger.Error(message);
                    //because this can happen only because of bad implementation (not a real exception) and there is no need to parse the error into milliseconds at old log to be meaningful 
                    var repo = new ConsoleAlertRepository(_customerName);
                    var alert = new ConsoleAlert
                    {
                        AlertTitle = message,
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Severity = "Warning",
                        Source = AlertSource.DataProcessing
                    };
                    repo.Add(alert);
                }
            }
        }

        /// <summary>
        /// Thread-pool threads can be reused, so the name is set only if the thread has none. The
        /// timer is off while RunSupervisor runs: a run that takes 90 seconds does not overlap the
        /// next tick, and the next tick comes one minute after the timer is re-enabled.
        /// </summary>
        private void LmSupervisorTimerHandler(string customerName)
        {
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "LmSupervisorTimer";
           
            _lmSupervisorTimer.Enabled = false;

            if (!_shouldStop)
            {
                RunSupervisor();
                if (!_shouldStop)
                {
                    _lmSupervisorTimer.Enabled = true;                    
                }
            }
        }

        /// <summary>
        /// Reads its settings on every cycle, so config changes apply without a restart. Dead agent
        /// processes are removed on every run. Old reservations are deleted and available reserved
        /// licenses updated only when notify_denied_license_available is on, with -1 passed as the
        /// period when license_reservation_period is missing. Errors are logged and the timer keeps
        /// going.
        /// </summary>
        private void RunSupervisor()
        {
            try
            {
                var licenseReservationPeriodDays = CustomerMapper.Map[_customerName].Config.GetInt("license_reservation_period", -1);
                var shouldNotify = CustomerMapper.Map[_customerName].Config.GetBool("notify_denied_license_available", false);
                var agentProcessRepository = new AgentProcessRepository(_customerName, _logger);

                agentProcessRepository.RemoveDeadProcesses();

                if (shouldNotify)
                {
                    var licenseInvitationRepository = new LicenseInvitationRepository(_customerName);
                    licenseInvitationRepository.DeleteOldReservations(licenseReservationPeriodDays);
                    licenseInvitationRepository.UpdateAvailableReservedLicenses();
                }
            }
            catch (Exception x)
            {
                _logger.Fatal("License manager cycling process failed. BravaTia can not proceed with lm integrity checks", x);
            }
        }

      
        #region Stop / Start

        /// <summary>
        /// Safe to call when Start never created the timer. Disabling first stops further ticks
        /// before the timer is disposed.
        /// </summary>
        private void StopLMSupervisorTimer()
        {
            if (_lmSupervisorTimer != null)
            {
                _logger.Info("Stopping LM Supervisor Timer");
                _lmSupervisorTimer.Enabled = false;
                _lmSupervisorTimer.Dispose();
            }
        }

        /// <summary>
        /// On live-monitoring installs, the session and denial tables are cleared synchronously
        /// before anything starts. If that fails, the supervisor stays down and no plugins,
        /// handlers or timer are started.
        /// </summary>
        internal void Start(bool isLicense)
        {
            _isLightVersion = ServerTools.IsLightVersion();
            if (ServerTools.IsLiveMonitoringVersion())
            {
                if (!LiveMonitoringCleanup().GetAwaiter().GetResult())
                {
                    SupervisorUP = false;
                    return;
                }
            }

            StartLMsSupervisorTasks(isLicense);

            _logger.InfoFormatEx($"Setting {nameof(LMsSupervisor)} for customer: {_customerName} as UP");
            SupervisorUP = true;
        }

        /// <summary>
        /// On failure, reports a license terms breach with the cleanup message and returns false.
        /// </summary>
        private async Task<bool> LiveMonitoringCleanup()
        {
            bool success = false;
            try
            {
                _logger.Info("LiveMonitoring - cleaning Session Tables");
                var repository = new LicenseInUseRepository(_customerName);
                await repository.ClearSessionTables();
                _logger.Info("LiveMonitoring - cleaning Session Tables done");
                _logger.Info("LiveMonitoring - cleaning Denials table");
                var denialRepository = new DenialRepository(_customerName);
                var rowsRemoved = await denialRepository.DeleteAll();
                _logger.Info($"LiveMonitoring - cleaning Denials table done, {rowsRemoved} rows were removed.");
                success = true;
            }
            catch (Exception e)
            {
                _logger.Error("LiveMonitoring - Cleanup failed. Restarting in error mode", e);
                BravaTiaLicensingManager.Instance(_customerName).LicenseTermsBreached("LiveMonitoring - Cleanup failed");
            }
            return success;
        }

        internal void Stop(bool removeLmHandlers = false)
        {
            StopSupervisor(removeLmHandlers);
          
        }

        /// <summary>
        /// The stop flag is set first so a timer callback already running will not re-enable the
        /// timer. Then the timer, the handlers and the file cleaner are stopped. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        private void StopSupervisor(bool removeLmHandlers)
        {
            try
            {
                _shouldStop = true;
                StopLMSupervisorTimer();
                StopAllLMHandlers(removeLmHandlers);
                _lmHandlers.Clear();
                if (_fileFetchCleaner != null)
                {
                    _fileFetchCleaner.Stop();
                    _fileFetchCleaner = null;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error stopping LM Supervisor", e);
            }
        }

        /// <summary>
        /// Iterates a snapshot. With removeLmHandlers, each handler also goes through
        /// UpdateHandlerList, which raises HandlerUpdated for its hosts.
        /// </summary>
        public void StopAllLMHandlers(bool removeLmHandlers = false)
        {
            foreach (var lmHandler in LMHandlers)
            {
                lmHandler.RequestStop();

                if (removeLmHandlers)
                {
                    UpdateHandlerList(lmHandler, HandlerChangeType.Deleted);
                }
            }
        }
        #endregion
        #region CRUD

        private void AddServer(LicenseServer server, LicenseServerConfigurationRequest configRequest)
        {
            var licenseServerRepository = new LicenseServerRepository(_customerName);
            licenseServerRepository.Add(server, configRequest);
        }

        /// <summary>
        /// Uses one session for all IDs but a separate transaction for each. After each commit,
        /// that server's entry in the features statistics cache is refreshed. The first failure
        /// rolls back its own transaction and rethrows, so IDs already committed stay deleted and
        /// later IDs are not processed.
        /// </summary>
        internal void DeleteServers(List<int> deletedServers)
        {
            var licenseServerRepository = new LicenseServerRepository(_customerName);
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                foreach (int id in deletedServers)
                {
                    ITransaction transaction = null;
                    using (transaction = session.BeginTransaction())
                    {
                        try
                        {
                            licenseServerRepository.MarkDeleted(id, session);
                            transaction.Commit();
                            CustomerMapper.Map[_customerName].CustomerFeaturesStatisticsCache.RefreshLM(id);
                        }
                        catch (Exception x)
                        {
                            _logger.Error($"Error deleting server id {id}", x);
                            if (transaction != null)
                                transaction.Rollback();

                            throw;
                        }

                    }
                }
            }
        }

        #endregion

        #region LMHandlers

        /// <summary>
        /// Returns null when no handler is registered for the ID, for example for disabled,
        /// unmanaged or deleted servers.
        /// </summary>
        internal LMHandler GetLMHandlerByLicenseServerID(int serverID)
        {
            try
            {
                LMHandler handler = null;
                if (_lmHandlers.ContainsKey(serverID))
                {
                    handler = _lmHandlers[serverID];
                }

                return handler;

            }
            catch (Exception x)
            {
                _logger.Error($"Failed to get LMHandler for license server ID:{serverID}", x);
                throw;
            }

        }

        public void ResetHashForAllLMHandlers()
        {
            _logger.Info("Resetting Hash for all license managers");
            foreach (var handler in LMHandlers)
            {
                handler.Plugin.Analyzer.ResetPreAnalyze();
            }
        }

        /// <summary>
        /// Level Off cancels and clears a handler's pending log-level token source. Without force,
        /// handlers that still have a token source keep their current level and are skipped.
        /// Example: Off with force false cancels the source, and the handler is then set to Off.
        /// Another level with force false skips any handler whose source is still set.
        /// </summary>
        internal void SetLogLevelForAllLMHandlers(LoggingLevel level, DateTime? maxFullLogTime, bool force)
        {
            if (this._lmHandlers != null && this._lmHandlers.Count > 0)
            {
                foreach (var handler in LMHandlers)
                {
                    if (level == LoggingLevel.Off && handler.LogLevelCancellationTokenSource != null)
                    {
                        var token = handler.LogLevelCancellationTokenSource.Token;
                        if (handler.LogLevelCancellationTokenSource.Token.CanBeCanceled)
                        {
                            handler.LogLevelCancellationTokenSource.Cancel();
                            handler.LogLevelCancellationTokenSource = null;
                        }
                    }
                    if (!force)
                    {
                        if (handler.LogLevelCancellationTokenSource != null)
                        {
                            var token = handler.LogLevelCancellationTokenSource.Token;
                            continue;
                        }
                    }

                    handler.SetLogLevel(level, true, maxFullLogTime, null);
                }
            }
        }
     #endregion
        
        /// <summary>
        /// Matches the hostname on any port, ignoring case. Any exception is logged and reported as
        /// false.
        /// </summary>
        internal bool HostHasAtLeastOneHandler(string host)
        {
            var ret = false;
            try
            {
                ret = this.LMHandlers.Any(lh => lh.ConfigServer.LMHosts.ToList().Exists(h => h.Hostname.Equals(host, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception x)
            {
                _logger.Error($"Failed checking if LMHandler exists for host:{host}", x);
            }
            return ret;
        }
        /// <summary>
        /// SingleOrDefault throws when two handlers share this host and port. That exception is
        /// logged, so null means no match, more than one match or a failure.
        /// </summary>
        internal LMHandler FetchLMHandlerByHostPort(string host, int port)
        {
            try
            {
                var handler = this.LMHandlers.Where(lh => lh.ConfigServer.LMHosts.ToList().Exists(h => h.Hostname.Equals(host, StringComparison.OrdinalIgnoreCase) && h.Port == port)).SingleOrDefault();

                return handler;

            }
            catch (Exception x)
            {
                _logger.Error($"Failed fetching LMHandler for host:{host}, port:{port}", x);
            }
            return null;
        }
      
        /// <summary>
        /// A port string such as "abc" that does not parse is logged and returns null instead of
        /// throwing.
        /// </summary>
        internal LMHandler FetchLMHandlerByHostPort(string host, string port)
        {
            int prt = 0;
            if (!int.TryParse(port, out prt))
            {
                _logger.ErrorFormat("Port: {0} is not a valid port number", port);
                return null;
            }
            return FetchLMHandlerByHostPort(host, prt);
        }

        /// <summary>
        /// Builds the server list that would result if the given form entries were saved, giving
        /// form entries priority over pending requests and pending requests priority over stored
        /// servers. Only enabled ('1') servers are kept. Example: stored servers 1, 2 and 3, a
        /// pending request for 2, and a form editing 3 plus a new "-1" entry give request-2,
        /// form-3, the new server and stored 1.
        /// </summary>
        internal IList<LicenseServer> BuildEffectiveLicenseServersList(IList<LicenseServerConfig> newServerConfigurationFormRequests = null)
        {
            newServerConfigurationFormRequests = newServerConfigurationFormRequests.OrEmpty().ToList();
            var repository = new LicenseServerRepository(_customerName);
            IList<LicenseServer> dbServers = repository.GetConfigServers(true);
            var configRequestRepository = new LicenseServerConfigurationRequestRepository(_customerName);
            IList<LicenseServerConfigurationRequest> requestServers = configRequestRepository.GetConfigServersRequest();
            // "-1" marks a new server. Any other ID must be numeric, or Convert.ToInt32 throws.
            List<int> newServerIDs = newServerConfigurationFormRequests.Where(nc => nc.ID != "-1").Select(nc => Convert.ToInt32(nc.ID)).ToList();
            // Keeps requests for new servers, and requests for existing servers that the form does
            // not also edit.
            var excRs = requestServers.Where(sc => !sc.LicenseServerId.HasValue || ((sc.LicenseServerId.HasValue) && (!newServerIDs.Contains(sc.LicenseServerId.Value)))).ToList();
            List<int> newConfigRequestIDs = newServerConfigurationFormRequests.Where(nc => nc.ConfigurationReuqestID.HasValue).Select(nc => nc.ConfigurationReuqestID.Value).ToList();
            // Drops any pending request that a form entry refers to through its
            // ConfigurationReuqestID, because the form entry replaces it.
            List<LicenseServer> srvResult = (excRs.Where(sc => !newConfigRequestIDs.Contains(sc.ID))).Select(sc => new LicenseServer(sc.Request)).ToList();
            srvResult.AddRange(newServerConfigurationFormRequests.Select(nc => new LicenseServer(nc)));
            IEnumerable<int> requestServerIDs = srvResult.Select(rs => rs.ID);
            // requestServerIDs is evaluated lazily. ToList runs the filter here, before the stored
            // servers are added to srvResult, so they do not filter themselves out.
            dbServers = dbServers.Where(els => !requestServerIDs.Contains(els.ID)).ToList();
            srvResult.AddRange(dbServers);

            srvResult = srvResult.Where(rs => rs.Enabled == '1').ToList();
            return srvResult;

        }

        /// <summary>
        /// Counts every enabled server against the licensed PORT quantity. Six enabled servers
        /// against a license of 5 sets exceeded and the message.
        /// </summary>
        private bool CheckLicensingPortsExceeded(IList<LicenseServer> effectiveServersList, out string errMessage)
        {
            bool exceeded = false;
            errMessage = null;
            var numberOfServersInConfigRequests = effectiveServersList.Count;
            int licPorts = BravaTiaLicensingManager.Instance(_customerName).UsageInfo[BravaTiaFeatures.PORT].Quantity;
            if (numberOfServersInConfigRequests > licPorts)
            {
                errMessage = $"The number of servers: {numberOfServersInConfigRequests} is exceeding the licensed number of {licPorts}.{Environment.NewLine}" +
                    "Please disable some servers and try again or contact Sales for extending the BravaTia License.";
                exceeded = true;
            }
            return exceeded;
        }

        /// <summary>
        /// Reports only the first server with an empty description.
        /// </summary>
        private bool MissingDescriptionExists(IList<LicenseServer> effectiveServersList, out string errMessage)
        {
            foreach (var lc in effectiveServersList)
            {
                if (lc.Description.IsNullOrEmpty())
                {
                    errMessage = $"Please fill description for {lc.LmType} server";
                    return true;
                }
            }
            errMessage = null;
            return false;
        }

        /// <summary>
        /// Reports only the first server with no hosts.
        /// </summary>
        private bool AreServersWithoutHostsExisting(IList<LicenseServer> effectiveServersList, out string errMessage)
        {
            foreach (var lc in effectiveServersList)
            {
                if (lc.LMHosts.IsNullOrEmpty())
                {
                    errMessage = "The server \"" + lc.Description + "\" must have hostname and port definition.";
                    return true;
                }
            }

            errMessage = null;
            return false;
        }

        /// <summary>
        /// Groups every host of every server by lower-cased hostname and port. A host listed twice
        /// in one server also counts. Example: servers Lic1 and Lic2 both on 27000@Host add the
        /// line "(27000@host) on: [Lic1] [Lic2]".
        /// </summary>
        private bool VerifyNoDuplicateHostPorts(IList<LicenseServer> effectiveServersList, out string errMessage)
        {
            var duplicateHostPorts = effectiveServersList.SelectMany(y => y.LMHosts)
                .GroupBy(h => new { Hostname = h.Hostname.ToLower(), h.Port }).Where(grp => grp.Count() > 1);

            if (duplicateHostPorts != null && duplicateHostPorts.Count() > 0)
            {
                errMessage = "Duplicate hostname and port:" + Environment.NewLine;
                foreach (var grp in duplicateHostPorts)
                {
                    var server = $"({grp.Key.Port}@{grp.Key.Hostname}) on:";
                    foreach (var key in grp)
                    {
                        server += " [" + key.LicServer.Description + "]";
                    }

                    errMessage += server + Environment.NewLine;
                }
                return true;
            }

            errMessage = null;
            return false;
        }

        /// <summary>
        /// Compares descriptions in lower case and reports only the first duplicate found, shown in
        /// lower case.
        /// </summary>
        private bool VerifyNoDuplicateDescriptions(IList<LicenseServer> effectiveServersList, out string errMessage)
        {
            var duplicateDescriptions =
                effectiveServersList.Select(lc => lc.Description.ToLower()).GroupBy(s => s)
                    .Where(g => g.Count() > 1)
                    .Select(y => y.Key).FirstOrDefault();

            if (duplicateDescriptions != null)
            {
                errMessage = $"There is duplicate Description (lower case): {duplicateDescriptions}, update/insert failed";
                return true;
            }

            errMessage = null;
            return false;
        }

        /// <summary>
        /// Unmanaged servers are exempt. Every other server's ports must be greater than zero, and
        /// all offending ports are listed.
        /// </summary>
        private bool VerifyNoNegativePorts(IList<LicenseServer> effectiveServersList, out string errMessage)
        {
            var illegalPortNums = effectiveServersList
                .Where(s => s.LmType != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                .SelectMany(y => y.LMHosts).Where(h => h.Port <= 0).Select(h => h.Port).ToList();

            if (!illegalPortNums.IsNullOrEmpty())
            {
                errMessage = $"There are illegal port numbers: {string.Join(", ", illegalPortNums)}, update/insert failed";
                return true;
            }

            errMessage = null;
            return false;
        }

        /// <summary>
        /// Descriptions are trimmed first so the checks compare the names that will be saved. For
        /// example, "Lic1 " and "Lic1" count as duplicates. The checks run in a fixed order, and
        /// the first failure sets errMessage and returns before anything changes. When all pass,
        /// errMessage is null.
        /// </summary>
        internal void ProcessServerConfigurationChanges(IList<LicenseServerConfig> configServerList, out string errMessage)
        {
            foreach (var lc in configServerList)
            {
                if (!string.IsNullOrEmpty(lc.Description))
                {
                    lc.Description = lc.Description.Trim();
                }
            }

            IList<LicenseServer> effectiveServersList = BuildEffectiveLicenseServersList(configServerList);

            if (MissingDescriptionExists(effectiveServersList, out errMessage))
                return;

            if (CheckLicensingPortsExceeded(effectiveServersList, out errMessage))
                return;

            if (AreServersWithoutHostsExisting(effectiveServersList, out errMessage))
                return;

            if (VerifyNoDuplicateHostPorts(effectiveServersList, out errMessage))
                return;

            if (VerifyNoDuplicateDescriptions(effectiveServersList, out errMessage))
                return;

            if (VerifyNoNegativePorts(effectiveServersList, out errMessage))
                return;

            var licenseServerRepository = new LicenseServerRepository(_customerName);
            var licenseServersReadyForConfigChanges = new List<LicenseServer>();
            var configChanges = new List<LicenseServerConfigurationRequest>();

            // Only new entries and existing servers that IsChanged reports as different become
            // requests. Unchanged entries are dropped.
            foreach (var lc in configServerList)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    using (session.BeginTransaction())
                    {
                        bool request = false;
                        // "-1" marks a server that does not exist yet.
                        if (lc.ID == "-1")//new server
                        {
                            request = true;
                        }     
                        else 
                        {          
                            var server = licenseServerRepository.GetById(Convert.ToInt32(lc.ID), session);
                            if (server != null)
                            {
                                if (server.IsChanged(lc))
                                {
                                    licenseServersReadyForConfigChanges.Add(server);
                                    // Marks the server dirty so LoadLMHandler treats it as
                                    // changed.
                                    server.ConfigurationIsDirty = '1';
                                    request = true;
                                }
                            }
                        }

                        if (request)
                        {
                            var config = new LicenseServerConfigurationRequest(lc, DateTime.UtcNow);
                            configChanges.Add(config);
                        }
                    }
                }
            }

            // Only the changed servers are passed in, so InitLMHandlers treats only them as
            // updated. Handlers of untouched servers stay in _lmHandlers as they are.
            StartMonitorServers(licenseServersReadyForConfigChanges, configChanges);
        }
    }
}
