/*
 * Defines the base plug-in that joins a configuration, an analyzer and a commander. It also
 * defines the initiator that creates plug-ins and their server type, and a per-thread logger
 * registry. The LicenseManagerPlugin constructor builds the three parts through abstract factory
 * methods and seeds the config from the server type's config items. Init then sets them up in a
 * fixed order: the config first, then the analyzer and the commander, which both receive that
 * config, and last the type-specific hook. SetLogger stores a logger and registers it in
 * PluginLogger under the ServerId value in log4net's thread context, and PluginLogger.Instance
 * looks a logger up by that same value.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using log4net;

namespace BravaTia.LicenseManager.Plugin
{
    /// <summary>
    /// Describes what a plug-in reports about feature usage: whether statistics are supported, at
    /// which key level, and whether resource counts per feature are reported.
    /// </summary>
    public class FeatureStatisticSupport
    {
        private bool _isSupported;
        private FeatureLevelKeyType _type = FeatureLevelKeyType.SpecificPool;

        /// <summary>
        /// Statistics support defaults to on and resource counts to off;
        /// IsFeatureUsageStatisticsSupported can still be changed later, while the key type is
        /// fixed once constructed.
        /// </summary>
        public FeatureStatisticSupport(FeatureLevelKeyType type, bool isSupported = true, bool featureResourceCountSupport = false)
        {
            _isSupported = isSupported;
            _type = type;
            FeatureResourceCountSupport = featureResourceCountSupport;
        }

        /// <summary>
        /// The plug-in reports resource counts per feature.
        /// </summary>
        public bool FeatureResourceCountSupport { get; }

        public bool IsFeatureUsageStatisticsSupported
        {
            set { _isSupported = value; }
            get { return _isSupported; }
        }

        public FeatureLevelKeyType FeatureLevelKeyType
        {
            get { return _type; }
        }
    }

    public abstract class LicenseManagerPlugin : ILicenseManagerPlugin
    {
        private ILicenseManagerConfig _config;
        private ILicenseManagerAnalyzer _analyzer;
        private ILicenseManagerCommander _commander;
        protected ILog _logger;
        /// <summary>
        /// Key under which the server id is stored in log4net's ThreadContext.Properties;
        /// PluginLogger reads it to choose the logger for the current thread.
        /// </summary>
        public static string SERVER_ID_PROPERTY = "ServerId";
        public static string THREAD_ID_PROPERTY = "ThreadId";

        /// <summary>
        /// These factories are called from the base constructor, so an override runs before the
        /// derived constructor body and must not rely on fields assigned there.
        /// </summary>
        protected abstract LicenseManagerCommander CreateLicenseManagerCommander();

        protected abstract LicenseManagerAnalyzer CreateLicenseManagerAnalyzer();

        protected abstract LicenseManagerConfig CreateLicenseManagerConfig();

        public abstract FeatureStatisticSupport FeatureUsageStatisticsSupport { get; }

        /// <summary>
        /// The created config must derive from LicenseManagerConfig, because TypeName is set
        /// through that cast; the analyzer and commander are only created here and get the config
        /// later in Init.
        /// </summary>
        public LicenseManagerPlugin(LicenseServerType _type)
        {
            _config = CreateLicenseManagerConfig();
            ((LicenseManagerConfig)_config).TypeName = _type.TypeName;
            _config.Init(_type.ConfigItems);

            _analyzer = CreateLicenseManagerAnalyzer();
 
            _commander = CreateLicenseManagerCommander();
        }

        public ILicenseManagerConfig Config
        {
            get { return _config; }
        }

        public ILicenseManagerCommander Executer
        {
            get { return _commander; }
        }

        public ILicenseManagerAnalyzer Analyzer
        {
            get { return _analyzer; }
        }

        /// <summary>
        /// Nothing is rethrown: a null server or a failure in any step is only logged, so if e.g.
        /// the analyzer throws, the commander is never given the config.
        /// </summary>
        public void Init(ILicenseServerBase serverBase, AdditionalParams additionalParams)
        {
            if (serverBase != null)
            {
                try
                {
                    // The config is filled from the server first because the analyzer and
                    // commander both read it.
                    _config.Init(serverBase);
                    _analyzer.Init(_config, additionalParams);
                    _commander.Init(_config);
                    InitByLMType();
                }
                catch (Exception e)
                {
                    // Without SetLogger (e.g. the configuration tool's test run) the plug-in logger is used.
                    (_logger ?? PluginLogger.Instance()).Error(string.Format("Failed to init plugin for server: {0}", serverBase.Description), e);
                }
            }
            else
            {
                (_logger ?? PluginLogger.Instance()).Error("Can't init plugin with NULL server");
            }
        }

        /// <summary>
        /// Runs last in Init, after config, analyzer and commander are set up; empty by default.
        /// </summary>
        protected virtual void InitByLMType()
        {
        }

        /// <summary>
        /// The caller must have set the ServerId thread property, since PluginLogger.AddLogger keys
        /// the logger by it and keeps only the first logger for an id.
        /// </summary>
        public void SetLogger(ILog lmLogger)
        {
            _logger = lmLogger;
            PluginLogger.AddLogger(lmLogger);
        }

        /// <summary>
        /// Builds the key format PluginLogger uses, e.g. "site" and 7 give "site_7".
        /// </summary>
        public static string GenerateLoggerID(string customerName, int serverId)
        {
            return string.Format("{0}_{1}", customerName, serverId);
        }
    }

    public abstract class PluginInitiator : IPluginInitiator
    {
        protected LicenseServerType _type;
        protected ILog _logger;

        protected abstract LicenseServerTypeConfigControl CreateTypeConfigControlImpl();
        protected abstract LicenseServerType CreateLicenseServerTypeImpl();
        protected abstract ILicenseManagerPlugin CreatePluginImpl();

        /// <summary>
        /// GetType returns the runtime type, so the logger is named after the concrete subclass.
        /// </summary>
        public PluginInitiator()
        {
            _logger = LogManager.GetLogger(GetType());
        } 

        public ILicenseManagerPlugin CreatePlugin()
        {
            return CreatePluginImpl();
        }

        /// <summary>
        /// Created on first read and given its default config items once; later reads return the
        /// same instance.
        /// </summary>
        public ILicenseServerType LicenseManagerType
        {
            get
            {
                if (_type == null)
                {
                    _type = CreateLicenseServerTypeImpl();
                    _type.InitDefaultConfigItems();
                }
                return _type;
            }
        }

        /// <summary>
        /// Any exception from the subclass factory is swallowed and null is returned, so callers
        /// must handle a null control.
        /// </summary>
        public LicenseServerTypeConfigControl CreateTypeConfigControl()
        {
            LicenseServerTypeConfigControl control = null;
            try
            {
                control = CreateTypeConfigControlImpl();
            }
            catch (Exception)
            {
            }
            return control;
        }
    }

    /// <summary>
    /// The dictionary is static and shared by all threads, and starts with one default entry under
    /// "none_0".
    /// </summary>
    public class PluginLogger
    {
        private static string defaultLoggerId = LicenseManagerPlugin.GenerateLoggerID("none", 0);
        private static Dictionary<string, ILog> _pluginLoggers = new Dictionary<string, ILog>()
        {
            {defaultLoggerId, LogManager.GetLogger("PluginLogger")}
        };

        public static ILog Instance()
        {
            // A thread with no ServerId is given the default id, so the lookup finds the
            // "PluginLogger" entry; an id never registered through AddLogger makes the dictionary
            // lookup throw KeyNotFoundException.
            if (log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] == null)
            {
                log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] = defaultLoggerId;
            }
            return _pluginLoggers[(string) log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY]];
        }

        public static void AddLogger(ILog lmLogger)
        {
            // Later calls with an id that is already present are ignored, so the first logger
            // registered for a server id stays in use.
            if (!_pluginLoggers.ContainsKey((string) log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY]))
            {
                _pluginLoggers.Add((string) log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY], lmLogger);
            }
        }
    }
}
