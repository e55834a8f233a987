/*
 * Upgrades a MySQL database through the Devart provider. The connection string is passed in or
 * built from MySqlConnectionCredentials. ExecuteScripts runs each applicable upgrade script over
 * one open connection. For each script, a transaction is begun before the pre-script action, the
 * script is executed, the version row is updated, and the transaction is committed; a failure
 * rolls back the transaction still open. QueryVersion reads all version rows and keeps the
 * highest, counting a missing table as an empty database.
 */
using Devart.Data.MySql;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BravaTia
{
    class MySqlServerDB : DBServerBase
    {
        /// <summary>
        /// An explicit connection string wins. Otherwise the credentials must be exactly
        /// MySqlConnectionCredentials, as GetType equality rejects subclasses, and anything else
        /// throws.
        /// </summary>
        public MySqlServerDB(AbstConnectionCredentials connectionStr, string connectionString = null)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                ConnectionString = connectionString;
            }
            else if (connectionStr.GetType() == typeof(MySqlConnectionCredentials))
            {
                updateConnectionString(connectionStr);
            }
            else
            {
                throw new Exception("Trying to create a new MySql server database, Failed creating new object - no MySql server connection string found.");
            }
        }

        private string ConnectionString { get; set; }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private VersionComparer _verComparer = new VersionComparer('m');
        /// <summary>
        /// Overrides the base table name with a lowercase one. This matters on MySQL servers that
        /// compare table names case-sensitively.
        /// </summary>
        protected override string JALDEREN_VERSION
        {
            get
            {
                return "jalderen_version";
            }
        }

        protected override string DBType
        {
            get
            {
                return "MySql";
            }
        }

        protected override VersionComparer VerComparer
        {
            get { return _verComparer; }
        }
        public override bool ExecuteScript(string scriptContent)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// One connection serves all scripts and is disposed when the method ends. Scripts are
        /// taken in list order from startIndex, and the loop stops at the first one whose target
        /// version exceeds Program.seltaNoVersion. The pre-script action receives the same open
        /// connection after the transaction has begun. The version update runs before the commit.
        /// </summary>
        public override void ExecuteScripts(int startIndex = 0)
        {

            _logger.DebugFormat("Starting running upgrade scripts for sql server db.");

            MySqlConnection mysqlConnection = null;

            // Holds the transaction of the script in progress. It is reset to null after each
            // commit, so the catch block rolls back only an uncommitted one.
            MySqlTransaction transaction = null;

            using (mysqlConnection = (MySqlConnection)new MySqlDataAccess().GetConnection(ConnectionString))
            {


                try
                {
                    for (int i = startIndex; i < this.UpgradeScripts.Count; i++)
                    {
                        string script = this.UpgradeScripts[i];
                        var version = VerComparer.GetTargetVersion(script);
                        if (version <= Program.seltaNoVersion)
                        {
                            _logger.InfoFormat("Start running script name {0}", script);
                            using (System.IO.StreamReader sr = Tools.ReadFromScript("MySql", script))
                            {
                                using (MySqlScript MySqlScript = new MySqlScript(sr, mysqlConnection))
                                {
                                    MySqlScript.CommandTimeout = CommandTimeout;
                                    // Each statement the script executes is logged through
                                    // Script_MySqlStatementExecute.
                                    MySqlScript.MySqlStatementExecute += Script_MySqlStatementExecute;

                                    //transaction must start here if not MySqlScript.Execute will use default isolation level and will return error code 1568(isolation level wrong)
                                    transaction = mysqlConnection.BeginTransaction();
                                    PerformPreScriptAction(version, script, this.DBType, new Actions.ActionParams(ConnectionString, mysqlConnection));

                                    // MySQL commits DDL statements implicitly, so a later rollback
                                    // undoes only changes that were not already committed this
                                    // way.
                                    MySqlScript.Execute();
                                    UpdateVersion(mysqlConnection, version);
                                    transaction.Commit();
                                    transaction = null;
                                    _logger.InfoFormat("Finished running script {0}.", script);
                                }
                            }
                        }
                        else
                        {
                            _logger.DebugFormat("Not running script name: {0} because it is irrelevant to BravaTia Server release {1}", script, Program.seltaNoVersion);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is also written to the console. Any open transaction is rolled
                    // back and the exception is rethrown, while scripts committed earlier stay
                    // applied.
                    _logger.Error("Error occurred during script execution.Stopping Upgrade process...", ex);
                    Console.WriteLine(ex);
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    throw;
                }

                _logger.DebugFormat("Connection to my sql closed. Finished running upgarde/creation scripts.");

            }
        }

        /// <summary>
        /// Logs each statement MySqlScript executes with its line number, its position in the line
        /// and its text.
        /// </summary>
        private void Script_MySqlStatementExecute(object sender, MySqlStatementExecuteEventArgs e)
        {
            _logger.InfoFormat("Processed line: {0} position: {1}:\r\n{2}",
                        e.LineNumber,
                        e.LinePosition,
                        e.Text);
        }


        /// <summary>
        /// Builds the connection string from exactly-typed MySQL credentials and logs each part
        /// except the password. Any other credential type throws ArgumentException. Convert.ToInt32
        /// throws if Port cannot be converted to an integer.
        /// </summary>
        private void updateConnectionString(AbstConnectionCredentials credentials)
        {

            MySqlConnectionCredentials MySqlcredentials = new MySqlConnectionCredentials();
            if (credentials.GetType() == typeof(MySqlConnectionCredentials))
            {
                MySqlcredentials = (MySqlConnectionCredentials)credentials;

                _logger.DebugFormat("Building connection string");
                var MySqlConnectionString = new MySqlConnectionStringBuilder();
                MySqlConnectionString.Server = MySqlcredentials.Server;
                _logger.DebugFormat("Server: {0}", MySqlcredentials.Server);
                MySqlConnectionString.Port = Convert.ToInt32(MySqlcredentials.Port);
                _logger.DebugFormat("Port: {0}", MySqlcredentials.Port);
                MySqlConnectionString.Database = MySqlcredentials.DBName;
                _logger.DebugFormat("Database: {0}", MySqlcredentials.DBName);
                MySqlConnectionString.UserId = MySqlcredentials.UserName;
                _logger.DebugFormat("User Name: {0}", MySqlcredentials.UserName);
                MySqlConnectionString.Password = MySqlcredentials.Password;
                // Default for commands that set no timeout of their own. Script runs set
                // CommandTimeout explicitly through MySqlScript.
                MySqlConnectionString.DefaultCommandTimeout = 0;
                this.ConnectionString = MySqlConnectionString.ToString();

                if (string.IsNullOrEmpty(this.ConnectionString))
                {
                    throw new Exception("Connection string is empty or null.");
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Unexpected type of credentials. Type is {0}", credentials.GetType()));
            }
        }

        public override Version QueryVersion()
        {
            _logger.DebugFormat("Start querying the mysql db version");
            MySqlDataReader reader = null;
            var dataAccess = new MySqlDataAccess();
            List<Version> results = new List<Version>();
            using (var connection = (MySqlConnection)dataAccess.GetConnection(ConnectionString))
            {

                try
                {
                    using (var cmd = new MySqlCommand(GetVersionQuerySQL(), connection))
                    {
                        reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            _logger.DebugFormat("Reading version from MySQL db....: {0}.{1}.{2}.{3}", reader["MAJOR"].ToString(),
                                reader["MINOR"].ToString(), reader["BUILD"].ToString(), reader["REVISION"].ToString());

                            Version version = new Version(Convert.ToInt16(reader["MAJOR"].ToString()), Convert.ToInt16(reader["MINOR"].ToString()), Convert.ToInt16(reader["BUILD"]
                                .ToString()), Convert.ToInt16(reader["REVISION"].ToString()));
                            results.Add(version);
                        }
                        reader.Close();

                    }
                }
                catch (Exception ex)
                {
                    // MySQL error 1146 (table does not exist) means an empty database, and the
                    // method returns without a version. All other errors are logged and rethrown.
                    if (ex is MySqlException)
                    {
                        if ((ex as MySqlException).ErrorCode == 1146)
                        {
                            _logger.DebugFormat($"DB is empty - upgrade process will run latest creation script, and then run upgrade scripts");
                        }
                        else
                        {
                            _logger.Error("Error occurred while querying mysql db version. Upgrade will not proceed", ex);
                            throw;
                        }
                    }
                    else
                    {
                        // Unlike the MySqlException branch, this log line carries no exception
                        // object. The exception is still rethrown.
                        _logger.ErrorFormat($"Error occurred while querying mysql db version. Upgrade will not proceed");
                        throw;
                    }
                }
            }
            // Max over an empty list of a reference type returns null. So an empty table, or a
            // missing one, overwrites Version with null.
            this.Version = results.Max();
            if (Version != null)
            {
                _logger.DebugFormat("Finished querying the MySql db version. DB version is {0}", this.Version);
            }

            return this.Version;
        }

        /// <summary>
        /// Opens its own connection and records Program.seltaNoVersion as the current version.
        /// </summary>
        public override bool UpdateVersion()
        {
            bool result = false;
            using (var connection = (MySqlConnection)new MySqlDataAccess().GetConnection(ConnectionString))
            {
                result = UpdateVersion(connection, Program.seltaNoVersion);
            }

            return result;
        }
        /// <summary>
        /// Runs the update SQL on the given connection. Inside ExecuteScripts it therefore runs
        /// while the script's transaction is still open, before the commit. Returns true only when
        /// at least one row changed.
        /// </summary>
        private bool UpdateVersion(MySqlConnection connection, Version version)
        {
            int numberOfEffectedRows = 0;

            using (MySqlCommand cmd = new MySqlCommand(this.GetVersionUpdateSQL(version), connection))
            {
                numberOfEffectedRows = cmd.ExecuteNonQuery();
                _logger.InfoFormat("Update to version {0}, {1} lines were affected", version, numberOfEffectedRows);
            }

            return numberOfEffectedRows > 0;
        }
    }
}
