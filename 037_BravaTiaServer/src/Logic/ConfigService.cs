/*
 * Keeps an in-memory, case-insensitive map of configuration rows for one customer and serves typed
 * reads and change-tracking writes over it. The constructor and LoadList fill the map from
 * IConfigRepository; reads come only from the map, while SetValue and AddConfig update the map and
 * push the change to the repository. Typed getters share GetTyped, which falls back to a caller
 * default when a name is missing or its text does not parse. SetValue cannot create names; new
 * rows enter only through AddConfig or a reload.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BravaTia.Server.Logic
{
    public sealed class ConfigService
    {
        /// <summary>
        /// Names of configuration rows; lookups ignore case, so "USE_ACL" finds the same row as
        /// UseAcl.
        /// </summary>
        public const string AllowCreatingProjectsInAgent = "allow_creating_projects_in_agent";
        public const string AgentListenerPort = "agent_listener_port";
        public const string AgentHideExit = "agent_hide_exit";
        public const string AgentHideConfiguration = "agent_hide_configuration";
        public const string AgentHideServerStatusQuery = "agent_hide_server_status_query";
        public const string AgentHideSetArcGisLevel = "agent_hide_set_arcgis_level";
        public const string AgentKeepAliveMessageInterval = "agent_keepalive_message_interval";
        public const string AgentHideProjectsContextMenu = "agent_hide_projects_context_menu";
        public const string AgentListenerSecure = "agent_listener_secure";
        public const string AgentListenerThreads = "agent_listener_threads";
        public const string AgentTokenInquiryIntervalSec = "agent_token_inquiry_interval_sec";
        public const string AgentTokenAgeSec = "agent_token_age_sec";
        public const string ShutIdleSessions = "shut_idle_sessions";
        public const string ShutdownDuration = "shutdown_duration";
        public const string ShowProjectUiAtLicenseStartup = "show_project_ui_at_license_startup";
        public const string ShowProjectUiPeriodically = "show_project_ui_periodically";
        public const string MinimumProjectLifetimeInMinutes = "minimum_project_lifetime_in_minutes";
        public const string ProjectUiPopupIntervalInMinutes = "project_ui_poppup_interval_in_minutes";
        public const string ProjectUiFadingTimeInSeconds = "project_ui_fading_time_in_seconds";
        public const string ProjectsAddUnknownProjects = "projects_add_unknown_projects";
        public const string ProjectsUseBravaTiaImplementation = "projects_use_bravatia_implementation";
        public const string ProjectsEnvironmentVarName = "projects_environment_var_name";
        public const string ProjectsShowUnassigned = "project_show_unassigned";
        public const string ProjectSettingsLastUpdate = "project_settings_last_update";
        public const string ProcessFeaturesLastUpdate = "process_features_last_update";
        public const string UseProjectSelectToolAtAgent = "use_project_select_tool_at_agent";
        public const string UseTrustedAuthentication = "use_trusted_authentication";
        public const string UseAcl = "use_acl";
        public const string TrustedDomains = "trusted_domains";
        /// <summary>
        /// A character rather than a row name: it separates entries inside the trusted_domains
        /// value.
        /// </summary>
        public const char TrustedDomainsSeparator = ';';
        public const string EnableGuestAccount = "enable_guest_account";
        public const string UseDefaultTimeZone = "use_default_timezone";
        public const string DefaultTimeZone = "default_timezone";
        public const string ServerCheckForUpdates = "server_check_for_updates";
        public const string SendPerformanceImprovement = "send_performance_improvement";
        public const string SendLicenseViolations = "send_license_violations";
        public const string SendUsabilityReport = "send_usability_report";
        public const string EasyAdminSessionLifeTime = "easyadmin_session_lifetime";
        public const string SendEmailAlerts = "send_email_alerts";
        public const string EmailServer = "email_server";
        public const string EmailPort = "email_port";
        public const string EmailForm = "email_from";
        public const string EmailUser = "email_user";
        public const string EmailPassword = "email_password";
        public const string EmailRecipient = "email_recipient";
        public const string EmailUseSSL = "email_useSSL";
        public const string MaxFullLoggingTime = "max_full_logging_time";
        public const string LastLoggingLevel = "last_logging_level";
        public const string LastLMLoggingLevel = "last_lm_logging_level";
        public const string MaxLDAPLoggingTime = "max_LDAP_logging_time";
        public const string FirstDayOfWeek = "first_day_of_week";
        public const string StrongPassword = "strong_password";
        public const string MaxPasswordAge = "max_password_age_months";
        public const string PasswordHistoryLength = "password_history_length";
        public const string AllowedLoginFailures = "max_allowed_login_failures";
        public const string EmailSettingsTested = "email_settings_tested";
        public const string SendSecurityAlerts = "email_security_alerts";

        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConfigService));

        public ConfigService(string customerName, IConfigRepository configRepository)
        {
            if (configRepository == null)
                throw new ArgumentNullException(nameof(configRepository));
            this.CustomerName = customerName;
            this.ConfigRepository = configRepository;
            // Loaded once here; rows added to the repository by other means stay invisible until
            // LoadList runs.
            this.Items = GetList(configRepository);
        }

        public string CustomerName { get; }

        private IConfigRepository ConfigRepository { get; }

        /// <summary>
        /// Replaced as a whole by LoadList rather than modified in place.
        /// </summary>
        private Dictionary<string, Config> Items { get; set; }

        public void LoadList()
        {
            this.Items = GetList(this.ConfigRepository);
        }

        public bool SetValue(string configName, bool boolValue)
        {
            // Invariant formatting writes "True" or "1234" regardless of culture, which the
            // matching getters parse back.
            var stringValue = boolValue.ToString(CultureInfo.InvariantCulture);
            return SetValue(configName, stringValue);
        }

        public bool SetValue(string configName, int intValue)
        {
            var stringValue = intValue.ToString(CultureInfo.InvariantCulture);
            return SetValue(configName, stringValue);
        }

        public bool SetValue(string configName, DateTime datatimeValue)
        {
            // Invariant culture gives "MM/dd/yyyy HH:mm:ss", which GetDateTime reads back with its
            // default invariant provider.
            var stringValue = datatimeValue.ToString(CultureInfo.InvariantCulture);
            return SetValue(configName, stringValue);
        }

        /// <summary>
        /// Returns true only when the name exists, the text differs from the cached value and the
        /// repository update does not throw; an equal value, unknown name or failure gives false.
        /// The optional session is handed to the repository's Update.
        /// </summary>
        public bool SetValue(string name, string value, ISession session = null)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            Config configItem;
            if (Items.TryGetValue(name, out configItem) && configItem != null)
            {
                try
                {
                    // Ordinal string comparison, so "true" and "True" count as different values
                    // and cause a write.
                    if (configItem.ConfigVal != value)
                    {
                        configItem.ConfigVal = value;
                        ConfigRepository.Update(configItem, session);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Update errors are logged and swallowed; the caller sees only false.
                    _logger.ErrorFormatEx($"Error updating configuration: {name} to: {value}", ex);
                }
            }
            else
            {
                _logger.ErrorFormatEx($"Can't find configuration name: {name}", null);
            }
            return false;
        }

        public void AddConfig(Config config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // An existing name is updated through SetValue; only an unknown name is added.
            if (Items.ContainsKey(config.ConfigName))
            {
                SetValue(config.ConfigName, config.ConfigVal);
            }
            else
            {
                //the name wasn't found, so the config is added
                this.ConfigRepository.Add(config);
                // Caching the added object lets later reads and SetValue calls find it without a
                // reload.
                this.Items[config.ConfigName] = config;
            }
        }

        public ICollection<Config> GetAll()
        {
            // Returns the live values view of the current dictionary; after LoadList it still
            // shows the dictionary that was replaced.
            return Items.Values;
        }

        public Config GetConfig(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // A missing name logs two errors, one per check here, and returns null.
            if (!Items.TryGetValue(name, out Config configItem))
            {
                _logger.ErrorFormatEx($"KeyNotFoundException - Can't find config key: {name} in _configList ", null);
            }
            if (configItem == null)
                _logger.ErrorFormatEx($"Can't find configuration value for: {name}", null);
            return configItem;
        }

        public ICollection<Config> GetConfigByCategory(ConfigurationCategory category)
        {
            // Returns a new list, so later changes to the map do not affect it.
            return this.Items.Values.Where(item => item.ConfigCategory == category).ToList();
        }

        public ICollection<Config> GetConfigByCategories(params ConfigurationCategory[] categories)
        {
            // Zero categories give an empty result without scanning the map.
            if (categories.Length == 0)
            {
                return Array.Empty<Config>();
            }
            // A set keeps each membership check constant time however many categories are passed.
            var categoriesMap = categories.ToHashSet();
            return this.Items.Values.Where(item => categoriesMap.Contains(item.ConfigCategory)).ToList();
        }

        public string Get(string name)
        {
            // Null when the name is unknown.
            return GetConfig(name)?.ConfigVal;
        }

        /// <summary>
        /// Missing or unparsable values give -1 unless another default is passed; "42" gives 42.
        /// </summary>
        public int GetInt(string name, int defaultValue = -1)
        {
            return GetTyped(name, int.TryParse, defaultValue);
        }

        public bool GetBool(string name, bool defaultValue = false)
        {
            // bool.TryParse ignores case and surrounding spaces, so "true", " TRUE " and the
            // "True" written by SetValue all give true.
            return GetTyped(name, bool.TryParse, defaultValue);
        }

        public TimeSpan GetTimeSpan(string name, TimeSpan defaultValue = default)
        {
            // Parsed with the current culture; "00:05:00" gives five minutes.
            return GetTyped(name, TimeSpan.TryParse, defaultValue);
        }

        public double GetDouble(string name, double defaultValue = 0.0)
        {
            // Invariant culture with NumberStyles.Number accepts group separators, so "1,234.5"
            // gives 1234.5.
            return GetTyped<double>(name, (string configValue, out double value) => double.TryParse(configValue, NumberStyles.Number, CultureInfo.InvariantCulture, out value), defaultValue);
        }

        public TEnum GetEnum<TEnum>(string name, TEnum defaultValue = default) where TEnum : struct
        {
            // Accepts a member name or its numeric value, matched case-sensitively.
            return GetTyped<TEnum>(name, (string configValue, out TEnum value) => Enum.TryParse<TEnum>(configValue, out value), defaultValue);
        }

        /// <summary>
        /// Does not go through GetTyped because parsing needs a format provider; a null provider
        /// means invariant culture.
        /// </summary>
        public DateTime? GetDateTime(string name, DateTime? defaultValue = default, IFormatProvider formatProvider = null)
        {
            var configItem = this.GetConfig(name);
            if (configItem is null
                || !DateTime.TryParse(configItem.ConfigVal, formatProvider ?? CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
            {
                return defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Returns a Dictionary of the name/value pairs for the specified names
        /// </summary>
        public Dictionary<string, string> GetValues(IEnumerable<string> names)
        {
            if (names == null)
                throw new ArgumentNullException(nameof(names));
            var result = new Dictionary<string, string>();
            foreach (var name in names)
            {
                // Passing the same name twice makes Add throw; "A" and "a" both succeed because
                // the result dictionary compares ordinally while the lookup ignores case.
                if (this.Items.TryGetValue(name, out Config configItem))
                {
                    result.Add(name, configItem.ConfigVal);
                }
                else
                {
                    // Unknown names are left out of the result and logged at debug level only.
                    _logger.DebugFormatEx($"No config item '{name}' found in DB, Skip get Value operation", null);
                }
            }
            return result;
        }

        public bool Contains(string name)
        {
            return this.Items.ContainsKey(name);
        }

        /// <summary>
        /// Matches the shape of the framework TryParse methods, so int.TryParse and the like can be
        /// passed directly.
        /// </summary>
        private delegate bool TryParseFunc<T>(string stringValue, out T value);

        private T GetTyped<T>(string name, TryParseFunc<T> tryParse, T defaultValue = default)
        {
            if (tryParse == null)
                throw new ArgumentNullException(nameof(tryParse));
            var configItem = this.GetConfig(name);
            // GetConfig already logs a missing name; a parse failure returns the default without
            // logging.
            if (configItem is null || !tryParse(configItem.ConfigVal, out T value))
            {
                return defaultValue;
            }
            return value;
        }

        private static Dictionary<string, Config> GetList(IConfigRepository repository)
        {
            if (repository == null)
                throw new ArgumentNullException(nameof(repository));
            // Keys ignore case, so two rows whose names differ only in case make ToDictionary
            // throw.
            return repository.GetAll().ToDictionary(item => item.ConfigName, StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
