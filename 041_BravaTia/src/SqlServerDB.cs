/*
 * Runs the SQL Server side of the database upgrade. The constructor settles a connection string,
 * QueryVersion reads the highest version row (none for an empty database), and ExecuteScripts
 * walks the upgrade script list from a start index. For each script it runs a pre-script action,
 * the script text and a version update inside one SMO transaction. UpdateVersion writes the
 * running server's version on its own, and server messages during scripts reach the debug log.
 */
using log4net;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Linq;
using Actor = BravaTia;

namespace BravaTia
{
    class SqlServerDB : DBServerBase
    {
        private readonly static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The 's' is cut from script names to find their target version.
        /// </summary>
        VersionComparer _verComparer = new VersionComparer('s');

        public SqlServerDB(Actor.AbstConnectionCredentials connectionStr, string connectionString = null)
        {
            updateConnectionString(connectionStr, connectionString);
        }
        #region Properties
        /// <summary>
        /// Set once by the constructor and used for every connection this class opens.
        /// </summary>
        public string ConnectionString { get; set; }

        protected override string DBType
        {
            // Used as the scripts subfolder name and passed to the pre-script actions, where it
            // selects the SQL Server configuration.
            get { return "SqlServer"; }
        }

        protected override VersionComparer VerComparer
        {
            get { return _verComparer; }
        }

        #endregion

        public override bool ExecuteScript(string scriptContent)
        {
            throw new NotImplementedException();
        }

        public override void ExecuteScripts(int startIndex)
        {
            _logger.DebugFormat("Starting running upgrade scripts for sql server db.");
            SqlServerDataAccess sqlServerDA = new SqlServerDataAccess();
            // The connection is disposed when the block ends, whether the scripts succeed or not.
            using (SqlConnection sqlConn = (SqlConnection)sqlServerDA.GetConnection(ConnectionString))
            {
                Server server = null;

                try
                {
                    // The Server wraps this same SqlConnection, so transaction calls on its
                    // ConnectionContext apply to that connection.
                    server = new Server(new ServerConnection(sqlConn));
                    server.ConnectionContext.InfoMessage += ConnectionContext_InfoMessage;

                    // Scripts run in list order, and the first one aimed at a version above
                    // Program.seltaNoVersion ends the loop, so no later script runs either; e.g.
                    // with the server at 3.5 and scripts for 3.4, 3.5 and 3.6, only the first two
                    // run.
                    for (int i = startIndex; i < UpgradeScripts.Count; i++)
                    {
                        string scriptName = UpgradeScripts[i];
                        // A name without enough '_'-separated parts throws here and ends the
                        // upgrade through the catch.
                        var targetVersion = VerComparer.GetTargetVersion(scriptName);
                        if (targetVersion <= Program.seltaNoVersion)
                        {
                            // The pre-script action, the script and the version row commit
                            // together, so a failure in any of them undoes that script's whole
                            // step while steps committed earlier stay.
                            server.ConnectionContext.BeginTransaction();
                            // The action gets the SMO connection object, so it writes on the same
                            // connection instead of opening its own.
                            PerformPreScriptAction(targetVersion, scriptName, DBType, new Actions.ActionParams(ConnectionString, server.ConnectionContext.SqlConnectionObject));
                            RunSqlScript(server, i, scriptName);
                            UpdateVersion(server, targetVersion);
                            server.ConnectionContext.CommitTransaction();
                            sqlConn.Close();
                        }
                        else
                        {
                            _logger.DebugFormat("Not running script name: {0} because it is irrelevant to BravaTia Server release {1}", scriptName, Program.seltaNoVersion);
                            break;
                        }
                    }

                }
                catch (Exception e)
                {
                    _logger.ErrorFormat("Error occurred during script execution.Rolling back all changes. Stopping Upgrade process");
                    // If the failure happened while building the Server, there is nothing to roll
                    // back. RollBackTransaction itself does nothing when no transaction is open, and
                    // a rollback that fails is logged so that it does not hide the original error.
                    if (server != null)
                    {
                        try
                        {
                            server.ConnectionContext.RollBackTransaction();
                            _logger.DebugFormat("Sql server Transaction rolled back");
                        }
                        catch (Exception rollbackError)
                        {
                            _logger.Error("Rolling back the sql server transaction failed", rollbackError);
                        }
                    }
                    if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                    // Rethrowing keeps the original stack trace.
                    throw;
                }
            }
        }

