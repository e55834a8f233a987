/*
 * Handles agent-settings and server-configuration requests for one customer. Each public method
 * takes the customer name from the XmlAnalyzer and, when ACL is on, checks a permission on the
 * "configuration_form_read" or "configuration_form_update" resource. It then reads or writes
 * through the config service and repositories and returns an XML reply built by XMLBuilder. Writes
 * also refresh per-customer running state held in CustomerMapper.Map: the dont-save folder list,
 * the unreported software list, the shutdown timer, the LmsSupervisor servers and the loaded
 * license plugins. ProcessGetBasicConfig waits for that customer's LmsSupervisor before reading,
 * and ProcessUpdateConfig hands work to UpdateConfigFile and UpdateLoadedPluginsConfig.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using log4net;
using NHibernate;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.LDAP;
using BravaTia.Server.Utils;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using Config = BravaTia.Server.DAL.Domain.Config;

namespace BravaTia.Server {
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Returns the AgentSettings category as XML, or an error message when ACL is on and the
        /// user lacks read permission. The database session opened here serves only the permission
        /// lookup and is closed before the configs are read.
        /// </summary>
        public static string ProcessGetAgentSettingsRequest(XmlAnalyzer analyzer, bool useACL, LoginSession aclSession)
        {
            string response = "";

            // Stays null when there is no session or no session user, and then the permission
            // stays at Deny.
            int? userId = null;

            if (aclSession != null && aclSession.SessionUser != null)
            {
                userId = aclSession.SessionUser.ID;
            }

            ACLPermissionType hasPermission = ACLPermissionType.Deny;

            if (userId != null)
            {
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    hasPermission = ResourceManager.ResourcePermitted("configuration_form_read", Convert.ToInt32(userId), session);
                }
            }

            // Worked cases: with useACL false every caller passes, even with no session; with
            // useACL true and a null session the value is still Deny and the error reply is built;
            // only an explicit Allow passes when ACL is on.
            if (!useACL || (useACL && hasPermission == ACLPermissionType.Allow))
            {
                var configService = GetConfigService(analyzer);
                var configs = configService.GetConfigByCategory(ConfigurationCategory.AgentSettings);

            response = XMLBuilder.BuildAgentSettingsMessage(configs);
            }
            else
            {
                response = XMLBuilder.BuildErrorMessage("You are not permitted to view agent settings");
            }

            return response;
        }

        /// <summary>
        /// Writes the agent settings carried in the request and replies with success or an error.
        /// The permission lookup runs inside the session and transaction opened here, while the
        /// values themselves are written through the config service.
        /// </summary>
        public static string ProcessSetAgentSettingsRequest(XmlAnalyzer analyzer, bool useACL, LoginSession aclSession)
        {
            string response = "";
            
            int? userId = null;

            if (aclSession != null && aclSession.SessionUser != null)
            {
                userId = aclSession.SessionUser.ID;
            }

            ACLPermissionType hasPermission = ACLPermissionType.Deny;

            using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
            using (session.BeginTransaction())
            {
                if (userId != null)
                {
                    hasPermission = ResourceManager.ResourcePermitted("configuration_form_update", Convert.ToInt32(userId), session);
                }

                if (!useACL || (useACL && hasPermission == ACLPermissionType.Allow))
                {
                    
                    List<Config> configList = analyzer.UpdateConfigRequest();
                    var configService = GetConfigService(analyzer);

                    // The whole batch is written as soon as one name is known to the config
                    // service. For names x (unknown) and y (known), Any is true and SetValue runs
                    // for both x and y. When no name is known, nothing is written and the
                    // not-found error is returned.
                    if (configList.Any(item => configService.Contains(item.ConfigName)))
                    {
                        foreach (var cfg in configList)
                        {
                            configService.SetValue(cfg.ConfigName, cfg.ConfigVal);
                        }

                        response = XMLBuilder.BuildSuccessMessage();
                    }
                    else
                    {
                        _logger.Error("Cannot find agent settings in jalderen_config");
                        response = XMLBuilder.BuildErrorMessage("Cannot find agent settings in jalderen_config");
                    }
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("You are not permitted to update agent settings");
                }

                return response;
            }
        }

        /// <summary>
        /// Reads the ActiveSettings category together with every dont-save row and every unreported
        /// row, and combines all three in one reply. Both repositories read through the session
        /// opened here, so they share it with the permission lookup.
        /// </summary>
        public static string ProcessGetActiveAgentSettingsRequest(XmlAnalyzer analyzer, bool useACL, LoginSession aclSession)
        {
            string response = "";

            int? userId = null;

            if (aclSession != null && aclSession.SessionUser != null)
            {
                userId = aclSession.SessionUser.ID;
            }

            ACLPermissionType hasPermission = ACLPermissionType.Deny;

            using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
            using (session.BeginTransaction())
            {
                if (userId != null)
                {
                    hasPermission = ResourceManager.ResourcePermitted("configuration_form_read", Convert.ToInt32(userId), session);
                }

                if (!useACL || (useACL && hasPermission == ACLPermissionType.Allow))
                {
                    var configService = GetConfigService(analyzer);
                    ICollection<Config> configResponseList = configService.GetConfigByCategory(ConfigurationCategory.ActiveSettings);
                    var configDontSaveRepository = new ConfigDontSaveRepository(analyzer.CustomerName);
                    IList<ConfigDontSave> configDontSaveResponseList = configDontSaveRepository.GetAll(session);
                    var configUnreportedRepository = new ConfigUnreportedRepository(analyzer.CustomerName);
                    IList<ConfigUnreported> configUnreportedResponseList = configUnreportedRepository.GetAll(session);
                    response = XMLBuilder.BuildActiveAgentSettingsMessage(configResponseList, configDontSaveResponseList, configUnreportedResponseList);
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("You are not permitted to view agent settings");
                }
            }
            return response;
        }

        /// <summary>
        /// Saves active agent settings, then clears or extends the dont-save and unreported lists
        /// and refreshes the customer's in-memory copies. Everything runs in one session and
        /// transaction, which is committed at the end of every path, including the permission and
        /// not-found replies.
        /// </summary>
        public static string ProcessSaveActiveAgentSettingsRequest(XmlAnalyzer analyzer, bool useACL, LoginSession loginSession)
        {
            string response = "";

            int? userId = null;

            if (loginSession != null && loginSession.SessionUser != null)
            {
                userId = loginSession.SessionUser.ID;
            }

            ACLPermissionType hasPermission = ACLPermissionType.Deny;

            using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
            using (var trans = session.BeginTransaction())
            {
                if (userId != null)
                {
                    hasPermission = ResourceManager.ResourcePermitted("configuration_form_update", Convert.ToInt32(userId), session);
                }

                if (!useACL || (useACL && hasPermission == ACLPermissionType.Allow))
                {
                    List<Config> configList = analyzer.UpdateConfigRequest();
                    var configService = GetConfigService(analyzer);

                    // This is the same gate as the plain agent-settings write: one known name is
                    // enough for every item to be written. When no name is known, the list
                    // handling below is skipped as well.
                    if (configList.Any(item => configService.Contains(item.ConfigName)))
                    {
                        foreach (var cfg in configList)
                        {
                            configService.SetValue(cfg.ConfigName, cfg.ConfigVal);
                        }

                        // The timer is restarted only when the service knows at least one of the
                        // two shutdown keys and the request carried at least one of them. Both
                        // stored values are then read back, so a request that changes only
                        // run_shutdown_all still passes the stored shutdown_all_time.
                        if ((configService.Contains("shutdown_all_time") || configService.Contains("run_shutdown_all"))
                            && configList.Any(item => item.ConfigName == "shutdown_all_time" || item.ConfigName == "run_shutdown_all"))
                        {
                            var shutdownAllTime = configService.Get("shutdown_all_time");
                            var startShutdownAll = configService.Get("run_shutdown_all");
                            CustomerMapper.Map[analyzer.CustomerName].AppCloser.StartShutDownAllSessionAtNightTimer(startShutdownAll, shutdownAllTime);
                        }

                        // Changed("dont_save") decides whether the stored rows are removed first.
                        // With Changed true and an empty list, all rows are cleared. With Changed
                        // false and two items, the two are added on top of the rows already
                        // stored.
                        var configDontSaveList = analyzer.UpdateConfigDontSaveRequest();
                        ConfigDontSaveRepository configDontSaveRepository = new ConfigDontSaveRepository(analyzer.CustomerName);
                        if (analyzer.Changed("dont_save")) configDontSaveRepository.RemoveAll(session);

                        if (configDontSaveList != null && configDontSaveList.Count > 0)
                        {
                            foreach (var configDontSave in configDontSaveList)
                            {
                                configDontSaveRepository.Add(configDontSave, session);
                            }
                        }
                        // The in-memory folder list is rebuilt when the list was cleared or items
                        // were added.
                        if (analyzer.Changed("dont_save") || (configDontSaveList != null && configDontSaveList.Count > 0))
                            CustomerMapper.Map[analyzer.CustomerName].InitDoNotSaveDirectoryList();

                        // The unreported list follows the same rule, keyed on the "unreported"
                        // change flag: rows are removed only when that flag is set, and items are
                        // added either way.
                        var configUnreportedList = analyzer.UpdateConfigUnreportedRequest();
                        ConfigUnreportedRepository configUnreportedRepository = new ConfigUnreportedRepository(analyzer.CustomerName);
                        if (analyzer.Changed("unreported")) configUnreportedRepository.RemoveAll(session);

                        if (configUnreportedList != null && configUnreportedList.Count > 0)
                        {
                            foreach (var configUnreported in configUnreportedList)
                            {
                                configUnreportedRepository.Add(configUnreported, session);
                            }
                        }
                        // As with the folder list, the cached unreported list is refreshed when
                        // the list was cleared or rows were added.
                        if (analyzer.Changed("unreported") || (configUnreportedList != null && configUnreportedList.Count > 0))
                            CustomerMapper.Map[analyzer.CustomerName].InitUnreportedSoftwareList();

                        response = XMLBuilder.BuildSuccessMessage();
                    }
                    else
                    {
                        _logger.Error("Cannot find agent settings in jalderen_config");
                        response = XMLBuilder.BuildErrorMessage("Cannot find agent settings in jalderen_config");
                    }
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("You are not permitted to update agent settings");
                }
                // Commits the removes and adds made through this session. It also runs on the
                // denied and not-found paths, where only the permission lookup used the session.
                trans.Commit();
            }
            return response;
        }

        /// <summary>
        /// Builds the export form of the configuration. It loads every dont-save row, every
        /// unreported row and the monitored processes (unmanaged included, deleted excluded). It
        /// then calls ProcessGetBasicConfig with getAll true and includeUnmanagedServers false, so
        /// every config category is exported but unmanaged license servers are left out. These
        /// reads happen before the ACL check inside ProcessGetBasicConfig.
        /// </summary>
        public static string ProcessGetExportConfig(XmlAnalyzer analyzer, bool useACL, LoginSession session)
        {
            var configDontSaveRepo = new ConfigDontSaveRepository(analyzer.CustomerName);
            IList<ConfigDontSave> configDontSaveResponseList = configDontSaveRepo.GetAll();
            var configUnreportedRepo = new ConfigUnreportedRepository(analyzer.CustomerName);
            IList<ConfigUnreported> configUnreportedResponseList = configUnreportedRepo.GetAll();
            var monitoredProcessesRepo = new MonitoredProcessRepository(analyzer.CustomerName);
            IList<MonitoredProcess> configMonitoredProcesses = monitoredProcessesRepo.GetAll(initProxies: true, includeDeleted: false, includeUnmanaged: true);
            return ProcessGetBasicConfig(analyzer, useACL, session, true, configDontSaveResponseList, configUnreportedResponseList, configMonitoredProcesses, false);
        }

        /// <summary>
        /// Builds the configuration reply: config values, license servers whose plugin is present,
        /// LDAP domains and, when passed in, the dont-save, unreported and monitored-process lists.
        /// The XML is then run through Transform for the GetConfig message type. With getAll false
        /// only the General, Plugin and Demo categories are read. A denied caller gets the
        /// no-permission message, not an error text.
        /// </summary>
        public static string ProcessGetBasicConfig(XmlAnalyzer analyzer, bool useACL, LoginSession aclSession, bool getAll = false, IList<ConfigDontSave> configDontSaveResponses = null, IList<ConfigUnreported> configUnreported = null, IList<MonitoredProcess> configMonitoredProcesses = null, bool includeUnmanagedServers = true)
        {
            // If there are dependencies between LMs (for example, a service is utilizing some other license), if the InitLicencesManagers
            // will be done before the dependencies are resolved, the LMs will be stuck in dead lock, waiting for dependencies
            // to be resolved. 
            // Therefore, InitLicenceManager will be executed only after the LmsSupervisor will notify that it's up and running. 
            _logger.InfoFormatEx($"Waiting for {"LMsSupervisor"} for customer: {analyzer.CustomerName} to be UP. Current status is: {(CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.SupervisorUP ? "UP" : "DOWN")}");
            // SpinUntil is given no timeout, so the calling thread is held here until SupervisorUP
            // becomes true for this customer.
            SpinWait.SpinUntil(() => CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.SupervisorUP);
            _logger.InfoFormatEx($"{"LMsSupervisor"} for customer: {analyzer.CustomerName} is now UP. Continuing with GetConfig request");

            // The request is parsed before the permission check; only its ExportRequest flag is
            // used, when the reply is built.
            VO.ConfigRequest cr = analyzer.GetConfigRequest();
            string response = "";
            IList<DAL.Domain.Config> configResponseList = null;
            IList<ConfigLdapDomain> configAdDomainResponseList = null;
            IList<LicenseServerBase> configServers = null;
            
            int? userId = null;

            if (aclSession != null && aclSession.SessionUser != null)
            {
                userId = aclSession.SessionUser.ID;
            }

            ACLPermissionType hasPermission = ACLPermissionType.Deny;

            if (userId != null)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                using (session.BeginTransaction())
                {
                    hasPermission = ResourceManager.ResourcePermitted("configuration_form_read", Convert.ToInt32(userId), session);
                }
            }           

            if (!useACL || (useACL && hasPermission == ACLPermissionType.Allow))
            {
                var configService = GetConfigService(analyzer);
                var configRepo = new LicenseServerRepository(analyzer.CustomerName);
                var configAdRepo = new ConfigLdapDomainRepository(analyzer.CustomerName);
                
                if (getAll)
                {
                    configResponseList = configService.GetAll().ToList();
                }
                else
                {
                    ConfigurationCategory[] configurationCategories = { ConfigurationCategory.General, ConfigurationCategory.Plugin, ConfigurationCategory.Demo };
                    configResponseList = configService.GetConfigByCategories(configurationCategories).ToList();
                }
                
                // Appends the logger config path taken from application settings, which the config
                // service does not hold. ProcessUpdateConfig recognises this name and writes it
                // back through UpdateConfigFile.
                configResponseList.Add(new DAL.Domain.Config
                {
                    ConfigName = "logger_config_file",
                    ConfigVal = Properties.Settings.Default.logger_config_file,
                    ConfigType = "string",
                    ID = -1 // made up id, will be displayed only at the server and not on the database
                });

                // Item1 holds the configured servers; Item2 is passed unchanged to the message
                // builder beside them.
                var configServerResponse = configRepo.GetConfigServersBase();
	            IList<LicenseServerBase> allServers = configServerResponse.Item1;

                configServers = new List<LicenseServerBase>();
                if (allServers != null)
                {
	                foreach (var item in allServers)
	                {
		                // A server whose LicenseManagerType has no registered plugin type is
		                // logged and dropped. The others are kept, except that unmanaged servers
		                // are dropped when includeUnmanagedServers is false. On the export path, a
		                // server of the unmanaged type is therefore omitted, while a managed
		                // server with a plugin is listed.
		                if (global::SeltaNo.Shared.LicenseServerPlugin.LMPluginsManager.LicenseManagersTypes.GetValueOrDefault(item.LicenseManagerType) == null)
		                {
		            _logger.WarnFormat("The plugin for license server: '{0}' is missing.", item.Description);
		                }
		                else if(includeUnmanagedServers || item.LicenseManagerType != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
		                {
					configServers.Add(item);
				}
                    }
                }
                configAdDomainResponseList = configAdRepo.GetAllConfiguration();
                bool isExport = false;
                isExport = cr.ExportRequest;
                response = XMLBuilder.BuildConfigMessage(configResponseList, configServers, configServerResponse.Item2,
                                                        configAdDomainResponseList, isExport, configDontSaveResponses, configUnreported, configMonitoredProcesses, analyzer.CustomerName);
                // Transform is applied only on the permitted path; the no-permission reply is
                // returned untransformed.
                response = Transform(response, BravaTia.Shared.Enums.MessageTypes.GetConfig, analyzer);
            }
            else
            {
                response = XMLBuilder.BuildNoPermissionMessage();
            }

            return response;
        }

        /// <summary>
        /// Applies a configuration update or import in this order: config values, then the
        /// dont-save and unreported lists, license servers, LDAP domains and monitored processes;
        /// it finishes by replying with the current server list. isImport decides whether the
        /// dont-save, unreported and monitored-process lists are replaced. An error in a later step
        /// returns an error reply, and the values written in earlier steps stay in place.
        /// </summary>
        public static string ProcessUpdateConfig(XmlAnalyzer analyzer, bool useACL, LoginSession aclSession, bool isImport)
        {
            // Every part of the request is parsed up front, before the permission check, so
            // parsing happens even for a caller who is later denied.
            IList<DAL.Domain.Config> configList = analyzer.UpdateConfigRequest();
            IList<VO.LicenseServerConfig> cs = analyzer.AnalyzeLicenseServerRequest();
            IList<ConfigLdapDomain> configAdDomains = analyzer.UpdateConfigAdDomainsRequest();
            IList<DAL.Domain.MonitoredProcess> monitoredProcesses = analyzer.UpdateConfigMonitoredProcessesRequest();
            analyzer.IsListsChange();
            string response = null;
            
            int? userId = null;

            if (aclSession != null && aclSession.SessionUser != null)
            {
                userId = aclSession.SessionUser.ID;
            }

            ACLPermissionType hasPermission = ACLPermissionType.Deny;

            if (userId != null)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                using (session.BeginTransaction())
                {
                    hasPermission = ResourceManager.ResourcePermitted("configuration_form_update", Convert.ToInt32(userId), session);
                }
            }

            if (!useACL || (useACL && hasPermission == ACLPermissionType.Allow))
            {
                try
                {
                    _logger.Debug("=======Start processing configuration values =======");

                    var configService = GetConfigService(analyzer);
                    var configsToUpdateInPlugins = new List<DAL.Domain.Config>();
                    // Each value takes one of three routes. The logger path goes to the
                    // application config file, a name the service knows is set through it, and an
                    // unknown name in the Plugin category is added as a new config. An unknown
                    // name in any other category is ignored and not forwarded to the plugins. For
                    // a known name, SetValue's return value decides whether the item reaches
                    // configsToUpdateInPlugins.
                    foreach (var cfg in configList)
                    {
                        var isConfigUpdatedInPlugins = false;
                        if (cfg.ConfigName == "logger_config_file")
                        {
                            // Throws if the new path is not an existing file. The outer catch then
                            // returns the generic update-failed reply, and values handled earlier
                            // in the loop remain written.
                            UpdateConfigFile(cfg);
                            isConfigUpdatedInPlugins = true;
                        }
                        else if (configService.Contains(cfg.ConfigName))
                        {
                            isConfigUpdatedInPlugins = configService.SetValue(cfg.ConfigName, cfg.ConfigVal);
                            
                        }
                        else if (cfg.ConfigCategory == ConfigurationCategory.Plugin) // old LMs won't use m_configurations_dbt, and will be inserted like before
                        {
                           
                            configService.AddConfig(cfg);
                            isConfigUpdatedInPlugins = true;
                        }

                        if (isConfigUpdatedInPlugins)
                        {
                            configsToUpdateInPlugins.Add(cfg);
                        }
                    }

                    // Runs once after the loop, so each plugin type is re-initialised a single
                    // time with all changed values. An exception there also ends in the outer
                    // catch.
                    UpdateLoadedPluginsConfig(analyzer.CustomerName, configsToUpdateInPlugins);

                    _logger.Debug("=======Finished processing configuration values =======");

                    _logger.Debug("=======Start processing Don't Save configuration =======");

                    var configDontSaveList = analyzer.UpdateConfigDontSaveRequest();
                    // On import, a non-empty list replaces every stored row. An empty or missing
                    // list on import keeps the existing rows, and so does any update that is not
                    // an import. These repository calls take no session, unlike those on the
                    // agent-settings path.
                    if (isImport && configDontSaveList != null && configDontSaveList.Count > 0)
                    {
                        ConfigDontSaveRepository configDontSaveRepository = new ConfigDontSaveRepository(analyzer.CustomerName);
                        configDontSaveRepository.RemoveAll();

                        foreach (var configDontSave in configDontSaveList)
                        {
                            configDontSaveRepository.Add(configDontSave);
                        }
                        CustomerMapper.Map[analyzer.CustomerName].InitDoNotSaveDirectoryList();
                    }
                    else
                    {
                        _logger.Debug("isImport = false, or configDontSaveList is null or empty. no ConfigDontSave to handle ");
                    }
                    _logger.Debug("=======Finish processing Don't Save configuration =======");

                    _logger.Debug("=======Start processing Unreported configuration =======");

                    var configUnreportedList = analyzer.UpdateConfigUnreportedRequest();
                    if (isImport && configUnreportedList != null && configUnreportedList.Count > 0)
                    {
                        ConfigUnreportedRepository configUnreportedRepository = new ConfigUnreportedRepository(analyzer.CustomerName);
                        configUnreportedRepository.RemoveAll();

                        foreach (var configUnreported in configUnreportedList)
                        {
                            configUnreportedRepository.Add(configUnreported);
                        }
                        CustomerMapper.Map[analyzer.CustomerName].InitUnreportedSoftwareList();
                    }
                    else
                    {
                        _logger.Debug("isImport = false, or configUnreportedList is null or empty. no ConfigUnreported to handle ");
                    }
                    _logger.Debug("=======Finish processing Unreported configuration =======");

                    var configRepo = new LicenseServerRepository(analyzer.CustomerName);
                    // Server changes are handed to the LmsSupervisor. A non-null err ends the
                    // request with that text, after the config values and lists have already been
                    // saved.
                    if (cs != null && cs.Count > 0)
                    {
                        _logger.Debug("=======Start processing Servers configuration =======");
                        string err;
                        CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.ProcessServerConfigurationChanges(cs, out err);
                        if (err != null)
                        {
                            _logger.InfoFormat("RequestProcessor->ProcessUpdateConfig() {0}", err);
                            response = XMLBuilder.BuildErrorMessage(err);
                            return response;
                        }
                        _logger.Debug("=======Finished processing Servers configuration =======");
                    }

                    // LDAP domains are processed for any non-null list, whether or not this is an
                    // import; a failed sync returns its error text.
                    if (configAdDomains != null)
                    {
                        _logger.Debug("=======Start processing LDAP configuration =======");
                        string error;
                        var success = SyncManager.Instance().UpdateConfig(configAdDomains, out error);
                        if (!success)
                        {
                            response = XMLBuilder.BuildErrorMessage(error);
                            return response;
                        }

                        _logger.Debug("=======Finish processing LDAP configuration =======");

                    }

                    // Monitored processes are replaced only on import with a non-empty list. They
                    // use their own session and transaction, so the removal and the re-adding are
                    // committed or rolled back together.
                    if (isImport && monitoredProcesses != null && monitoredProcesses.Count > 0)
                    {
                        _logger.Debug("======= Start processing Monitored Processes =======");
                        using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                        {
                            using (var transaction = session.BeginTransaction())
                            {
                                try
                                {
                                    var monitoredProcessRepo = new MonitoredProcessRepository(analyzer.CustomerName, session);
                                    monitoredProcessRepo.RemoveAll();
                                    foreach (var monitoredProcess in monitoredProcesses)
                                    {
                                        _logger.Debug($"======= Adding Process {monitoredProcess.ProcName} =======");
                                        // Sets ParentProc on every feature and every unreleased
                                        // entry to link each child back to its process before the
                                        // process is added.
                                        if (monitoredProcess.ProcFeatures != null && monitoredProcess.ProcFeatures.Count > 0)
                                        {
                                            _logger.Debug("======= Adding Process Features =======");
                                            foreach (var proxFeatures in monitoredProcess.ProcFeatures)
                                            {
                                                proxFeatures.ParentProc = monitoredProcess;
                                            }
                                        }

                                        if (monitoredProcess.ProcUnreleased != null && monitoredProcess.ProcUnreleased.Count > 0)
                                        {
                                            _logger.Debug("======= Adding Unreleased Processes =======");
                                            foreach (var procUnreleased in monitoredProcess.ProcUnreleased)
                                            {
                                                procUnreleased.ParentProc = monitoredProcess;
                                            }
                                        }
                                        monitoredProcessRepo.Add(monitoredProcess);
                                    }
                                    _logger.Debug("======= Start committing changes =======");
                                    transaction.Commit();
                                    _logger.Debug("======= Finished committing changes =======");
                                }
                                catch (Exception e)
                                {
                                    // A failure here is rolled back and logged, and the caller
                                    // receives an error reply.
                                    transaction.Rollback();
                                    _logger.Error(e);
                                    response = XMLBuilder.BuildErrorMessage("Failed to import monitored processes");
                                    return response;
                                }
                            }
                        }
                        _logger.Debug("======= Finish processing Monitored Processes =======");

                    }


                    // The reply lists the servers read back after the changes above. Here they are
                    // filtered only by whether their plugin type is registered, so unmanaged
                    // servers are kept.
                    var configServerResponse = configRepo.GetConfigServersBase();
	                IList<LicenseServerBase> configServers = configServerResponse.Item1;

	                IList<LicenseServerBase> filteredServers = new List<LicenseServerBase>();

	                if (configServers != null)
	                {
	                    foreach (var item in configServers)
		                {
		                    if (LMPluginsManager.LicenseManagersTypes.ContainsKey(item.LicenseManagerType) == false)
		                    {
		                        _logger.WarnFormat("The plugin for license server: '{0}' is missing.", item.Description);
		                    }
		                    else
		                    {
			                filteredServers.Add(item);
		                }
	                    }
	                }
                    response = XMLBuilder.BuildConfigUpdatedMessage(filteredServers, configServerResponse.Item2);
                }
                catch (Exception e)
                {
                    // Any exception not handled by a step, including those thrown by
                    // UpdateConfigFile or rethrown by UpdateLoadedPluginsConfig, becomes this
                    // generic reply; the exception itself is only logged.
                    _logger.Error("RequestProcessor->ProcessUpdateConfig() - Update failed", e);
                    response = XMLBuilder.BuildErrorMessage("Failed to update configuration settings");
                }
            }
            else
            {
                response = XMLBuilder.BuildNoPermissionMessage();
            }

            return response;
        }

        /// <summary>
        /// Writes a new logger config path into the executable's config file, located in the
        /// directory of the calling assembly. Nothing changes when the settings section has no
        /// logger_config_file entry. When the new path is not an existing file, an exception is
        /// thrown and the file is left as it was. After a Full save the settings are reloaded, so
        /// Properties.Settings.Default gives the new path, which ProcessGetBasicConfig reports next
        /// time.
        /// </summary>
        private static void UpdateConfigFile(DAL.Domain.Config conf)
        {
            string exeLocation = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "SeltaNo.exe.config");
            var exeMap = new ExeConfigurationFileMap { ExeConfigFilename = exeLocation };
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(exeMap, ConfigurationUserLevel.None);
            // If the applicationSettings group or the named section is missing, this line throws,
            // and the exception reaches the caller.
            var mySettingsSection = (ClientSettingsSection)configuration.GetSectionGroup("applicationSettings").Sections["BravaTia.Server.Properties.Settings"];
            var loggerSetting = mySettingsSection.Settings.Get("logger_config_file");

            if (loggerSetting != null)
            {
                if (System.IO.File.Exists(conf.ConfigVal))
                {
                    // Notice: SettingElement will remain same instance though you remove it from section!!!!
                    mySettingsSection.Settings.Remove(loggerSetting);
                    loggerSetting.Value.ValueXml.InnerText = conf.ConfigVal;
                    mySettingsSection.Settings.Add(loggerSetting);

                    configuration.Save(ConfigurationSaveMode.Full);
                    Properties.Settings.Default.Reload(); // reload the config only for this file like configSettings.LoadSettings()
                }
                else throw new Exception("Can't locate Server Logger File Destination");
            }
        }

        /// <summary>
        /// Pushes changed values into every loaded license plugin type that declares at least one
        /// of the changed names, then re-initialises this customer's handlers of that type.
        /// Example: a type with ConfigItems {a: 1, b: 2} and changes {b: 5, c: 9} shares b, so it
        /// receives {a: 1, b: 5}; c is ignored for it, and a type declaring neither b nor c is
        /// skipped. An empty change list does nothing.
        /// </summary>
        private static void UpdateLoadedPluginsConfig(string customerName, List<DAL.Domain.Config> changedConfigItems)
        {
            if (changedConfigItems.Any())
            {
                foreach (var pluginTypePair in global::SeltaNo.Shared.LicenseServerPlugin.LMPluginsManager.LicenseManagersTypes)
                {
                    var pluginType = pluginTypePair.Value as LicenseServerType;
                    // Entries whose value is not a LicenseServerType have no ConfigItems to update
                    // and are skipped.
                    if (pluginType == null) continue;

                    try
                    {
                        //Verify that we have atleast 1 config in the plugin that we need to update
                        if (!pluginType.ConfigItems.Select(pair => pair.Key).Intersect(changedConfigItems.Select(config => config.ConfigName)).Any())
                        {
                            continue;
                        }

                        // perform the init per type per customer, update all the Plugins with their types as they might have loaded many plugins
                        var updatedConfig = pluginType.ConfigItems.ToDictionary(a => a.Key, a =>
                        {
                            var changedConfig = changedConfigItems.FirstOrDefault(config => config.ConfigName == a.Key);
                            return changedConfig != null ? changedConfig.ConfigVal : a.Value;
                        });
                        pluginType.InitConfigItems(updatedConfig);
                        // Only handlers under this customer's LmsSupervisor are re-initialised,
                        // each one from its own current BaseServer object; handlers of other
                        // customers are not touched here.
                        foreach (var lmHandler in CustomerMapper.Map[customerName].LmsSupervisor.LMHandlers.Where(x => x.Plugin.Config.TypeName == pluginType.TypeName))
                        {
                            var refInfo = (LicenseServerBase)lmHandler.Plugin.Config.BaseServer;
                            lmHandler.Plugin.Config.Init(refInfo);
                        }
                    }
                    catch (Exception e)
                    {
                            // The error is logged and rethrown, which stops the loop over the
                            // remaining plugin types. When called from ProcessUpdateConfig, it
                            // ends in that method's generic update-failed reply.
                            _logger.Error("RequestProcessor->UpdateLoadedPluginsConfig() - Update loaded plugins failed", e);
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the configured servers for the customer without an ACL check and without the
        /// plugin-type filtering used by the config replies.
        /// </summary>
        public static string ProcessGetConfiguredServersRequest(XmlAnalyzer analyzer)
        {
            LicenseServerRepository configRepo = new LicenseServerRepository(analyzer.CustomerName);
            var configs = configRepo.GetConfigServers(false);

            return XMLBuilder.BuildConfiguredServersMessage(configs);
        }
    }
}
