/*
 * Exposes the server's application-scoped configuration as typed, read-only properties over
 * ApplicationSettingsBase. One synchronized instance is built when the type is first used and
 * handed out through Default, so every reader shares one settings store. Each getter looks up its
 * key by the exact property name through the base indexer and casts the boxed value to the
 * declared type. When the config file lacks a key, the text in DefaultSettingValueAttribute is
 * converted instead. The keys fall into logging and licence paths, feature flags, a database-kind
 * selector, and one block of connection values per database engine.
 */
namespace BravaTia.Server.Properties {
    
    /// <summary>
    /// applicationSettings section "BravaTia.Server.Properties.Settings" of SeltaNo.exe.config (the
    /// installer, the configuration tool and the DB upgrade tool read the same keys). mysql_database is
    /// the server host and mysql_datasource the database name.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the new instance so that reads from several threads go through one
        /// lock; the wrapper is created once during static initialization, before Default can be
        /// read.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Returns the same shared wrapper on every call; with no setter, callers cannot replace
        /// the instance, so every reader sees one loaded configuration.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application scope makes each value read-only at run time, which is why only getters
        /// exist. The indexer key must match the property name exactly, because an unknown key
        /// makes the indexer throw instead of returning null.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("log4net.config")]
        public string logger_config_file {
            get {
                return ((string)(this["logger_config_file"]));
            }
        }
        
        /// <summary>
        /// The default "Logs" is a bare folder name with no root, so it is relative rather than an
        /// absolute location.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Logs")]
        public string startup_logger_folder {
            get {
                return ((string)(this["startup_logger_folder"]));
            }
        }
        
        /// <summary>
        /// Defaults to the bare folder name "License", like startup_logger_folder, rather than a
        /// full path.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("License")]
        public string jalderen_license_files_folder {
            get {
                return ((string)(this["jalderen_license_files_folder"]));
            }
        }
        
        /// <summary>
        /// Holds a file name only, "LicenseServerPlugin.xml" by default, with no folder part.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LicenseServerPlugin.xml")]
        public string LicenseServerPluginConfigFileName {
            get {
                return ((string)(this["LicenseServerPluginConfigFileName"]));
            }
        }
        
        /// <summary>
        /// The empty default means a config without this key yields an empty string here, not null.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string saasManager {
            get {
                return ((string)(this["saasManager"]));
            }
        }
        
        /// <summary>
        /// The attribute text "True" is converted to bool. Because the setting is
        /// application-scoped, the running service cannot write false back through this class; only
        /// an edit of the config file changes it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool first_time_execution {
            get {
                return ((bool)(this["first_time_execution"]));
            }
        }
        
        /// <summary>
        /// Empty by default, so without a configured value this reads as an empty string.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WMExtensions {
            get {
                return ((string)(this["WMExtensions"]));
            }
        }
        
        /// <summary>
        /// Off by default; the text "False" is converted to bool when the value is read.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool enforce_german_privacy_laws {
            get {
                return ((bool)(this["enforce_german_privacy_laws"]));
            }
        }
        
        /// <summary>
        /// Selects the database engine as free text rather than an enum. The default "Firebird"
        /// matches the firebird_* block that follows, and each other engine has its own block of
        /// keys below.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Firebird")]
        public string db_type {
            get {
                return ((string)(this["db_type"]));
            }
        }
        
        /// <summary>
        /// Empty by default, so a Firebird setup must supply the database location in the config
        /// file.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string firebird_database {
            get {
                return ((string)(this["firebird_database"]));
            }
        }
        
        /// <summary>
        /// The only Firebird value with a non-empty default, "SYSDBA"; the password below still
        /// defaults to empty.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SYSDBA")]
        public string firebird_user {
            get {
                return ((string)(this["firebird_user"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string firebird_password {
            get {
                return ((string)(this["firebird_password"]));
            }
        }
        
        /// <summary>
        /// The text "False" converts to bool; a config that omits the key gets false.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool firebird_embedded {
            get {
                return ((bool)(this["firebird_embedded"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string mysql_database {
            get {
                return ((string)(this["mysql_database"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string mysql_datasource {
            get {
                return ((string)(this["mysql_datasource"]));
            }
        }
        
        /// <summary>
        /// Kept as the string "3306" rather than an int, so the value is handed on as text with no
        /// numeric conversion when read, unlike oracle_port below.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3306")]
        public string mysql_port {
            get {
                return ((string)(this["mysql_port"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string mysql_userid {
            get {
                return ((string)(this["mysql_userid"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string mysql_password {
            get {
                return ((string)(this["mysql_password"]));
            }
        }
        
        /// <summary>
        /// The pool limit is also a string, "100" by default, as are the two SQL Server pool sizes
        /// further down.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string mysql_max_pool_size {
            get {
                return ((string)(this["mysql_max_pool_size"]));
            }
        }
        
        /// <summary>
        /// SQL Server Express has only a data source and an attached database file here, with no
        /// user, password or pool-size keys.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlexpress_data_source {
            get {
                return ((string)(this["sqlexpress_data_source"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlexpress_attached_db_file {
            get {
                return ((string)(this["sqlexpress_attached_db_file"]));
            }
        }
        
        /// <summary>
        /// This block has no user or password keys, unlike the sqlserveruser block below, which
        /// adds sqlserveruser_user and sqlserveruser_password to the server and catalog.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlserverwin_data_source {
            get {
                return ((string)(this["sqlserverwin_data_source"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlserverwin_init_catalog {
            get {
                return ((string)(this["sqlserverwin_init_catalog"]));
            }
        }
        
        /// <summary>
        /// Same string default "100" as the MySQL pool size; the value is not converted to a number
        /// when read.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string sqlserverwin_max_pool_size {
            get {
                return ((string)(this["sqlserverwin_max_pool_size"]));
            }
        }
        
        /// <summary>
        /// Starts the second SQL Server block; its server, catalog, user and password all default
        /// to empty, so each must come from the config file.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlserveruser_server {
            get {
                return ((string)(this["sqlserveruser_server"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlserveruser_init_catalog {
            get {
                return ((string)(this["sqlserveruser_init_catalog"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlserveruser_user {
            get {
                return ((string)(this["sqlserveruser_user"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string sqlserveruser_password {
            get {
                return ((string)(this["sqlserveruser_password"]));
            }
        }
        
        /// <summary>
        /// Third pool-size key with the string default "100", read as text like the other two.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string sqlserveruser_max_pool_size {
            get {
                return ((string)(this["sqlserveruser_max_pool_size"]));
            }
        }
        
        /// <summary>
        /// Server and instance for Oracle both default to empty; only the port has a built-in
        /// default.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string oracle_server {
            get {
                return ((string)(this["oracle_server"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string oracle_instance {
            get {
                return ((string)(this["oracle_instance"]));
            }
        }
        
        /// <summary>
        /// The only port typed as int; the attribute text "1521" is converted on read, so the
        /// getter returns a number rather than text.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1521")]
        public int oracle_port {
            get {
                return ((int)(this["oracle_port"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string oracle_user {
            get {
                return ((string)(this["oracle_user"]));
            }
        }
        
        /// <summary>
        /// Defaults to empty, like every other password key in this class.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string oracle_password {
            get {
                return ((string)(this["oracle_password"]));
            }
        }
    }
}
