/*
 * Reads a server config file and turns its settings into connection credentials and a database
 * server object. The database type comes from the constructor argument when that names a known
 * type, otherwise from the db_type setting, with Firebird used when that setting is absent.
 * CreateDBServer builds credentials for that one type and wraps them, with the optional connection
 * string, in SqlServerDB, MySqlServerDB or FirebirdServerDB. LoadAllConfiguredDB builds
 * credentials for every supported kind through the private helpers and puts the selected kind
 * first. A setting is read only when present, so a missing key leaves that credential property as
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using BravaTia.Shared.Public;
using log4net;

namespace BravaTia
{
    class DBServerCreator
    {
        #region Fields
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The settings section every method reads. It is filled in the constructor and not
        /// reloaded afterwards.
        /// </summary>
        private ClientSettingsSection _section;
        private string _serverConfigLoc;
        private string _connectionString;
        /// <summary>
        /// Consulted only by CreateDBServer. LoadAllConfiguredDB reads the db_type setting instead.
        /// </summary>
        private readonly string _databaseType;
        #endregion

        #region CTOR

        /// <summary>
        /// The settings are loaded here, before any other method runs, and all later methods read
        /// _section assuming it is set.
        /// </summary>
        public DBServerCreator(string serverConfigFile, string connectionString = null, string databaseType = null)
        {
            if (_section == null)
            {
                _section = Tools.LoadServer_Settings(serverConfigFile);
            }
            _serverConfigLoc = serverConfigFile;
            // May be null. It is handed unchanged to whichever server object CreateDBServer
            // builds.
            _connectionString = connectionString;
            _databaseType = databaseType;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Creates a specific IDServer object according to server.config content
        /// </summary>
        /// <returns>A specific IDServer such as FirebirdServerDB or SqlServerDB</returns>
        public IDBServer CreateDBServer()
        {
            // An unrecognised _databaseType is not an error, because SetSelectedServer falls back
            // to the db_type setting. Example: "Oracle" fails BuildDBType, so with db_type "MySql"
            // the result is mysql.
            DatabaseTypes selectedServer = SetSelectedServer(_databaseType);

            // Only the chosen type's keys are read from _section; the other kinds' settings are
            // not touched.
            AbstConnectionCredentials connCred = BuildConnectionCredentials(selectedServer);
            switch (selectedServer)
            {
                // All three SQL Server variants produce the same SqlServerDB class. They differ
                // only in the credentials passed in: login-based settings for sqlserver_user and
                // sqlserver_multi, Windows-auth settings for sqlserver_win.
                case DatabaseTypes.sqlserver_win:
                    return new SqlServerDB(connCred, _connectionString);

                case DatabaseTypes.sqlserver_user:
                    return new SqlServerDB(connCred, _connectionString);

                case DatabaseTypes.sqlserver_multi:
                    return new SqlServerDB(connCred, _connectionString);

                case DatabaseTypes.mysql:
                    return new MySqlServerDB(connCred, _connectionString);
                
                case DatabaseTypes.firebird:
                    return new FirebirdServerDB(connCred, _connectionString);

                // Any DatabaseTypes value without a case here, such as oracle, ends in an
                // ArgumentException.
                default:
                    throw new ArgumentException("Invalid  type", "type");
            }
        }

        /// <summary>
        /// Returns one credentials object per supported kind, five in all, whether or not that kind
        /// is configured. The kind selected by db_type is moved to index 0. Otherwise the order is
        /// Firebird, SQL Server login, SQL Server Windows auth, Oracle, MySQL.
        /// </summary>
        public List<AbstConnectionCredentials> LoadAllConfiguredDB()
        {
            List<AbstConnectionCredentials> DBConfigurations = new List<AbstConnectionCredentials>();

            // Called without an argument, so the constructor's databaseType is ignored here. An
            // unknown db_type value throws before any credentials are built.
            DatabaseTypes selectedServer = SetSelectedServer();
            //load all the configured servers
            AbstConnectionCredentials fbConnCred = new FirebirdconnecionCredentials();
            fbConnCred = BuildFirebirdConnCred();
            DBConfigurations.Add(fbConnCred);

            AbstConnectionCredentials sqlServerConnCred = new SqlServerConnectionCredentials();
            sqlServerConnCred = BuildSqlServerConnCred();
            DBConfigurations.Add(sqlServerConnCred);

            AbstConnectionCredentials sqlServerWinConnCred = new SqlServerWinConnectionCredentials();
            sqlServerWinConnCred = BuildSqlServerWinConnCred();
            DBConfigurations.Add(sqlServerWinConnCred);

            AbstConnectionCredentials oracleConnCred = new OracleConnectionCredentials();
            oracleConnCred = BuildOracleConnCred();
            DBConfigurations.Add(oracleConnCred);

            AbstConnectionCredentials mysqlConnCred = new MySqlConnectionCredentials();
            mysqlConnCred = BuildMySqlConnCred();
            DBConfigurations.Add(mysqlConnCred);

            // Remove then Insert(0) moves the selected object to the front and keeps the others in
            // their relative order. Example: db_type "SqlServer_WinAuth" gives Windows auth,
            // Firebird, SQL Server login, Oracle, MySQL.
            switch(selectedServer)
            {
                // Firebird is already first, so this case leaves the list as built. That includes
                // the default when db_type is missing.
                case DatabaseTypes.firebird:
                    DBConfigurations.Remove(fbConnCred);
                    DBConfigurations.Insert(0, fbConnCred);
                    break;
                case DatabaseTypes.sqlserver_user:
                    DBConfigurations.Remove(sqlServerConnCred);
                    DBConfigurations.Insert(0, sqlServerConnCred);
                    break;
                case DatabaseTypes.oracle:
                    DBConfigurations.Remove(oracleConnCred);
                    DBConfigurations.Insert(0, oracleConnCred);
                    break;
                case DatabaseTypes.sqlserver_win:
                    DBConfigurations.Remove(sqlServerWinConnCred);
                    DBConfigurations.Insert(0, sqlServerWinConnCred);
                    break;
                case DatabaseTypes.mysql:
                    DBConfigurations.Remove(mysqlConnCred);
                    DBConfigurations.Insert(0, mysqlConnCred);
                    break;
            }
            
            return DBConfigurations;

        }

        /// <summary>
        /// Fills a MySqlConnectionCredentials from the mysql_* settings. Every key is optional and
        /// each value is trimmed.
        /// </summary>
        private AbstConnectionCredentials BuildMySqlConnCred()
        {
            AbstConnectionCredentials connCred = new MySqlConnectionCredentials();
            //load mysql DB name 
            SettingElement sett = _section.Settings.Get("mysql_datasource");
            // The key mysql_datasource fills DBName and the key mysql_database fills Server, the
            // same mapping BuildConnectionCredentials uses for MySQL.
            if (sett != null)
            {
                ((MySqlConnectionCredentials)connCred).DBName = sett.Value.ValueXml.InnerText.Trim();
            }

            //load mysql datasource 
            sett = _section.Settings.Get("mysql_database");
            if (sett != null)
            {
                ((MySqlConnectionCredentials)connCred).Server = sett.Value.ValueXml.InnerText.Trim();
            }

            //load mysql port
            sett = _section.Settings.Get("mysql_port");
            // Port is kept as a trimmed string; nothing here checks that it is numeric.
            if (sett != null)
            {
                ((MySqlConnectionCredentials)connCred).Port = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server mysql userid //authentication
            sett = _section.Settings.Get("mysql_userid");
            if (sett != null)
            {
                ((MySqlConnectionCredentials)connCred).UserName = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server mysql password
            sett = _section.Settings.Get("mysql_password"); ;
            // The password is stored in plain form on the credentials object as read from the
            // config.
            if (sett != null)
            {
                ((MySqlConnectionCredentials)connCred).Password = sett.Value.ValueXml.InnerText.Trim();
            }

            return connCred;
        }

        /// <summary>
        /// Windows-authentication SQL Server reads only a server and a catalog; no user name or
        /// password keys are read.
        /// </summary>
        private AbstConnectionCredentials BuildSqlServerWinConnCred()
        {
            AbstConnectionCredentials connCred = new SqlServerWinConnectionCredentials();
            //load server sqlserver name 
            SettingElement sett = _section.Settings.Get("sqlserverwin_data_source");
            if (sett != null)
            {
                ((SqlServerWinConnectionCredentials)connCred).Server = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server sqlserver DBName
            sett = _section.Settings.Get("sqlserverwin_init_catalog");
            // A missing sqlserverwin_init_catalog key leaves DBName as the credentials object was
            // constructed.
            if (sett != null)
            {
                ((SqlServerWinConnectionCredentials)connCred).DBName = sett.Value.ValueXml.InnerText.Trim();
            }

            return connCred;
        }

        /// <summary>
        /// Oracle stores an instance, from oracle_instance, in DBInstance instead of a database
        /// name. Otherwise it reads server, port, user and password like MySQL.
        /// </summary>
        private AbstConnectionCredentials BuildOracleConnCred()
        {
            AbstConnectionCredentials connCred = new OracleConnectionCredentials();
            //load server sqlserver name 
            SettingElement sett = _section.Settings.Get("oracle_server");
            if (sett != null)
            {
                ((OracleConnectionCredentials)connCred).Server = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server sqlserver DBName
            sett = _section.Settings.Get("oracle_instance");
            if (sett != null)
            {
                ((OracleConnectionCredentials)connCred).DBInstance = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server port
            sett = _section.Settings.Get("oracle_port");
            if (sett != null)
            {
                ((OracleConnectionCredentials)connCred).Port = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server oracle userid //authentication
            sett = _section.Settings.Get("oracle_user");
            if (sett != null)
            {
                ((OracleConnectionCredentials)connCred).UserName = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server oracle password
            sett = _section.Settings.Get("oracle_password");;
            if (sett != null)
            {
                ((OracleConnectionCredentials)connCred).Password = sett.Value.ValueXml.InnerText.Trim();
            }

            return connCred;
        }

        /// <summary>
        /// Reads the sqlserveruser_* keys. BuildConnectionCredentials reads the same keys for both
        /// sqlserver_user and sqlserver_multi.
        /// </summary>
        private AbstConnectionCredentials BuildSqlServerConnCred()
        {
            AbstConnectionCredentials connCred = new SqlServerConnectionCredentials();
            //load server sqlserver name 
            SettingElement sett = _section.Settings.Get("sqlserveruser_server");
            if (sett != null)
            {
                ((SqlServerConnectionCredentials)connCred).Server = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server sqlserver DBName
            sett = _section.Settings.Get("sqlserveruser_init_catalog");
            if (sett != null)
            {
                ((SqlServerConnectionCredentials)connCred).DBName = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server sqlserver userid //authentication
            sett = _section.Settings.Get("sqlserveruser_user");
            if (sett != null)
            {
                ((SqlServerConnectionCredentials)connCred).UserName = sett.Value.ValueXml.InnerText.Trim();
            }

            //load server sqlserver password
            sett = _section.Settings.Get("sqlserveruser_password");
            if (sett != null)
            {
                ((SqlServerConnectionCredentials)connCred).Password = sett.Value.ValueXml.InnerText.Trim();
            }

            return connCred;
        }

        /// <summary>
        /// Firebird reads a database path in place of a server name and catalog.
        /// </summary>
        private AbstConnectionCredentials BuildFirebirdConnCred()
        {
            AbstConnectionCredentials connCred = new FirebirdconnecionCredentials();
            //load firebird database path
            SettingElement sett = _section.Settings.Get("firebird_database");
            // FBPath is stored as written, without Trim, unlike the user name and password.
            // Whitespace around the path in the config therefore stays in the path.
            if (sett != null)
            {
                ((FirebirdconnecionCredentials)connCred).FBPath = sett.Value.ValueXml.InnerText;
            }

            //load firebird user(authentication)
            sett = _section.Settings.Get("firebird_user");
            if (sett != null)
            {
                ((FirebirdconnecionCredentials)connCred).UserName = sett.Value.ValueXml.InnerText.Trim();
            }

            //load firebird password(authentication)
            sett = _section.Settings.Get("firebird_password");
            if (sett != null)
            {
                ((FirebirdconnecionCredentials)connCred).Password = sett.Value.ValueXml.InnerText.Trim();
            }

            //load firebird server type
            sett = _section.Settings.Get("firebird_embedded");
            if (sett != null)
            {
                // Only the text "true", in any letter case, selects embedded. The text is not
                // trimmed, so " true" or "yes" give false (classic). A missing key leaves
                // ServerType untouched.
                if (sett.Value.ValueXml.InnerText.ToLower() == "true")
                {
                    ((FirebirdconnecionCredentials)connCred).ServerType = true; // is embedded
                }
                else
                {
                    ((FirebirdconnecionCredentials)connCred).ServerType = false; // classic
                }
            }
            
            return connCred;
        }

        /// <summary>
        /// Builds credentials for one type from the same keys the matching Build*ConnCred helper
        /// uses, and logs what it read. Passwords are never written to the log. A type that matches
        /// no case returns null rather than throwing.
        /// </summary>
        private AbstConnectionCredentials BuildConnectionCredentials(DatabaseTypes selectedServer)
        {
            _logger.DebugFormat("building connection credentials in order to connect to configured db {0}", selectedServer.ToString());
            SettingElement sett = null;
            _logger.DebugFormat("Reading the connection credentials for selected server: {0}", selectedServer.ToString());
            AbstConnectionCredentials connCred = null;

            switch (selectedServer)
            {
                // Repeats BuildFirebirdConnCred inline, including the untrimmed FBPath and the
                // case-insensitive "true" check.
                case DatabaseTypes.firebird:
                    FirebirdconnecionCredentials fbConnCred = new FirebirdconnecionCredentials();
                    //load firebird database path
                    sett = _section.Settings.Get("firebird_database");
                    if (sett != null)
                    {
                        fbConnCred.FBPath = sett.Value.ValueXml.InnerText;
                    }

                    //load firebird user(authentication)
                    sett = _section.Settings.Get("firebird_user");
                    if (sett != null)
                    {
                        fbConnCred.UserName = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load firebird password(authentication)
                    sett = _section.Settings.Get("firebird_password");
                    if (sett != null)
                    {
                        fbConnCred.Password = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load firebird server type
                    sett = _section.Settings.Get("firebird_embedded");
                    if (sett != null)
                    {
                        if (sett.Value.ValueXml.InnerText.ToLower() == "true")
                        {
                            fbConnCred.ServerType = true; // is embedded
                        }
                        else
                        {
                            fbConnCred.ServerType = false; // classic
                        }
                    }
                    connCred = fbConnCred;
                    _logger.DebugFormat("Building connection credentials object for {0}, dbName: {1},User name {2}", selectedServer.ToString(), fbConnCred.FBPath, connCred.UserName);
                    break;

                // sqlserver_multi falls through to the login-based case and reads the same
                // sqlserveruser_* keys.
                case DatabaseTypes.sqlserver_user:
                case DatabaseTypes.sqlserver_multi:
                    SqlServerConnectionCredentials sqlUserCred = new SqlServerConnectionCredentials();

                    //load server sqlserver name 
                    sett = _section.Settings.Get("sqlserveruser_server");
                    if (sett != null)
                    {
                        sqlUserCred.Server = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server sqlserver DBName
                    sett = _section.Settings.Get("sqlserveruser_init_catalog");
                    if (sett != null)
                    {
                        sqlUserCred.DBName = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server sqlserver userid //authentication
                    sett = _section.Settings.Get("sqlserveruser_user");
                    if (sett != null)
                    {
                        sqlUserCred.UserName = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server sqlserver password
                    sett = _section.Settings.Get("sqlserveruser_password");
                    if (sett != null)
                    {
                        sqlUserCred.Password = sett.Value.ValueXml.InnerText.Trim();
                    }

                    connCred = sqlUserCred;
                    _logger.DebugFormat("Building connection credentials for {0}, server: {1},DBname {2},User {3}",
                        selectedServer.ToString(), connCred.Server, sqlUserCred.DBName, connCred.UserName);
                    break;

                // Only server and catalog are read, matching BuildSqlServerWinConnCred.
                case DatabaseTypes.sqlserver_win:
                    SqlServerWinConnectionCredentials sqlWinCred = new SqlServerWinConnectionCredentials();

                    //load server sqlserver name 
                    sett = _section.Settings.Get("sqlserverwin_data_source");
                    if (sett != null)
                    {
                        sqlWinCred.Server = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server sqlserver DBName
                    sett = _section.Settings.Get("sqlserverwin_init_catalog");
                    if (sett != null)
                    {
                        sqlWinCred.DBName = sett.Value.ValueXml.InnerText.Trim();
                    }
                    connCred = sqlWinCred;
                    _logger.DebugFormat("Building connection credentials for {0}, server: {1},DBname {2}",
                        selectedServer.ToString(), connCred.Server, sqlWinCred.DBName);
                    break;

                // Reads the same five mysql_* keys as BuildMySqlConnCred, with mysql_database
                // going to Server and mysql_datasource to DBName.
                case DatabaseTypes.mysql:
                    MySqlConnectionCredentials mysqlCred = new MySqlConnectionCredentials();
                    //load mysql DataSource name 
                    sett = _section.Settings.Get("mysql_database");
                    if (sett != null)
                    {
                        mysqlCred.Server = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load mysql Port 
                    sett = _section.Settings.Get("mysql_port");
                    if (sett != null)
                    {
                        mysqlCred.Port = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server mysql DBName
                    sett = _section.Settings.Get("mysql_datasource");
                    if (sett != null)
                    {
                        mysqlCred.DBName = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load mysql UserID
                    sett = _section.Settings.Get("mysql_userid");
                    if (sett != null)
                    {
                        mysqlCred.UserName = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load mysql Password
                    sett = _section.Settings.Get("mysql_password");
                    if (sett != null)
                    {
                        mysqlCred.Password = sett.Value.ValueXml.InnerText.Trim();
                    }
                    _logger.DebugFormat("Building connection credentials for {0}, server: {1},DBname {2},UserId {3}",
                        selectedServer.ToString(), mysqlCred.DBName, mysqlCred.Server, mysqlCred.UserName);
                    connCred = mysqlCred;
                    break;

                // Unlike the other cases, the Oracle case writes no debug entry.
                case DatabaseTypes.oracle:
                    OracleConnectionCredentials oraCred = new OracleConnectionCredentials();
                    //load server sqlserver name 
                    sett = _section.Settings.Get("oracle_server");
                    if (sett != null)
                    {
                        oraCred.Server = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server sqlserver DBName
                    sett = _section.Settings.Get("oracle_instance");
                    if (sett != null)
                    {
                        oraCred.DBInstance = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server oracle port
                    sett = _section.Settings.Get("oracle_port");
                    if (sett != null)
                    {
                        oraCred.Port = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server oracle userid //authentication
                    sett = _section.Settings.Get("oracle_user");
                    if (sett != null)
                    {
                        oraCred.UserName = sett.Value.ValueXml.InnerText.Trim();
                    }

                    //load server oracle password
                    sett = _section.Settings.Get("oracle_password");
                    if (sett != null)
                    {
                        oraCred.Password = sett.Value.ValueXml.InnerText.Trim();
                    }

                    connCred = oraCred;
                    break;
            }

            // Null here means selectedServer matched none of the cases above.
            return connCred;
        }

        /// <summary>
        /// Tries a non-empty databaseType first. An ArgumentException from BuildDBType is swallowed
        /// there, so an unknown value falls back to the db_type setting.
        /// </summary>
        private DatabaseTypes SetSelectedServer(string databaseType = null)
        {
            if (!String.IsNullOrEmpty(databaseType))
            {
                try
                {
                    return BuildDBType(databaseType);
                }
                catch (ArgumentException)
                {
                }
            }
            string selectedServer = null;
            SettingElement sett = _section.Settings.Get("db_type");
            if (sett != null)
            {
                // The setting text is used untrimmed, so surrounding whitespace makes BuildDBType
                // throw.
                selectedServer = sett.Value.ValueXml.InnerText;
            }

            // A missing db_type key passes null, which BuildDBType turns into firebird. An unknown
            // setting value is not caught here and throws to the caller.
            return BuildDBType(selectedServer);
        }

        /// <summary>
        /// Maps configuration strings to DatabaseTypes by exact, case-sensitive comparison.
        /// Example: "MySql" gives mysql but "mysql" throws. No string maps to oracle or
        /// sqlserver_multi.
        /// </summary>
        private static DatabaseTypes BuildDBType(string selectedServer)
        {
            if (selectedServer == null)
            {
                return DatabaseTypes.firebird;
            }
            if (selectedServer == "Firebird")
            {
                return DatabaseTypes.firebird;
            }
            // Both "MSSQLServer" and "SqlServer_SQLServerAuth" select login-based SQL Server.
            if (selectedServer == "MSSQLServer" || selectedServer =="SqlServer_SQLServerAuth")
            {
                return DatabaseTypes.sqlserver_user;
            }
            if (selectedServer == "SqlServer_WinAuth")
            {
                return DatabaseTypes.sqlserver_win;
            }
            if (selectedServer == "MySql")
            {
                return DatabaseTypes.mysql;
            }
            // SetSelectedServer catches this exception when falling back from the constructor
            // argument to the db_type setting.
            throw new ArgumentException("Invalid type", "type");
        }
        #endregion
    }
}
