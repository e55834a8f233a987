/*
 * Each instance monitors one configured license server for one customer. The constructor builds a
 * dedicated rolling log4net file logger for the server, initializes the plugin and its analyzer
 * template, and creates a port handler for each configured host unless server-side sampling is
 * selected. Start either arms a timer that calls ReadLM repeatedly or leaves collection to
 * external calls, then marks the handler Ready. ProcessLogsOnly and ApplyConfigurationChanges
 * persist incoming data and configuration edits through NHibernate sessions and repositories.
 * Static log defaults must exist before any appender is created, and the constructor initializes
 * them itself if they are missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel.Web;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using NCrontab;
using NHibernate;
using NHibernate.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using Newtonsoft.Json;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic.Licenses;
using BravaTia.Server.Logic.Offline;
using BravaTia.Server.Logic.TokenFlex;
using BravaTia.Server.Utils;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared.LicenseServerPlugin;
using BravaTia.Server.Logic.Broker;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Server.VO;

namespace BravaTia.Server.Logic
{
    public partial class LMHandler
    {
        /// <summary>
        /// Per-server logger. The constructor attaches it to its own file appender with additivity
        /// off, so its lines go only to this server's file.
        /// </summary>
        private readonly ILog _lmLogger = null;
        private ILog _specialLogger = null;

        /// <summary>
        /// Shared by every handler. Null means InitLoggerDefaultParams has not run yet; once set,
        /// it is the directory that holds each server's log file.
        /// </summary>
        private static string _lmLogFolder   = null;

        private TimeZoneInfo _timeZone = null;

        /// <summary>
        /// Created only when the timer is started. It drives ReadLM; the first tick comes after 10
        /// ms, and the Elapsed handler then resets the interval to SampleRate seconds.
        /// </summary>
        private System.Timers.Timer _lmReaderTimer;
        private LicenseServer _configServer = null;
        /// <summary>
        /// Checked before and after ReadLM in the timer handler. Start resets it to false.
        /// </summary>
        private bool _shouldStop = false;
        private LicenseManagerAnalyzerTemplate _analyzerTemplate;
        private ILicenseManagerPlugin _lmPlugin = null;
        private string _customerName = null;
        private bool _usageHashDisabled = false;
        private readonly object _processLicenseOutputLocker = new object();
        private CancellationTokenSource _logLevelCancellationTokenSource = null;
        /// <summary>
        /// Volatile so that a master handler chosen lazily on one thread is visible to other
        /// threads reading the property.
        /// </summary>
        private volatile PortHandler _masterPortHandler = null;
        private const string LOGS_ONLY_STATUS_DESCRIPTION_MSG = "LOGS ONLY";
        private bool _prevServerAnalysisValidationHadError = false;
        private LicenseFilesHandler _licenseHandler = null;
        /// <summary>
        /// Set by the constructor when the first host's name begins with a fixed test prefix.
        /// </summary>
        private bool _readingDemoData = false;
        /// <summary>
        /// Timer guard: 0 while no timer pass runs and 1 while one does. It is switched with
        /// Interlocked.CompareExchange so overlapping Elapsed events never run ReadLM concurrently.
        /// </summary>
        private int _synchPoint;

        public event OnHandlerStateReady HandlerReady;
        
        internal PerRequestStorage CurrentRequest => _currentRequest.Value;

        /// <summary>
        /// Each thread gets its own PerRequestStorage, created on first access. The timer thread
        /// and request threads therefore never share state through CurrentRequest.
        /// </summary>
        private ThreadLocal<PerRequestStorage> _currentRequest = new ThreadLocal<PerRequestStorage>(() => new PerRequestStorage());
        private string _outputType = "Raw"; // default output type.
        private IList<FeatureUsageStatistics> _lastFeatureUsageStatisticsList = new List<FeatureUsageStatistics>();
        private List<UserWorkstation> _lastActiveAgentUsersList = new List<UserWorkstation>();
        
        
        
        private IList<ILogAction> _actionsToKeepForNextCycle = new List<ILogAction>();
        private const string TrackTrueDenialsOnlyConfigName = "track_true_denials_only";

        /// <summary>
        /// Keyed by MakeKey(hostname, port), with one PortHandler per configured host. The
        /// dictionary is concurrent because handlers can be looked up from timer and request
        /// threads.
        /// </summary>
        private ConcurrentDictionary<string, PortHandler> _portHandlers = new ConcurrentDictionary<string, PortHandler>();

        /// <summary>
        /// Requires customerName to be present in CustomerMapper.Map and configServer.TimeZone to
        /// be a valid system time zone id; otherwise construction throws.
        /// </summary>
        public LMHandler(string customerName, LicenseServer configServer, ILicenseManagerPlugin plugin, AdditionalParams pluginAdditionalParams, ILog serverLogger)
        {
            State = LMHandlerState.Initializing;
            serverLogger.InfoFormatEx($"LMHandler constructor for customer: {customerName}, License Server: {configServer}");
            // Stored lowercased. Session, repository and logger names built later use this
            // lowercased form.
            this._customerName = customerName.ToLower();
            this._configServer = configServer;
            _timeZone = TimeZoneInfo.FindSystemTimeZoneById(configServer.TimeZone);

            if ( _configServer != null &&
                _configServer.LMHosts != null && 
                _configServer.LMHosts.Count > 0 && 
                _configServer.LMHosts[0].Hostname.IndexOf("jalderen_test") == 0) {
                _readingDemoData = true;
            }
            
            if (_lmLogFolder == null)
            {
                serverLogger.Warn("Default LM logger params are not initialized. Trying to initialize");
                InitLoggerDefaultParams();
            }


            // In SaaS mode the names include the customer, so two customers with the same server
            // ID never share a logger or appender. For example, customer "c1" with ID 7 gives
            // "LM_LOG_Default_Logger_c1_7" and "LM_Appender_c1_7".
            var logNamePrefix = CustomerMapper.SaasMode ? $"_{_customerName}" : "";
            var loggerName = $"LM_LOG_Default_Logger{logNamePrefix}_{_configServer.ID}";
            var appenderName = $"LM_Appender{logNamePrefix}_{_configServer.ID}";
            // Each run of characters outside letters, digits, underscore, space, @ and hyphen
            // becomes one underscore. For example, "Main/Server#2" becomes "Main_Server_2", which
            // keeps the log file name valid.
            string lmName = System.Text.RegularExpressions.Regex.Replace(_configServer.Description, @"[^a-zA-Z0-9_ @-]+", "_", RegexOptions.Compiled);
           


            var loggerPath = $"LM_LOG{logNamePrefix}_{lmName}.txt";
            serverLogger.InfoFormatEx($"defaultLoggerName: [{loggerName}], loggerName: [{appenderName}], loggerPath: [{loggerPath}], _lmDefaultLogLevel: {_lmDefaultLogLevel}");

            _lmLogger = LogManager.GetLogger(loggerName);
            // log4net caches loggers by name. Clearing appenders first stops a handler recreated
            // for the same server from adding a second appender and writing each line twice.
            ClearAppenders(_lmLogger);

            AddAppender(_lmLogger, CreateFileAppender(appenderName, Path.Combine(_lmLogFolder, loggerPath)));
            var customerConfig = CustomerMapper.Map[customerName].Config;
            var fullLogSwitch = customerConfig.GetDateTime("max_full_logging_time");
            // Full logging is switched on if either the per-server MaxFullLogTime or the
            // customer-wide max_full_logging_time is still in the future. This overrides the level
            // that AddAppender set just before.
            if ((_configServer.MaxFullLogTime > DateTime.UtcNow) ||
                (fullLogSwitch > DateTime.UtcNow))
                SetLogLevel(LoggingLevel.Full.ToString());

            _lmLogger.InfoFormatEx($"Started logger for customer:{_customerName}, server:{_configServer.Description}");
            


            // Runs after the logger exists, because InitPlugin hands _lmLogger to the plugin. The
            // analyzer template then wraps the plugin's analyzer with the same logger.
            InitPlugin(plugin, pluginAdditionalParams);
            _analyzerTemplate = new LicenseManagerAnalyzerTemplate(plugin.Analyzer, _lmLogger);

            _specialLogger = null;

            try
            {
                // GetSection returns null when the section is missing. Reading UsageHash then
                // throws, the catch logs it, and the LMsSupervisor override below is never
                // consulted.
                var cfgSection = (DebugOptionsSection)System.Configuration.ConfigurationManager.GetSection("debugOptionsGroup/debugOptions");
                _usageHashDisabled = cfgSection.UsageHash.Disabled;

                if (LMsSupervisor.DisableUsageHash) {
                    _usageHashDisabled = true;
                }


                _lmLogger.InfoFormat("Computing CRC for license output: {0}", _usageHashDisabled ? "disabled": "enabled");
            }
            catch (Exception ex)
            {
                _lmLogger.Error("Error finding valid usage_hash value in app config", ex);
            }

            //Server side sampling monitoring doesn't need port handlers since it monitors via calls to execute
            if (_configServer.ServerSideSampling != '1') {
                // Handlers are created eagerly, one per configured host, so later lookups find
                // them already cached.
                foreach (var host in _configServer.LMHosts)
                {
                    _lmLogger.InfoFormat("Creating PortHandler for {0}@{1}", host.Port, host.Hostname);
                    GetOrAddPortHandler(host);
                }
            }
        }

        public CancellationTokenSource LogLevelCancellationTokenSource {
            get => _logLevelCancellationTokenSource;
            set => _logLevelCancellationTokenSource = value;
        }

        /// <summary>
        /// Reads the default level from the "LM_LOG_Default_Logger" logger and the template
        /// appender from configuration. If any step fails, for example because there is not exactly
        /// one "LM_LOG_Default_Appender", it falls back to a Log folder under the current
        /// directory, level ALL, and a blank RollingFileAppender for the size settings.
        /// </summary>
        public static void InitLoggerDefaultParams() {
            try {
                _lmDefaultLogLevel = ((Logger)(LogManager.GetLogger("LM_LOG_Default_Logger").Logger)).Level.Name;
                _lmAppenderTemplate = (RollingFileAppender)LogManager.GetRepository().GetAppenders().Where(app => app.Name == "LM_LOG_Default_Appender").Single();
                _lmLogFolder = Path.GetDirectoryName(_lmAppenderTemplate.File);
            } catch (Exception) {
                _lmLogFolder = Path.Combine(Environment.CurrentDirectory, "Log");
                _lmDefaultLogLevel = "ALL";
                _lmAppenderTemplate = new RollingFileAppender();
            }

            // Per-server level overrides. Keys must parse as int server IDs. A malformed key, or
            // an ID that is already present, makes Add throw and the entry is skipped silently, so
            // the first value stored for an ID is kept.
            System.Collections.Specialized.NameValueCollection module_log_levels = System.Configuration.ConfigurationManager.GetSection("debugOptionsGroup/LogLevelsLicenseManagers") as System.Collections.Specialized.NameValueCollection;
            if (module_log_levels != null) {
                foreach (string serverId in module_log_levels.AllKeys) {
                    try {
                        _lmLogLevelsDictionary.Add(int.Parse(serverId), module_log_levels.GetValues(serverId).FirstOrDefault());
                    } catch (Exception ) {
                    }
                }
            }
        }
 
        /// <summary>
        /// All database work runs in one session and one transaction. The statistics cache is
        /// refreshed only after the commit, so it reads the committed state.
        /// </summary>
        internal void ApplyConfigurationChanges(LicenseServerBase oldSrvConfig, LicenseServer.LicenseServerConfigurationChanges configChanges, DateTime? requestTimeUtc)
        {
            _lmLogger.InfoFormat("Apply configuration changes");

            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            using (var transaction = session.BeginTransaction())
            {

                var lmRepository = new LicenseServerRepository(_customerName);
                var configurationRequests = new LicenseServerConfigurationRequestRepository(_customerName);

                // Licenses are closed as of RecentSuccessfulQueryDateUTC, the last time data was
                // known good, and LicensesValidUntil is moved to that time. Without that timestamp
                // nothing is closed.
                if (configChanges != null && configChanges.RequireCloseAllLicenses)
                {
                    _lmLogger.InfoFormat("Configuration Changes require close all licenses for license server: {0} [{1}]", _configServer.ID, _configServer.Description);

                    if (_configServer.RecentSuccessfulQueryDateUTC.HasValue)
                    {
                        _lmLogger.InfoFormat("Closing licenses with RecentSuccessfulQueryDateUTC:{0}", _configServer.RecentSuccessfulQueryDateUTC.Value);

                        var recentSuccessfulQueryDateUtc = _configServer.RecentSuccessfulQueryDateUTC.Value;

                        // Passes the old HasLicenseFile value so the closing follows the mode the
                        // licenses were opened under.
                        CloseAllLicenses(session, oldSrvConfig.HasLicenseFile, recentSuccessfulQueryDateUtc);
                        _configServer.LicensesValidUntil = recentSuccessfulQueryDateUtc;
                    }
                    else
                    {
                        _lmLogger.ErrorFormat("NOT closing licenses since RecentSuccessfulQueryDateUTC is null");
                    }
                }

                // An Enabled value of '2' is handled as deletion: the server's resources are
                // removed and the server is marked deleted within this transaction.
                if (this._configServer.Enabled == '2') {
                    lmRepository.RemoveDeletedServerResources(_configServer, session);
                    _configServer.MarkDeleted();
                }

                if (configChanges != null && configChanges.ChangedTokensToBeEnabled && this._configServer.Enabled == '1') {
                    var tflxLogic = new TokenFlexLogic(this._customerName, this._lmLogger);
                    // Runs in the background without being awaited. It is outside this
                    // transaction, may finish after the method returns, and its exceptions are not
                    // observed here.
                    Task.Run(() => tflxLogic.BuildActualFamiliesForLicenseServer(this._configServer));
                }

                // Clearing the dirty flag and the pending requests in the same transaction makes
                // them commit or roll back together with the other changes.
                _configServer.ConfigurationIsDirty = '0';
                lmRepository.Update(_configServer, session);

                configurationRequests.ClearRequests(session, _configServer.ID);
                transaction.Commit();
            }

            _lmLogger.InfoFormat("Refresh FeaturesStatisticsCache for license server: {0} [{1}]. Enabled: {2}", _configServer.ID, _configServer.Description, _configServer.Enabled);
            CustomerMapper.Map[_customerName].CustomerFeaturesStatisticsCache.RefreshLM(_configServer.ID);
        }

        /// <summary>
        /// Returns an empty string on every path. Only messages whose ZeroSessionsIndication is
        /// neither END nor NONE are processed.
        /// </summary>
        internal string ProcessLogsOnly(LogsOnlyData logsOnlyData) {
            var res = "";
            _lmLogger.DebugFormat("START -------- process logsOnly data from {0}@{1}, at bravatia server UTC:{2} logs data time server local time:{3}", logsOnlyData.Port, logsOnlyData.Host, DateTime.UtcNow, logsOnlyData.RequestTimeServerLocal);
            if (logsOnlyData.ZeroSessionsIndication == ZeroSessionsIndicationEnum.END ||
                logsOnlyData.ZeroSessionsIndication == ZeroSessionsIndicationEnum.NONE ) {
                _lmLogger.WarnFormat("NOT ALLOW to process logsOnly messages with ZeroSessionsIndicationEnum.END or ZeroSessionsIndicationEnum.NONE. BravaTia server reject logsOnly data from {0}@{1}, at bravatia server UTC:{2} logs data time server local time:{3}", logsOnlyData.Port, logsOnlyData.Host, DateTime.UtcNow, logsOnlyData.RequestTimeServerLocal);
                return res;
            }

            // Paired with OnRequestEnd at the end of the method, and the pair surrounds all of the
            // processing. The early rejection above returns before either call.
            OnRequestStart(logsOnlyData);

            // The message carries the server's local time, which is converted to UTC with the
            // server's configured time zone.
            var requestTimeUtc = TimeZoneInfo.ConvertTimeToUtc(logsOnlyData.RequestTimeServerLocal, _timeZone);
            //First update status to licenses observed in output if License Server hosts licenses.
            //Logs only data does not contain licenses, hence no need to recalculate statuses from actions
            if (_configServer.HasLicenseFile == '1' &&
                LicensesCalculationRequired(requestTimeUtc)) {
                LicensesHandler.Create(this, _customerName).ReCalculateLicenses(true);
            }

            if (BravaTiaLicensingManager.Instance(_customerName).IsLicenseUsageMonitoringLicensed)
            {
                var analysisResult = AnalyzeActions(logsOnlyData);

                // Close only ZeroActions are all closed actions.
                IList<ILogAction> zeroActions = analysisResult[LogActionType.CloseAction];

                if (zeroActions != null && zeroActions.Count > 0)
                {
                    // Builds a placeholder analysis, because logs-only data has no real license
                    // output. The header is marked as from master with a FileNotUpdated status and
                    // the LOGS ONLY message, and it has one feature named "LogsOnly" and no
                    // vendors.
                    ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis {
                        Header = new LicenseManagerHeader {
                            IsFromMaster = true,
                            RequestTimeUtc = requestTimeUtc,
                            StatusDescription = new OutputState {Message = LOGS_ONLY_STATUS_DESCRIPTION_MSG, Key = OutputStateKey.UnsupportedLicenseServerVersion},
                            Status = LicenseManagerStatus.FileNotUpdated,
                        },
                        IgnoreAnalysis = false,
                        Features = new List<ILicenseManagerFeature> { 
                            new LicenseManagerFeature { 
                                Name = "LogsOnly"
                            } 
                        },
                        IsDefault = false,
                        Vendors = new List<IVendorDetails>()
                    };

                    // Use the first zeroAction date for the RecentSuccessfulQueryDateUTC time. This is the
                    // real that is associated with the earliest action. Note that the zero actions did come
                    // from the output of the most recent execution request from BravaTiaAgent to SeltaNo, but the
                    // data in the output (the zero actions) are from an earlier time then requestTimeUtc
                    var firstActionPeriodUtc = (from a in zeroActions select a.ActionTimeUtc).OrderBy( at => at).First();
                    
                    bool updateDbFlag = false;
                    // With no prior successful query (null or MinValue), the batch is accepted and
                    // RecentSuccessful is seeded from its earliest action. Otherwise the whole
                    // batch is rejected if any action predates RecentSuccessful. For example, with
                    // RecentSuccessful at 10:00 and actions at 09:55 and 10:05, 09:55 < 10:00, so
                    // nothing is written.
                    if (null == _configServer.RecentSuccessfulQueryDateUTC || DateTime.MinValue >= _configServer.RecentSuccessfulQueryDateUTC) {
                        _configServer.RecentSuccessfulQueryDateUTC = firstActionPeriodUtc;
                        _lmLogger.DebugFormatEx($"RecentSuccessful is null, setting earliest action date {_configServer.RecentSuccessfulQueryDateUTC} as RecentSuccessful");
                        updateDbFlag = true;
                    } else { 
                        if (firstActionPeriodUtc < _configServer.RecentSuccessfulQueryDateUTC) {
                            _lmLogger.WarnFormatEx($"Message rejected since first log action time is before RecentSuccessful. requestTimeUtc:{requestTimeUtc}, RecentSuccessful Utc:{_configServer.RecentSuccessfulQueryDateUTC}, First Action Date Utc:{firstActionPeriodUtc} ");
                        } else
                            updateDbFlag = true;
                    }
                    // The header's RequestTimeUtc was set from requestTimeUtc above, so the cast
                    // always sees a value.
                    if (updateDbFlag) UpdateDataBase(analysis, (DateTime)analysis.Header.RequestTimeUtc, analysisResult);
                    else _lmLogger.InfoFormatEx($"UpdateDataBase will not be called for RequestTimeUtc:{analysis.Header.RequestTimeUtc} ");
                } else {
                    _lmLogger.WarnFormatEx($"There are no actions at LogsOnly message from requestTimeUtc: {requestTimeUtc}.");
                }
            }
            else
            {
                _lmLogger.Info($@"Not licensed for License Managers monitoring. Collected data will be ignored");
            }
            OnRequestEnd();
            _lmLogger.DebugFormat("END -------- process logsOnly data from {0}@{1}, at bravatia server UTC:{2} logs data time server local time:{3}", logsOnlyData.Port, logsOnlyData.Host, DateTime.UtcNow, logsOnlyData.RequestTimeServerLocal);
            return res;
        }


        /// <summary>
        /// ignoreLMSampling lets the caller suppress the timer even when server-side sampling is
        /// configured.
        /// </summary>
        internal void Start(bool ignoreLMSampling)
        {
            _shouldStop = false;

            if (!ignoreLMSampling && _configServer.ServerSideSampling == '1')
            {
                _lmLogger.InfoFormat("Server [{0}/{1}] is configure to remotely query license manager. Starting timer. Sampling rate: {2} seconds", _configServer.ID, _configServer.Description, _configServer.SampleRate);
                StartTimer();
            }


            // A license files handler exists only for servers that host license files.
            if (_configServer.HasLicenseFile == '1') {
                _licenseHandler = new LicenseFilesHandler(this, _customerName);
            }

            State = LMHandlerState.Ready;
            // Raised after State becomes Ready, so subscribers already see the Ready state.
            HandlerReady?.Invoke();
            _lmLogger.Info(string.Format("Server [{0}/{1}] is ready", _configServer.ID, _configServer.Description));
        }

        //When hasLicenseFile status is modified, we first need to close all licenses, when not uses license files.
        private void CloseAllLicenses(ISession session, char previousHasLicenseFileConfig, DateTime closeTimeUtc)
        {
            // Temporarily puts back the previous HasLicenseFile value so LicensesHandler closes
            // licenses under the old mode, then restores the current value.
            var laterHasLicenseFileConfig = _configServer.HasLicenseFile;

            _configServer.HasLicenseFile = previousHasLicenseFileConfig;
            LicensesHandler.Create(this, _customerName).CloseAllLicenses(closeTimeUtc);
            _configServer.HasLicenseFile = laterHasLicenseFileConfig;
        }

        /// <summary>
        /// The name must be one that the hierarchy's LevelMap knows, such as the string form of
        /// LoggingLevel.Full that the constructor uses.
        /// </summary>
        public void SetLogLevel(string levelName)
        {
            Logger l = (Logger)(_lmLogger.Logger);
            l.Level = l.Hierarchy.LevelMap[levelName];
        }

        public string GetLogLevel()
        {
            return ((Logger)(_lmLogger.Logger)).Level.Name;
        }

        /// <summary>
        /// Any previously stored token source is canceled and dropped. The new source is kept only
        /// when the level is Full; for any other level the field ends up null.
        /// </summary>
        public void SetLogLevel(LoggingLevel level, bool updateMaxFullLogTime, DateTime? maxFullLogTime, CancellationTokenSource tokenSource)
        {
            SetLogLevel(level.ToString());
            if (updateMaxFullLogTime)
            {
                LicenseServerRepository repository = new LicenseServerRepository(this._customerName);
                // Persists the expiry (or null) for this server ID, so a restarted handler's
                // constructor sees the same full-logging window.
                repository.UpdateMaxFullLogTime(this._configServer.ID, maxFullLogTime);
            }

            if (this._logLevelCancellationTokenSource != null)
            {
                CancellationToken token = this._logLevelCancellationTokenSource.Token;
                if (this._logLevelCancellationTokenSource.Token.CanBeCanceled)
                {
                    this._logLevelCancellationTokenSource.Cancel();
                    this._logLevelCancellationTokenSource = null;
                }
            }

            _logLevelCancellationTokenSource = (level == LoggingLevel.Full) ? tokenSource : null;
        }

        /// <summary>
        /// Additivity off keeps lines out of the root appenders. The level comes from the
        /// per-server override when one exists, otherwise from the shared default.
        /// </summary>
        private void AddAppender(ILog log, IAppender appender)
        {
            var l = (Logger)(log.Logger);
            l.Additivity = false;
            l.AddAppender(appender);

            string logLevel = _lmDefaultLogLevel;
            if (_lmLogLevelsDictionary.ContainsKey(_configServer.ID)) {
                logLevel = _lmLogLevelsDictionary[_configServer.ID];
            }
            l.Level = l.Hierarchy.LevelMap[logLevel];
            
        }

        private void ClearAppenders(ILog log)
        {
            var l = (Logger)(log.Logger);
            l.RemoveAllAppenders();
        }

        /// <summary>
        /// Rolls by size, using the template appender's maximum file size and backup count.
        /// </summary>
        private IAppender CreateFileAppender(string name, string fileName)
        {
            var fileAppender = new RollingFileAppender()
            {
                Name = name,
                File = fileName,  
                AppendToFile = true,

                MaxFileSize = _lmAppenderTemplate.MaxFileSize,
                MaxSizeRollBackups = _lmAppenderTemplate.MaxSizeRollBackups,

                RollingStyle = RollingFileAppender.RollingMode.Size
            };

            var pattern = new PatternLayout();
            // Reads the Stage and thread-id context properties. The timer handler sets the thread
            // id for its thread.
            pattern.ConversionPattern = $"%-5p %date %property{{Stage}}: [threadName:[%thread] threadId:[%property{{{LicenseManagerPlugin.THREAD_ID_PROPERTY}}}]] %-10M - %message%newline";
            // The header records the server's configuration at the top of each file. Argument {0}
            // is the template's header and {4} is the newline that ends the line.
            pattern.Header = string.Format("{0} BravaTia Server version:{8} ServerId:{1}, Server Description:{2}, LmType:{3}, IsTriad:{5}, HasLicenseFile:{6}, TimeZone:{7} =================================={4}",
                _lmAppenderTemplate.Layout != null ? _lmAppenderTemplate.Layout.Header : "",
                _configServer.ID, _configServer.Description, _configServer.LmType, Environment.NewLine, 
                _configServer.IsTriad, _configServer.HasLicenseFile, _configServer.TimeZone, BravaTia_Services.JalderenVer);
            pattern.Footer = _lmAppenderTemplate.Layout != null ? _lmAppenderTemplate.Layout.Footer : "";
            // Both the layout and the appender must have ActivateOptions called before use, or
            // log4net ignores the settings assigned above.
            pattern.ActivateOptions();

            fileAppender.Layout = pattern;
            fileAppender.ActivateOptions();
            return fileAppender;
        }

        /// <summary>
        /// The server-id context property is set, and SetLogger called, before Init. Anything the
        /// plugin logs during Init is then tagged and written to this server's file.
        /// </summary>
        private void InitPlugin(ILicenseManagerPlugin plugin, AdditionalParams additionalParams)
        {
            _lmPlugin = plugin;
            ILicenseServerBase config = _configServer.ServerBase;

            log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] = LicenseManagerPlugin.GenerateLoggerID(_customerName, config.ID);
            _lmPlugin.SetLogger(_lmLogger);
            _lmPlugin.Init(config, additionalParams);
        }

        public LicenseServer ConfigServer => _configServer;

        public bool UpdateServerSideSamplingOnStatusUpdate { get; set; }

        /// <summary>
        /// Defaults lazily to the handler of the first configured host.
        /// </summary>
        internal PortHandler MasterPortHandler
        {
            get
            {
                if (_masterPortHandler == null) {
                    LMHost lmHost = _configServer.LMHosts[0];
                    _masterPortHandler = GetPortHandler(lmHost.Hostname, lmHost.Port.ToString());
                    _lmLogger.InfoFormat("Setting initial master PortHandler: {0}", _masterPortHandler);
                }

                return _masterPortHandler;
            }
            set { _masterPortHandler = value; }
        }

        internal ILicenseManagerPlugin Plugin => _lmPlugin;
        public LMHandlerState State { get; private set; }

        /// <summary>
        /// Does nothing if the timer is already running. Unmanaged server types never get a timer.
        /// </summary>
        public void StartTimer()
        {

            if (_lmReaderTimer != null && _lmReaderTimer.Enabled)
            {
                _lmLogger.DebugFormat("Timer for LMHandler: [{0}] already enabled. Ignoring", _configServer.Description);
                return;
            }

            if (_configServer.LmType != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
            {
                _lmLogger.Debug($@"Starting timer on LMHandler for: {_configServer.Description}");

                if (_lmReaderTimer == null)
                    _lmReaderTimer = new System.Timers.Timer(10); //First execution in 10 ms

                _lmReaderTimer.Enabled = false;
                // The handler is removed before it is added, so repeated calls attach it only
                // once.
                _lmReaderTimer.Elapsed -= new System.Timers.ElapsedEventHandler(LMreaderTimer_Elapsed);
                _lmReaderTimer.Elapsed += new System.Timers.ElapsedEventHandler(LMreaderTimer_Elapsed);
                _lmReaderTimer.Enabled = true;
                _lmReaderTimer.Start();
            }
        }

    /// <summary>
    /// System.Timers raises Elapsed on pool threads, so ticks can overlap.
    /// </summary>
    private void LMreaderTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] = LicenseManagerPlugin.GenerateLoggerID(_customerName, ConfigServer.ID);

        // CompareExchange sets 1 only if the value is 0, so exactly one thread enters. The timer
        // is stopped during ReadLM, so the next tick comes SampleRate after ReadLM ends. For
        // example, with SampleRate 60 and a 15-second read, ticks start about 75 seconds apart.
        if (0 == Interlocked.CompareExchange(ref _synchPoint, 1, 0))      // first thread to get here?
        {
            _lmReaderTimer.Stop();
            Thread current = Thread.CurrentThread;
            // Named only once, because a pool thread keeps its name across ticks.
            if (current.Name == null)
                current.Name = "LMreaderTimer_" + _configServer.Description;
            log4net.ThreadContext.Properties[LicenseManagerPlugin.THREAD_ID_PROPERTY] = current.ManagedThreadId;

            if (!_shouldStop)
            {
                ReadLM();

                if (!_shouldStop)
                {
                    _lmReaderTimer.Start();
                }
                else
                {
                    _lmLogger.Debug("LMhandler requested to stop. Timer not reenabled");
                }
            }
            else
            {
                _lmLogger.Debug("LMhandler requested to stop. Not reading LM");
            }

            // The flag is cleared only after the decision to restart the timer; a tick raised
            // by that restart while this pass still holds it returns without touching the timer.
            _synchPoint = 0;
        }
        else
        {
            _lmLogger.Debug("second thread !!");
            // let the first thread run this code path while this thread returns
        }

        // Runs on every tick, including skipped ones. The first tick changes the interval from 10
        // ms to SampleRate*1000; for example, 30 seconds becomes 30000 ms.
        if (_lmReaderTimer.Interval != _configServer.SampleRate * 1000)
        {
            try
            {
                _lmLogger.DebugFormat("Updating sampling rate to: {0} seconds", _configServer.SampleRate);
                _lmReaderTimer.Interval = _configServer.SampleRate * 1000;
            }
            catch (ObjectDisposedException)
            {
                //This exception sometimes happens
            }
        }
    }
        /// <summary>
        /// The host name is compared case-insensitively and the port exactly. Returns null for a
        /// host that is not configured; SingleOrDefault throws if two configured entries match.
        /// </summary>
        private PortHandler GetOrAddPortHandler(string host, int port) {
            var lmHost = _configServer.LMHosts.Where(h => h.Hostname.Equals(host, StringComparison.OrdinalIgnoreCase) ).Where(h=> h.Port==port).SingleOrDefault();

            if (lmHost == null) {
                _lmLogger.ErrorFormat("Requested LM: {0}@{1} is not configured to be handled by this LMHandler",port, host);
                return null;
            }

            return GetOrAddPortHandler(lmHost);

        }

        private PortHandler GetOrAddPortHandler(LMHost lmHost) {
            var hostKey = MakeKey(lmHost.Hostname, lmHost.Port);
            PortHandler ph;
            // TryGetValue avoids building a new PortHandler on every lookup. If two threads miss
            // at once, GetOrAdd keeps only one handler, and the instance built by the other thread
            // is discarded.
            if (!_portHandlers.TryGetValue(hostKey, out ph)) {
                ph = _portHandlers.GetOrAdd(hostKey, new PortHandler(this,_customerName, lmHost));
            }
            return ph;
        }

        /// <summary>
        /// A port string that is not numeric is logged and yields null, so no handler is created.
        /// </summary>
        private PortHandler GetOrAddPortHandler(string host, string port) {
            int portNumber=0;
            if (!int.TryParse(port, out portNumber)) {
                _lmLogger.ErrorFormat("Port: {0} is not a valid port number", port);
                return null;
            }
            return GetOrAddPortHandler(host, portNumber);

        }
    }
}