        private void RunSqlScript(Server server, int j, string resourceName)
        {
            _logger.InfoFormat("Start running script name {0}", resourceName);
            string scriptCreateAllTables;

            // Reads the whole of <name>.sql from the SqlServer scripts folder beside the assembly.
            using (StreamReader streamReader = Tools.ReadFromScript(DBType, resourceName))
            {
                scriptCreateAllTables = streamReader.ReadToEnd();
            }

            // CommandTimeout comes from the base class and bounds how long the server may run the
            // script.
            server.ConnectionContext.StatementTimeout = CommandTimeout;
            // affectedLines is only logged; a script that changes no rows does not count as a
            // failure.
            int affectedLines = server.ConnectionContext.ExecuteNonQuery(scriptCreateAllTables);
            _logger.InfoFormat("Finished running script {0}. {1} lines were affected", resourceName, affectedLines);
        }

        /// <summary>
        /// An explicit connection string wins and the credentials are then not read; otherwise the
        /// exact runtime type of the credentials picks Windows or SQL login, and a subclass of
        /// either falls through to the ArgumentException.
        /// </summary>
        private void updateConnectionString(Actor.AbstConnectionCredentials credentials, string connectionString)
        {
            SqlConnectionStringBuilder connectionStringBuilder = null;
            if (!string.IsNullOrEmpty(connectionString))
            {
                ConnectionString = connectionString;
                return;
            }
            else if (credentials.GetType() == typeof(Actor.SqlServerWinConnectionCredentials))
            {
                Actor.SqlServerWinConnectionCredentials sqlServerWinConnectionCredentials = (Actor.SqlServerWinConnectionCredentials)credentials;
                connectionStringBuilder = new SqlConnectionStringBuilder();
                connectionStringBuilder.DataSource = sqlServerWinConnectionCredentials.Server;
                _logger.DebugFormat("Server: {0}", credentials.Server);
                connectionStringBuilder.InitialCatalog = sqlServerWinConnectionCredentials.DBName;
                // Windows login: the process account is used, so no user name or password is set.
                connectionStringBuilder.IntegratedSecurity = true;
            }
            else if (credentials.GetType() == typeof(Actor.SqlServerConnectionCredentials))
            {
                Actor.SqlServerConnectionCredentials sqlServerConnectionCredentials = (Actor.SqlServerConnectionCredentials)credentials;

                _logger.DebugFormat("Building connection string");
                connectionStringBuilder = new SqlConnectionStringBuilder();
                connectionStringBuilder.DataSource = sqlServerConnectionCredentials.Server;
                _logger.DebugFormat("Server: {0}", credentials.Server);
                // SQL login: user name and password go into the connection string, and only the
                // user name is logged.
                connectionStringBuilder.UserID = sqlServerConnectionCredentials.UserName;
                _logger.DebugFormat("User name: {0}", sqlServerConnectionCredentials.UserName);
                connectionStringBuilder.Password = sqlServerConnectionCredentials.Password;
                connectionStringBuilder.IntegratedSecurity = false;
                _logger.DebugFormat("Database name: {0}", sqlServerConnectionCredentials.DBName);
                connectionStringBuilder.InitialCatalog = sqlServerConnectionCredentials.DBName;
            }
            else
            {
                throw new ArgumentException("Connection string is empty or null.", "credentials");
            }

            if (connectionStringBuilder != null)
            {
                ConnectionString = connectionStringBuilder.ConnectionString;
            }
            else
            {
                throw new ArgumentException("Connection string is empty or null.", "credentials");
            }

            
        }

