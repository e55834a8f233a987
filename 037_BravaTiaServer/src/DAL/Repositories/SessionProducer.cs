/*
 * Builds one NHibernate session factory for the shared database, stored under the key "none", and
 * one for each customer database, then hands out sessions from them. The private constructor runs
 * once through the lazy Instance. It reads the database type and calls CreateFactory, which builds
 * every factory through CreateSessionFactoryWithRetry and CreateSessionFactory. Those in turn use
 * GetPersistenceConfig and GetConnectionString to pick a driver and connection string, and
 * ExposeConfiguration to set timeouts and event listeners. All factories sit in one static
 * dictionary guarded by a static lock. OpenSession and OpenStatelessSession read it through
 * GetFactory, and an exception there disposes and drops every factory so the next call rebuilds
 * them.
 */
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;
using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Event;
using NHibernate.Type;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Mappings;
using BravaTia.Server.Logic;
using BravaTia.Server.Properties;
using BravaTia.Server.Utils;
using static BravaTia.Server.BravaTia_Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using Settings = BravaTia.Server.Properties.Settings;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Only one instance exists, reached through Instance, because the constructor is private. All
    /// factory state is static, so every caller shares the same factories.
    /// </summary>
    public class SessionProducer : ISessionProducer
    {
        /// <summary>
        /// In seconds. It is sent to NHibernate as command_timeout and put into MySQL connection
        /// strings as Default Command Timeout. The shared factory is always built with it, and it
        /// is the default timeout for customer factories and OpenSession.
        /// </summary>
        private const int DefaultSqlCommandTimeout = 120;

        /// <summary>
        /// Sent as query.default_cast_length, both on the configuration and in NHibernate's global
        /// properties, only when the database type is Firebird.
        /// </summary>
        private static readonly string FirebirdQueryDefaultCastLength = "1000";

        private static readonly ILog _logger = LogManager.GetLogger(typeof(SessionProducer));

        /// <summary>
        /// Lazy&lt;T&gt; with no mode argument is thread-safe, so the constructor, which builds
        /// every factory, runs only once even when several threads touch Instance first.
        /// </summary>
        private static readonly Lazy<ISessionProducer> _instance = new Lazy<ISessionProducer>(() => new SessionProducer());

        private readonly string _dbType;

        /// <summary>
        /// Prefix for named SQL parameters: ":" for Oracle, "@" for every other type.
        /// </summary>
        private readonly string _paramChar;

        /// <summary>
        /// When true, CreateSessionFactory turns on NHibernate statistics and GetFactory logs open
        /// and close counts on every call.
        /// </summary>
        private readonly bool _logPooling;

        /// <summary>
        /// Keyed by customer name, plus "none" for the shared database. Null means the factories
        /// are not built yet or were dropped after a failure, and GetFactory rebuilds them.
        /// </summary>
        private static Dictionary<string, ISessionFactory> _allSessionFactories;

        /// <summary>
        /// Serialises ReloadSessions, GetFactory, the failure paths of the two Open methods and
        /// both CustomerOfSession overloads over the factory dictionary.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Pool limits read once from the application settings: one set for the shared database and
        /// one for customer databases. Only MySQL connection strings use them.
        /// </summary>
        class ConnectionPoolConfig
        {
            public ConnectionPoolConfig(int noneDbMinPoolSize, int noneDbMaxPoolSize, int noneDbConnectionLifetime, int customerDbMinPoolSize, int customerDbMaxPoolSize, int customerDbConnectionLifetime)
            {
                NoneDbMinPoolSize = noneDbMinPoolSize;
                NoneDbMaxPoolSize = noneDbMaxPoolSize;
                NoneDbConnectionLifetime = noneDbConnectionLifetime;
                CustomerDbMinPoolSize = customerDbMinPoolSize;
                CustomerDbMaxPoolSize = customerDbMaxPoolSize;
                CustomerDbConnectionLifetime = customerDbConnectionLifetime;
            }

            public int NoneDbMinPoolSize { get; }

            public int NoneDbMaxPoolSize { get; }

            public int NoneDbConnectionLifetime { get; }

            public int CustomerDbMinPoolSize { get; }

            public int CustomerDbMaxPoolSize { get; }

            public int CustomerDbConnectionLifetime { get; }
        }

        /// <summary>
        /// Added to every fluent mapping. DateTime and nullable DateTime properties are mapped
        /// through DateTimeNoMsType, and every other property type keeps its default mapping.
        /// </summary>
        public class UtcNoMSConvention : IPropertyConvention
        {
            public void Apply(IPropertyInstance instance)
            {
                var type = instance.Type;
                if (type == typeof(DateTime) || type == typeof(DateTime?))
                {
                    instance.CustomType<DateTimeNoMsType>();
                }
            }
        }

        /// <summary>
        /// The constructor must set _dbType before CreateFactory runs, because the connection
        /// string and driver are chosen from it. CreateFactory catches its own errors, so
        /// construction still succeeds when mapping fails. In that case the dictionary stays null
        /// until GetFactory tries again.
        /// </summary>
        private SessionProducer()
        {
            try
            {
                // A direct cast: a section of another type throws, and a missing section gives
                // null, so reading LogPooling throws. In both cases the catch logs the error and
                // pool logging stays off.
                DebugOptionsSection section = (DebugOptionsSection)ConfigurationManager.GetSection("debugOptionsGroup/debugOptions");
                _logPooling = section.LogPooling.Enabled;
            }
            catch (Exception ex)
            {
                LoggerServiceStartup.Error("Error finding debug options in configuration file", ex);
            }

            _dbType = Settings.Default.db_type;
            // Only Oracle gets ":". Every listed type and any unknown type falls to "@".
            switch (_dbType)
            {
                case "Firebird":
                case "SQLEXPRESS":
                case "SqlServer_WinAuth":
                case "SqlServer_SQLServerAuth":
                case "MySql":
                    _paramChar = "@";
                    break;
                case "Oracle":
                    _paramChar = ":";
                    break;
                default:
                    _paramChar = "@";
                    break;
            }

            CreateFactory(LoggerServiceStartup);
            LoggerServiceStartup.InfoFormatEx($"Preferred database: {_dbType}. DB parameter character: {_paramChar}", null);
        }

        public static ISessionProducer Instance => _instance.Value;

        /// <summary>
        /// newCustomerNames is both input and output: a new name whose factory cannot be built
        /// after all retries is removed from the caller's list. With removeExtraSessions, every
        /// factory except "none" whose key is not in the pruned list is closed, disposed and
        /// removed. Example: factories {none, A, B}, list [B, C], and C fails. The list becomes
        /// [B], A is removed, and the factories are {none, B}. Nothing happens while the dictionary
        /// is null.
        /// </summary>
        public void ReloadSessions(List<string> newCustomerNames, bool removeExtraSessions)
        {
            // The whole reload holds the lock, so GetFactory callers wait. A customer that never
            // connects holds it for at least 30 seconds of retry sleeps.
            lock (locker)
            if (_allSessionFactories != null)
            {
                // Enumerates a copy, because the loop may remove failed names from
                // newCustomerNames.
                foreach (var customerName in newCustomerNames.ToArray())
                {
                    if (!_allSessionFactories.ContainsKey(customerName))
                    {
                        try
                        {
                            // The name stays listed only while its factory is being built. The
                            // finally block removes it on success, on a null result and on an
                            // exception.
                            CustomerMapper.CustomerReloadInProcessList.Add(customerName);

                            var newFactory = CreateSessionFactoryWithRetry(DefaultSqlCommandTimeout, customerName);
                            if (null != newFactory)
                            {
                                _allSessionFactories.Add(customerName, newFactory);
                            }
                            else
                            {
                                newCustomerNames.Remove(customerName);
                            }
                        }
                        finally
                        {
                            CustomerMapper.CustomerReloadInProcessList.Remove(customerName);
                        }
                    }
                }

                if (removeExtraSessions)
                {
                    // Keys are collected first and removed afterwards, because a Dictionary cannot
                    // be changed while it is being enumerated.
                    var factoriesToRemove = new List<string>();

                    foreach (var kvp in _allSessionFactories)
                    {
                        // The shared "none" factory is never removed here, whatever the list
                        // holds.
                        if (kvp.Key != "none" && !newCustomerNames.Contains(kvp.Key))
                        {
                            kvp.Value.Close();
                            kvp.Value.Dispose();
                            factoriesToRemove.Add(kvp.Key);
                        }
                    }

                    foreach (var factoryToRemove in factoriesToRemove)
                    {
                        _allSessionFactories.Remove(factoryToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if the dictionary already exists. The shared factory is built first, and
        /// its failure aborts everything. Then each name in CustomerMapper.CustomerNames is tried,
        /// and a customer that still fails after retries is simply left out. defaultTimeout applies
        /// only to customer factories. The constructor calls this without the lock, and GetFactory
        /// calls it inside the lock.
        /// </summary>
        private void CreateFactory(ILog logger, int defaultTimeout = DefaultSqlCommandTimeout)
        {
            if (_allSessionFactories == null)
            {
                try
                {
                    logger.Debug("CREATE FACTORY");

                    DateTime ctime = DateTime.Now;
                    // Capacity is the customer count plus one for "none".
                    _allSessionFactories = new Dictionary<string, ISessionFactory>(CustomerMapper.CustomerNames != null ? CustomerMapper.CustomerNames.Length + 1 : 1);

                    var factory = this.CreateSessionFactoryWithRetry(DefaultSqlCommandTimeout, null);
                    if (null == factory)
                    {
                        // Without the shared database nothing can work, so this aborts the whole
                        // mapping. The outer catch logs it and clears the dictionary so it is built
                        // again later.
                        throw new ApplicationException("failed to map nhibernate domain in none db");
                    }

                    _allSessionFactories.Add("none", factory);

                    if (CustomerMapper.CustomerNames != null)
                    {
                        foreach (string currCustomerName in CustomerMapper.CustomerNames)
                        {
                            try
                            {
                                CustomerMapper.CustomerReloadInProcessList.Add(currCustomerName);
                                var customerFactory = this.CreateSessionFactoryWithRetry(defaultTimeout, currCustomerName);
                                if (null != customerFactory)
                                {
                                    _allSessionFactories.Add(currCustomerName, customerFactory);
                                }
                            }
                            finally
                            {
                                CustomerMapper.CustomerReloadInProcessList.Remove(currCustomerName);
                            }
                        }
                    }

                    logger.Info("Nhibernate domains were mapped correctly");

                    TimeSpan dt = DateTime.Now.Subtract(ctime);
                    logger.DebugFormatEx($"Mapping time: {dt}", null);
                }
                catch (Exception ex)
                {
                    logger.Fatal("Can't map nhibernate domains", ex);
                    // Closes any factories built before the failure; setting the field to null
                    // then tells GetFactory to rebuild.
                    DisposeSessionFactories();
                    _allSessionFactories = null;
                }
            }
        }


        /// <summary>
        /// A null or empty customerName means the shared database: no name suffix and the listener
        /// key "none". Otherwise "-" plus the name is appended to the database name. Example:
        /// customer "c1" gives "-c1", so catalog "main" becomes "main-c1" and Firebird file
        /// "main.FDB" becomes "main-c1.FDB". Exceptions from the configuration or from building the
        /// factory go to the caller.
        /// </summary>
        private ISessionFactory CreateSessionFactory(int timeout, string customerName)
        {
            var extension = string.IsNullOrEmpty(customerName) ? null : "-" + customerName;

            var result = Fluently.Configure()
                .Database(GetPersistenceConfig(extension))
                .Mappings(m =>
                {
                    // Picks up every fluent map in the assembly that holds ConfigLdapDomainMap and
                    // applies the DateTime convention to all their properties.
                    m.FluentMappings.AddFromAssemblyOf<ConfigLdapDomainMap>().Conventions.Add<UtcNoMSConvention>(new UtcNoMSConvention());
                })
                .ExposeConfiguration(c => ExposeConfiguration(c, string.IsNullOrEmpty(customerName) ? "none" : customerName, timeout))
                .BuildSessionFactory();

            // Avoid statistics when they are not needed because they can have performance impact
            // and memory leak
            if (_logPooling || LMsSupervisor.UseNHProfiler)
            {
                result.Statistics.IsStatisticsEnabled = true;
            }

            return result;
        }

        /// <summary>
        /// Makes up to 3 attempts and sleeps 10 seconds after each failure, including the last. A
        /// database that never answers therefore costs about 30 seconds plus the connection
        /// attempts, then gives null instead of an exception. Each failure is logged with its
        /// attempt number, for example "2/3".
        /// </summary>
        private ISessionFactory CreateSessionFactoryWithRetry(int timeout, string customerName)
        {
            var interval = TimeSpan.FromSeconds(10);
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    return CreateSessionFactory(timeout, customerName);
                }
                catch (Exception ex)
                {
                    _logger.Error($"failed to create hhibernate session. attemp {i + 1}/{3}", ex);
                }

                System.Threading.Thread.Sleep(interval);
            }

            return null;
        }

        /// <summary>
        /// Used by CreateSessionFactory and open to other code in the assembly. It sets the command
        /// timeout, the ADO.NET transaction factory and, for Firebird, the cast length. It then
        /// puts one listener, built for customerName, on three events. Example: defaultTimeout 120
        /// gives command_timeout "120". The listener arrays are assigned, not appended, so they
        /// replace any listeners already set for those events.
        /// </summary>
        internal static void ExposeConfiguration(NHibernate.Cfg.Configuration configuration, string customerName, int defaultTimeout = DefaultSqlCommandTimeout)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Invariant culture keeps the number in plain ASCII digits whatever the server locale
            // is.
            String timeout = defaultTimeout.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string dbType = Settings.Default.db_type;
            configuration.SetProperty("command_timeout", timeout);
            // The server opens no TransactionScope: sessions use their own ADO.NET transactions and
            // join no ambient System.Transactions transaction (under Mono a completed one is seen
            // on the licence thread after a factory rebuild, and joining it breaks BeginTransaction).
            configuration.SetProperty(NHibernate.Cfg.Environment.TransactionStrategy, typeof(NHibernate.Transaction.AdoNetTransactionFactory).AssemblyQualifiedName);

            if (dbType == "Firebird")
            {
                configuration.SetProperty("query.default_cast_length", FirebirdQueryDefaultCastLength);
            }

            // Environment.Properties hands out a new copy of NHibernate's global properties on
            // every call, so these Adds never meet a key added for an earlier factory and never
            // throw; the factory takes its timeout from the configuration above.
            NHibernate.Cfg.Environment.Properties.Add("command_timeout", timeout);

            if (dbType == "Firebird")
            {
                NHibernate.Cfg.Environment.Properties.Add("query.default_cast_length", FirebirdQueryDefaultCastLength);
            }

            // One listener per factory, built with the customer key: "none" for the shared
            // factory, otherwise the customer name. It handles pre-update, pre-delete and
            // post-insert.
            CachedDataChangedEventListener listener = new CachedDataChangedEventListener(customerName);

            // register events to refresh the cache
            configuration.EventListeners.PreUpdateEventListeners = new IPreUpdateEventListener[] { listener };
            configuration.EventListeners.PreDeleteEventListeners = new IPreDeleteEventListener[] { listener };
            configuration.EventListeners.PostInsertEventListeners = new IPostInsertEventListener[] { listener };
        }

        /// <summary>
        /// The three SQL Server variants get the same MsSql2008 configuration and differ only in
        /// their connection strings. An unknown database type gives null.
        /// </summary>
        private IPersistenceConfigurer GetPersistenceConfig(string customerDbExtension)
        {
            IPersistenceConfigurer config;

            // Built before the switch, so the connection string is also logged for an unknown
            // type.
            string strConn = GetConnectionString(customerDbExtension);

            switch (_dbType)
            {
                case "Firebird":
                    config = new FirebirdConfiguration().ConnectionString(strConn);
                    break;

                case "SQLEXPRESS":
                    config = MsSqlConfiguration.MsSql2008.ConnectionString(strConn).Dialect<MsSql2008Dialect>();
                    break;

                case "SqlServer_WinAuth":
                    config = MsSqlConfiguration.MsSql2008.ConnectionString(strConn).Dialect<MsSql2008Dialect>();
                    break;

                case "SqlServer_SQLServerAuth":
                    config = MsSqlConfiguration.MsSql2008.ConnectionString(strConn).Dialect<MsSql2008Dialect>();
                    break;

                case "Oracle":
                    config = OracleDataClientConfiguration.Oracle10.ConnectionString(strConn);
                    break;
                case "MySql":
                    // MySQL is the only case that names its driver and dialect explicitly. The
                    // connection string is set last in the chain.
                    config = MySQLConfiguration.Standard.Driver<DotConnectMySqlDriver>().Dialect<MySQLDialect>().ConnectionString(strConn);
                    break;
                default:
                    config = null;
                    break;
            }
            return config;
        }

        /// <summary>
        /// Builds the real connection string and a copy with the password replaced by the word
        /// PASSWORD. Only the copy is logged. The customer suffix goes into the database part: the
        /// file, catalog, service name or MySQL database. For SQLEXPRESS it goes onto the data
        /// source instead.
        /// </summary>
        private string GetConnectionString(string customerDbExtension)
        {
            var connectionString = "";
            var connectionStringWithOutCredentials = "";
            string dataSource, initCatalog, userName, password, instance, serverName;
            // The shared database is recognised by having no suffix. Only the MySQL pool settings
            // use this flag.
            bool isNoneDb = string.IsNullOrWhiteSpace(customerDbExtension);
            bool saasMode = CustomerMapper.SaasMode;
            string dbType = _dbType;

            switch (dbType)
            {
                case "Firebird":
                    // The suffix is inserted by replacing ".FDB" in the configured path. Example:
                    // "main.FDB" with "-c1" becomes "main-c1.FDB". Embedded or normal server mode
                    // comes from the firebird_embedded setting.
                    var csBuilderLegacy = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
                    {
                        UserID = Settings.Default.firebird_user,
                        Password = Settings.Default.firebird_password,
                        Database = Settings.Default.firebird_database.Replace(".FDB", customerDbExtension + ".FDB"),
                        Charset = "UTF8",
                        ServerType = Settings.Default.firebird_embedded ? FirebirdSql.Data.FirebirdClient.FbServerType.Embedded : FirebirdSql.Data.FirebirdClient.FbServerType.Default
                    };

                    connectionString = csBuilderLegacy.ToString();
                    // The same builder is reused: the real string is captured first, and only then
                    // is the password overwritten to produce the loggable copy.
                    csBuilderLegacy.Password = "PASSWORD";
                    connectionStringWithOutCredentials = csBuilderLegacy.ToString();

                    break;

                case "SQLEXPRESS":
                    // For SQLEXPRESS the suffix is added to the data source, and the attached
                    // database file name stays the same for every customer.
                    dataSource = Settings.Default.sqlexpress_data_source + customerDbExtension;
                    string attachedFile = Settings.Default.sqlexpress_attached_db_file;

                    connectionString = $"Data Source={dataSource};AttachDbFilename={attachedFile};Integrated Security=True;User Instance=True;";
                    connectionStringWithOutCredentials = connectionString;
                    break;

                case "SqlServer_WinAuth":
                    dataSource = Settings.Default.sqlserverwin_data_source;
                    initCatalog = Settings.Default.sqlserverwin_init_catalog + customerDbExtension;
                    // Windows authentication puts no credentials in the string, so the logged copy
                    // is identical to the real one. The pool size is limited by
                    // validateMaxPoolSize.
                    var maxPoolSizeWin = validateMaxPoolSize(Settings.Default.sqlserverwin_max_pool_size).ToString();
                    connectionString = $"Data Source={dataSource};Initial Catalog={initCatalog};Integrated Security=True;Max Pool Size={maxPoolSizeWin}";
                    connectionStringWithOutCredentials = connectionString;
                    break;

                case "SqlServer_SQLServerAuth":
                    userName = Settings.Default.sqlserveruser_user;
                    password = Settings.Default.sqlserveruser_password;
                    initCatalog = Settings.Default.sqlserveruser_init_catalog + customerDbExtension;
                    serverName = Settings.Default.sqlserveruser_server;
                    var maxPoolSizeUser = validateMaxPoolSize(Settings.Default.sqlserveruser_max_pool_size).ToString();

                    connectionString = $"Server={serverName};Initial Catalog={initCatalog};User ID={userName};Password={password};Max Pool Size={maxPoolSizeUser}";
                    connectionStringWithOutCredentials = $"Server={serverName};Initial Catalog={initCatalog};User ID={userName};Password={"PASSWORD"};Max Pool Size={maxPoolSizeUser}";
                    break;

                case "Oracle":
                    userName = Settings.Default.oracle_user;
                    password = Settings.Default.oracle_password;
                    serverName = Settings.Default.oracle_server;
                    // For Oracle the suffix goes on the service name inside the TNS descriptor.
                    // Host and port stay the same for every customer.
                    instance = Settings.Default.oracle_instance + customerDbExtension;
                    int port = Settings.Default.oracle_port;

                    connectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST="+serverName+")(PORT="+port+")))(CONNECT_DATA=(SERVICE_NAME="+instance+")));User ID="+userName+";Password="+password;
                    connectionStringWithOutCredentials = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + serverName + ")(PORT=" + port + ")))(CONNECT_DATA=(SERVICE_NAME=" + instance + ")));User ID=" + userName + ";Password=" + "PASSWORD";
                    break;

                case "MySql":
                    userName = Settings.Default.mysql_userid;
                    password = Settings.Default.mysql_password;
                    dataSource = Settings.Default.mysql_datasource + customerDbExtension;
                    serverName = Settings.Default.mysql_database;
                    // An empty or missing port setting falls back to 3306, MySQL's standard port.
                    string port2 = string.IsNullOrEmpty(Settings.Default.mysql_port) ? "3306" : Settings.Default.mysql_port;

                    // Min pool size, lifetime and max pool size depend on whether this is the
                    // shared database and on SaaS mode.
                    var connectionStringParams = MakeMysqlConnectionStringParameters(isNoneDb, saasMode);
                    connectionString = $"Server={serverName};Port={port2};Database={dataSource};Uid={userName};Pwd={password};CharSet=utf8;FoundRows=true;Default Command Timeout={DefaultSqlCommandTimeout};Min Pool Size={connectionStringParams.minPoolSize};Connection Lifetime={connectionStringParams.connectionLifetime};Max Pool Size={connectionStringParams.maxPoolSize}";
                    connectionStringWithOutCredentials = $"Server={serverName};Port={port2};Database={dataSource};Uid={userName};Pwd={"PASSWORD"};CharSet=utf8;FoundRows=true;Default Command Timeout={DefaultSqlCommandTimeout};Min Pool Size={connectionStringParams.minPoolSize};Connection Lifetime={connectionStringParams.connectionLifetime};Max Pool Size={connectionStringParams.maxPoolSize}";
                    break;
            }

            LoggerServiceStartup.DebugFormatEx($"Database: {_dbType}. Connection String: [{connectionStringWithOutCredentials}]", null);
            return connectionString;
        }

        /// <summary>
        /// Min pool size and connection lifetime always come from the pool settings, chosen for the
        /// shared or the customer database. Max pool size comes from mysql_max_pool_size, limited
        /// to 100–300, unless SaaS mode is on. In SaaS mode it comes from the pool settings.
        /// Example: customer database, not SaaS, setting "250", customer min 0 and lifetime 1 give
        /// (0, 250, 1). With SaaS on and the key missing, the max becomes 10.
        /// </summary>
        private (int minPoolSize, int maxPoolSize, int connectionLifetime) MakeMysqlConnectionStringParameters(bool isNoneDb, bool saasMode)
        {
            int maxPoolSize = validateMaxPoolSize(Settings.Default.mysql_max_pool_size);

            ConnectionPoolConfig connectionPollConfig = GetConnectionPoolConfig();

            int minPoolSize = isNoneDb ? connectionPollConfig.NoneDbMinPoolSize : connectionPollConfig.CustomerDbMinPoolSize;
            int connectionLifetime = isNoneDb ? connectionPollConfig.NoneDbConnectionLifetime : connectionPollConfig.CustomerDbConnectionLifetime;

            if (saasMode)
            {
                maxPoolSize = isNoneDb ? connectionPollConfig.NoneDbMaxPoolSize : connectionPollConfig.CustomerDbMaxPoolSize;
            }

            return (minPoolSize, maxPoolSize, connectionLifetime);
        }

        /// <summary>
        /// Accepts only whole numbers from 100 to 300 inclusive. Anything else gives 100, including
        /// text that doesn't parse and null. Examples: "50" gives 100, "300" gives 300, "301" gives
        /// 100.
        /// </summary>
        private int validateMaxPoolSize(string maxPoolSize)
        {
            if (int.TryParse(maxPoolSize, out var intMaxPoolSize) && intMaxPoolSize >= 100 && intMaxPoolSize <= 300)
            {
                return intMaxPoolSize;
            }

            return 100;
        }

        /// <summary>
        /// Describes the base database without credentials or any customer suffix, behind a "DB
        /// Type=" prefix. Example for MySql: "DB Type=MySql, Server=s;Port=p;Database=d". An
        /// unknown type gives only the prefix and a comma.
        /// </summary>
        public string GetDBString()
        {
            string result = "";
            string connectionString, initCatalog, serverName, attachedFile, databaseName, port;

            switch (_dbType)
            {
                case "Firebird":
                    result = $"Type={(Settings.Default.firebird_embedded == true ? "Embedded" : "Default")}" +
                        $";File={Settings.Default.firebird_database}";
                    break;

                case "SQLEXPRESS":
                    connectionString = Settings.Default.sqlexpress_data_source;
                    attachedFile = Settings.Default.sqlexpress_attached_db_file;

                    result = $"Data Source={connectionString};AttachDbFilename={attachedFile}";
                    break;
                case "SqlServer_WinAuth":
                    connectionString = Settings.Default.sqlserverwin_data_source;
                    initCatalog = Settings.Default.sqlserverwin_init_catalog;

                    result = $"Data Source={connectionString};Initial Catalog={initCatalog}";
                    break;

                case "SqlServer_SQLServerAuth":
                    initCatalog = Settings.Default.sqlserveruser_init_catalog;
                    serverName = Settings.Default.sqlserveruser_server;

                    result = $"Server={serverName};Initial Catalog={initCatalog}";
                    break;

                case "Oracle":
                    serverName = Settings.Default.oracle_server;
                    databaseName = Settings.Default.oracle_instance;
                    port = Settings.Default.oracle_port.ToString();

                    result = $"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={serverName})(PORT={port})))(CONNECT_DATA=(SERVICE_NAME={databaseName})))";
                    break;

                case "MySql":
                    connectionString = Settings.Default.mysql_datasource;
                    serverName = Settings.Default.mysql_database;
                    // The raw port setting, without the 3306 fallback used for real connections.
                    port = Settings.Default.mysql_port;

                    result = $"Server={serverName};Port={port};Database={connectionString}";
                    break;
            }

            result = $"DB Type={_dbType}, {result}";

            return result;
        }

        /// <summary>
        /// currKey picks the factory, and the shared database is the default. An unknown key gives
        /// null, logged by GetFactory. A read-only session loads entities as read-only and never
        /// flushes by itself. defaultTimeout matters only when this call has to rebuild the
        /// factories. Any exception closes and drops every factory for all customers and returns
        /// null, and the next call rebuilds them.
        /// </summary>
        public ISession OpenSession(string currKey = CustomerMapper.noneCustomerId, bool readOnly = false, int defaultTimeout = DefaultSqlCommandTimeout, IInterceptor sessionLocalInterceptor = null)
        {
            try
            {
                var factory = GetFactory(currKey, defaultTimeout);
                ISession session;
                if (sessionLocalInterceptor != null)
                {
                    // The interceptor applies only to this session, not to the factory.
                    session = factory?.OpenSession(sessionLocalInterceptor);
                }
                else
                {
                    session = factory?.OpenSession();
                }

                if (readOnly && session != null)
                {
                    session.DefaultReadOnly = true;
                    session.FlushMode = FlushMode.Never;
                }

                return session;
            }
            catch (Exception ex)
            {
                _logger.FatalFormatEx($"Can't open Nhibernate session, csutomer = {currKey}", ex);

                // The lock keeps the dictionary from being cleared while GetFactory or
                // ReloadSessions is using it.
                lock (locker)
                {
                    DisposeSessionFactories();
                    _allSessionFactories = null;
                }

                return null;
            }
        }

        /// <summary>
        /// Works like OpenSession without the read-only and interceptor options, and always uses
        /// the default timeout if a rebuild happens. A failure drops every factory in the same way.
        /// </summary>
        public IStatelessSession OpenStatelessSession(string currKey)
        {
            try
            {
                var factory = GetFactory(currKey, DefaultSqlCommandTimeout);
                return factory?.OpenStatelessSession();
            }
            catch (Exception ex)
            {
                _logger.FatalFormatEx($"Can't open Nhibernate session, csutomer = {currKey}", ex);

                lock (locker)
                {
                    DisposeSessionFactories();
                    _allSessionFactories = null;
                }

                return null;
            }
        }

        private ISessionFactory GetFactory(string customerName, int defaultTimeout)
        {
            // Double-checked creation: it rebuilds lazily after a failed OpenSession has cleared
            // the dictionary. The lookup below is also taken under the lock.
            if (_allSessionFactories == null)
            {
                lock (locker)
                {
                    if (_allSessionFactories == null)
                        {
                            _logger.Error("Nhibernate session factory is not configured. Trying to reconfigure");
                            CreateFactory(_logger, defaultTimeout);
                        }
                }
            }

            lock (locker)
            {
                // Runs inside the lock, so the dictionary cannot change while the statistics are
                // read.
                if (_logPooling)
                {
                    LogConnectionsPoolStatus(customerName);
                }

                // Assumes CreateFactory left a dictionary. If it failed, this throws, and the
                // caller's catch clears and disposes everything again.
                if (!_allSessionFactories.TryGetValue(customerName, out var factory))
                {
                    _logger.ErrorFormatEx($"no session provider for {customerName}", null);
                    return null;
                }

                return factory;
            }
        }

        /// <summary>
        /// StackFrame(3) skips this method, GetFactory and the Open method, so the log names the
        /// code that asked for a session. Open count minus close count gives the sessions still
        /// open. The counts are real only because CreateSessionFactory turns statistics on whenever
        /// _logPooling is set.
        /// </summary>
        private static void LogConnectionsPoolStatus(string customer)
        {
            var frame = new StackFrame(3, true);
            var method = frame.GetMethod();
            var fullName = method.DeclaringType.FullName + "." + method.Name;
            ISessionFactory factory;
            if (_allSessionFactories.TryGetValue(customer, out factory))
                          _logger.DebugFormatEx
                              ($"Calling function: {fullName}, Customer: {customer}, SessionOpenCount: {factory.Statistics.SessionOpenCount}, SessionCloseCount {factory.Statistics.SessionCloseCount}, diff: {(factory.Statistics.SessionOpenCount - factory.Statistics.SessionCloseCount)}",
                               null);
            else
                _logger.ErrorFormatEx($"Calling function: {fullName}, Customer: {customer}, session factory is not configured", null);

        }

        /// <summary>
        /// Each factory has its own try, so one failing Close or Dispose is logged and the rest are
        /// still released. It leaves the dictionary in place, and every caller sets it to null
        /// afterwards.
        /// </summary>
        private static void DisposeSessionFactories()
        {
            if (_allSessionFactories != null)
            {
                foreach (var key in _allSessionFactories.Keys)
                {
                    try
                    {
                        _allSessionFactories[key].Close();
                        _allSessionFactories[key].Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("failed to dispose session factory for " + key, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Logs each factory's open and close counts, then closes and disposes every factory,
        /// "none" included, before dropping the dictionary.
        /// </summary>
        public void CloseAllFactories()
        {
            // Factories are closed and the dictionary dropped: NHibernate 5 refuses sessions of a
            // closed factory, so the next GetFactory rebuilds them (a licence problem stops the
            // server and then goes on checking against the DB).
            if (_allSessionFactories != null)
            {
                foreach (var key in _allSessionFactories.Keys)
                {
                    _logger.Debug($"SessionOpenCount: {_allSessionFactories[key].Statistics.SessionOpenCount}, SessionCloseCount {_allSessionFactories[key].Statistics.SessionCloseCount}, diff: {(_allSessionFactories[key].Statistics.SessionOpenCount - _allSessionFactories[key].Statistics.SessionCloseCount)}");
                    _logger.Debug("Closing DB Factory");
                    _allSessionFactories[key].Close();
                    _logger.Debug("Disposing DB Factory");
                    _allSessionFactories[key].Dispose();
                    _logger.Debug("After Dispose");
                }
                _allSessionFactories = null;
        }
        }

        /// <summary>
        /// Finds the customer by comparing the session's factory with each stored factory by
        /// reference. "none" is returned both for the shared factory and when nothing matches, for
        /// example a session from a factory that ReloadSessions has since removed.
        /// </summary>
        public static string CustomerOfSession(ISession session)
        {
            string result = "none";

            lock (locker)
            foreach (var key in _allSessionFactories.Keys)
            {
                if (ReferenceEquals(_allSessionFactories[key], session.SessionFactory))
                {
                    result = key;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Same reverse lookup for stateless sessions, which expose their factory through
        /// GetSessionImplementation().Factory.
        /// </summary>
        public static string CustomerOfSession(IStatelessSession statelessSession)
        {
            string result = "none";

            lock (locker)
            foreach (var key in _allSessionFactories.Keys)
            {
                if (ReferenceEquals(_allSessionFactories[key], statelessSession.GetSessionImplementation().Factory))
                {
                    result = key;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Lets callers that write SQL by hand use the right parameter prefix for the configured
        /// database.
        /// </summary>
        public string ParameterChar => _paramChar;

        public string DBType => _dbType;

        // Read once (the section never changes while the server runs): under Mono the first use of System.Web
        // (HttpUtility) swaps the configuration system, and the section reads null from then on.
        private static ConnectionPoolConfig _connectionPoolConfig;

        /// <summary>
        /// Returns the cached settings after the first successful read. A missing section returns
        /// null and is not cached, so the next call reads again. Each missing key takes its
        /// fallback: shared min 0, max 100, lifetime 0; customer min 0, max 10, lifetime 1.
        /// </summary>
        private static ConnectionPoolConfig GetConnectionPoolConfig()
        {
            if (_connectionPoolConfig != null)
            {
                return _connectionPoolConfig;
            }
            var connectionPoolConfigSection = ConfigurationManager.GetSection("applicationSettings/BravaTia.Public.Settings") as System.Configuration.ClientSettingsSection;
            if (connectionPoolConfigSection != null)
            {
                SettingElementCollection settings = connectionPoolConfigSection.Settings;

                // Each value is read from the raw XML text of its setting element and converted to
                // int. The ?? fallback applies when the key is absent.
                var NoneDbMinPoolSize = settings.Get("NoneDbMinPoolSize")?.Value.ValueXml.InnerText.TryConvertToInt() ?? 0;
                var NoneDbMaxPoolSize = settings.Get("NoneDbMaxPoolSize")?.Value.ValueXml.InnerText.TryConvertToInt() ?? 100;
                var NoneDbConnectionLifetime = settings.Get("NoneDbConnectionLifetime")?.Value.ValueXml.InnerText.TryConvertToInt() ?? 0;

                var CustomerDbMinPoolSize = settings.Get("CustomerDbMinPoolSize")?.Value.ValueXml.InnerText.TryConvertToInt() ?? 0;
                var CustomerDbMaxPoolSize = settings.Get("CustomerDbMaxPoolSize")?.Value.ValueXml.InnerText.TryConvertToInt() ?? 10;
                var CustomerDbConnectionLifetime = settings.Get("CustomerDbConnectionLifetime")?.Value.ValueXml.InnerText.TryConvertToInt() ?? 1;

                return _connectionPoolConfig = new ConnectionPoolConfig(NoneDbMinPoolSize, NoneDbMaxPoolSize, NoneDbConnectionLifetime, CustomerDbMinPoolSize, CustomerDbMaxPoolSize, CustomerDbConnectionLifetime);
            }

            return null;
        }
    }
}