        public override Version QueryVersion()
        {
            _logger.DebugFormat("Start querying sql server db version");
            List<Version> vers = new List<Version>();

            SqlServerDataAccess sqlServerDA = new SqlServerDataAccess();
            SqlConnection conn = null;
            using (conn = (SqlConnection)sqlServerDA.GetConnection(ConnectionString))
            {
                try
                {
                    // A failure here or in the reader goes to the catch below, where only the
                    // missing-table message is tolerated.
                    Server server = new Server(new ServerConnection(conn));
                    // GetVersionQuerySQL comes from the base class; its result must have the four
                    // version parts as its first four columns.
                    SqlDataReader execStatus = server.ConnectionContext.ExecuteReader(GetVersionQuerySQL());
                    while (execStatus.Read())
                    {
                        Version ver = new Version(execStatus.GetInt16(0), execStatus.GetInt16(1), execStatus.GetInt16(2), execStatus.GetInt16(3));
                        _logger.DebugFormat("Reading version from SQL Server db....: {0}", ver);
                        vers.Add(ver);
                    }
                    execStatus.Close();
                }
                catch (Exception ex)
                {
                    string message = SeltaNo.Shared.ServerTools.GetEnglishMessage(ex.InnerException, false);

                    // A missing JALDEREN_VERSION table means an empty database, which is not an error;
                    // vers stays empty, and Max() on an empty List<Version> returns null.
                    if (message.ToLower().Contains("invalid object name 'jalderen_version'"))
                    {
                        _logger.DebugFormat("DB is empty - upgrade process will run latest creation script, and then run upgrade scripts");
                    }
                    else
                    {
                        _logger.ErrorFormat("Failed reading version from sql server db. Stop db upgrade process");
                        throw;
                    }

                }
            }

            // Keeps the highest version when the table holds several rows, and stores it in the
            // base Version property as well as returning it.
            Version = vers.Max();
            _logger.DebugFormat("Finished querying db version. Version found: {0}", Version);
            return Version;
        }

        /// <summary>
        /// Runs the base class's update statement for the given version on the Server it is given,
        /// so inside ExecuteScripts it joins the open transaction; true when at least one row
        /// changed.
        /// </summary>
        private bool UpdateVersion(Server server, Version version)
        {
            int affectedLines = server.ConnectionContext.ExecuteNonQuery(GetVersionUpdateSQL(version));
            _logger.InfoFormat("Updated to version {0}. {1} lines were affected", version, affectedLines);
            return (affectedLines > 0);
        }

        /// <summary>
        /// Writes Program.seltaNoVersion as the database version on a fresh connection outside any
        /// transaction, and returns whether a row changed.
        /// </summary>
        public override bool UpdateVersion()
        {
            bool updateVersionResult = false;
            SqlServerDataAccess da = new SqlServerDataAccess();
            SqlConnection conn = null;
            using (conn = (SqlConnection)da.GetConnection(ConnectionString))
            {
                try
                {
                    Server server = new Server(new ServerConnection(conn));
                    updateVersionResult = UpdateVersion(server, Program.seltaNoVersion);
                }
                catch (Exception ex)
                {
                    // An exception without an InnerException is not the missing-table case.
                    if (ex.InnerException != null && ex.InnerException.ToString().ToLower().Contains("invalid object name 'jalderen_version'"))
                    {
                        _logger.Fatal("DB is empty.Something went wrong during the update version process");
                        throw ex;
                    }
                    else
                    {
                        _logger.Fatal("Failed updating version in sql server db. Please contact Bravatia support");
                        throw;
                    }
                }
               
                _logger.DebugFormat("Upgrading db version to {0}, success={1}", Program.seltaNoVersion.ToString(), updateVersionResult);
                return updateVersionResult;
            }
        }

        /// <summary>
        /// Logs each informational message the server sends while a script runs, such as PRINT
        /// output.
        /// </summary>
        private void ConnectionContext_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            _logger.Debug($"Script Message: {e.Message}");
        }
    }
}
