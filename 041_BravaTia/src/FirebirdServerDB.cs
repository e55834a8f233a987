/*
 * Upgrades a Firebird database by running ordered upgrade scripts and recording the version
 * reached after each one. The connection string is either passed in directly or built from
 * Firebird credentials. ExecuteScripts walks UpgradeScripts from a start index and stops at the
 * first script whose target version is above Program.seltaNoVersion. For each script it runs a
 * pre-script action, then hands the script text to ExecuteDDL, which splits it with FbScript and
 * runs each statement in its own connection and transaction. QueryVersion reads the stored version
 * and treats a missing version table as an empty database.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using log4net;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BravaTia
{
    /// <summary>
    /// class for handling FireBird SQL upgrade
    /// </summary>
    class FirebirdServerDB : DBServerBase
    {
        /// <summary>
        /// An explicit connection string takes precedence. Otherwise the credentials must be
        /// exactly FirebirdconnecionCredentials, because GetType equality rejects subclasses, and
        /// anything else throws. When connectionString is empty, connectionStr is dereferenced, so
        /// it must not be null then.
        /// </summary>
        public FirebirdServerDB(AbstConnectionCredentials connectionStr, string connectionString = null)
        {
            if (!string.IsNullOrEmpty(connectionString))
            {
                ConnectionString = connectionString;
            }
            else if (connectionStr.GetType() == typeof(FirebirdconnecionCredentials))
            {
                updateConnectionString(connectionStr);
            }
            else
            {
                throw new Exception("Trying to create a new Firebird server database." +
                    "Failed creating new object - no Firebird server connection string found.");
            }
        }

        /// <summary>
        /// Removes whole lines that begin with "--" and end in a newline before parsing, because
        /// Multiline makes ^ match at every line start. For "--adds table\nCREATE TABLE T (A INT);"
        /// only the CREATE statement remains. A final comment line with no trailing newline does
        /// not match and is kept.
        /// </summary>
        private static readonly Regex CommentFinder = new Regex(@"^--.+\n", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Separator printed above and below each command text by LogCommand.
        /// </summary>
        private static string SCRIPT_CMD_LINE = "-----------------------------------------------------------";

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private VersionComparer _verComparer = new VersionComparer('f');

        public string ConnectionString { get; set; }

        protected override string DBType
        {
            get
            {
                return "Firebird";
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
        /// The loop breaks at the first script above Program.seltaNoVersion, so nothing listed
        /// after it runs, even a lower one; the list order therefore matters. The version is
        /// written after every successful script, so a failure leaves the database marked with the
        /// last script that completed. firstrun starts true, so an empty list or a startIndex past
        /// the end finishes without error.
        /// </summary>
        public override void ExecuteScripts(int startIndex = 0)
        {
            var firstrun = true;
            _logger.DebugFormat("Starting running upgrade scripts for firebird db.");
            try
            {
                for (int i = startIndex; i < this.UpgradeScripts.Count; i++)
                {
                    string script = this.UpgradeScripts[i];
                    var version = VerComparer.GetTargetVersion(script);
                    if (version > Program.seltaNoVersion)
                    {
                        _logger.DebugFormat("Not running script name: {0} because it is irrelevant to BravaTia Server release {1}", script, Program.seltaNoVersion);
                        break;
                    }

                    // The pre-script action runs before the script file is opened and gets only
                    // the connection string, not an open connection.
                    PerformPreScriptAction(version, script, this.DBType, new Actions.ActionParams(ConnectionString));
                    _logger.InfoFormat("Start running script name {0}", script);

                    using (System.IO.StreamReader sr = Tools.ReadFromScript("Firebird", script))
                    {
                        // ExecuteDDL reports failure by returning false instead of throwing. This
                        // flag drives both the break here and the exception thrown after the loop.
                        firstrun = ExecuteDDL(sr);
                        if (!firstrun)
                        {
                            _logger.FatalFormat("Failed running script {0}. Stopping the upgrade", script);
                            break;
                        }
                        UpdateVersion(version);
                        _logger.InfoFormat("finished running script name {0}", script);
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.Error("Executing fb script failed.", ex);
                throw ex;
            }
            // Reached only when no exception escaped. A false result from ExecuteDDL becomes an
            // exception here, so callers still see the failure.
            if (!firstrun)
            {
                throw new Exception("Failed running upgrade script, upgrade stopped.");
            }
            _logger.Info("Running all firebird upgrade scripts for firebird completed.");
        }

        /// <summary>
        /// Accepts only exactly-typed Firebird credentials and throws for any other type.
        /// ServerType true selects the embedded server, false the default one. Pooling is off, so
        /// disposing a connection releases it at once. The user name and database path are logged,
        /// but the password is not.
        /// </summary>
        public void updateConnectionString(AbstConnectionCredentials credentials)
        {
            FirebirdconnecionCredentials newCreds = new FirebirdconnecionCredentials();
            if (credentials.GetType() == typeof(FirebirdconnecionCredentials))
            {
                newCreds = (FirebirdconnecionCredentials)credentials;
                FbConnectionStringBuilder cs = new FbConnectionStringBuilder();
                cs.Database = newCreds.FBPath;
                _logger.InfoFormat("User name: {0}", newCreds.UserName);
                cs.UserID = newCreds.UserName;
                cs.Password = newCreds.Password;
                cs.ServerType = (newCreds.ServerType == true ? FbServerType.Embedded : FbServerType.Default);
                cs.Pooling = false;
                _logger.InfoFormat("Database path: {0}", newCreds.FBPath);
                cs.Charset = "UTF8";
                ConnectionString = cs.ToString();

                if (ConnectionString == null || ConnectionString == string.Empty)
                {
                    throw new Exception("Connection string is empty or null.");
                }
            }
            else
            {
                throw new Exception("Connection string is empty or null.");
            }
        }

        public override Version QueryVersion()
        {
            var results = new List<Version>();
            object versionObj = null;
            var dataAccess = new FirebirdDataAccess();
            FbConnection conn = null;
            using (conn = (FbConnection)dataAccess.GetConnection(ConnectionString))
            {
                try
                {
                    FbCommand cmd = new FbCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT VERSION_NAME FROM " + this.JALDEREN_VERSION;
                    // The query runs only if the connection from FirebirdDataAccess is already
                    // open; otherwise versionObj stays null.
                    if (cmd.Connection.State == ConnectionState.Open)
                    {
                        var results1 = cmd.ExecuteScalar();
                        if (results1 != null)
                        {
                            versionObj = Convert.ToString(results1);
                        }
                    }
                }
                catch (FbException fbException)
                {
                    // The error is matched on its English message text. "Table unknown" is
                    // swallowed as an empty database.
                    if (ServerTools.GetEnglishMessage(fbException, false).Contains("Table unknown"))
                    {
                        _logger.DebugFormat($"DB is empty - upgrade process will run latest creation script, and then run upgrade scripts");
                    }
                    else
                    {
                        _logger.Error($"Querying fierbird db for version failed. Stopping upgrade process", fbException);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Querying fierbird db for version failed. Stopping upgrade process", ex);
                    throw;
                }
            }

            if (versionObj != null)
            {
                // new Version throws if the stored text is not two to four dot-separated numbers.
                this.Version = new Version((string)versionObj);
            }
            if (this.Version != null)
            {
                _logger.InfoFormat("Firebird db version is: {0}", this.Version);
            }

            return this.Version;
        }

        public override bool UpdateVersion()
        {
            return UpdateVersion(Program.seltaNoVersion);
        }
        /// <summary>
        /// Runs the SQL from GetVersionUpdateSQL on a new connection, outside the transactions
        /// ExecuteDDL used. Returns true only when at least one row changed.
        /// </summary>
        private bool UpdateVersion(Version version)
        {
            int numberOfEffectedRows = 0;
            var dataAccess = new FirebirdDataAccess();

            using (var connection = (FbConnection)dataAccess.GetConnection(ConnectionString))
            {
                FbCommand cmd = new FbCommand(this.GetVersionUpdateSQL(version), connection);
                numberOfEffectedRows = cmd.ExecuteNonQuery();
                _logger.InfoFormat("Update to version {0}, {1} lines affected", version, numberOfEffectedRows);
            }

            return numberOfEffectedRows > 0;
        }

        /// <summary>
        /// Reads the whole script, strips comment lines, and lets FbScript split the text into
        /// statements. Statements containing "SET AUTODDL ON", or whose statement type name starts
        /// with "Set", are skipped. Every other statement gets a new connection and a transaction
        /// committed right after it runs, so statements before a failing one stay applied. Any
        /// exception is logged and turns into a false return.
        /// </summary>
        private bool ExecuteDDL(System.IO.TextReader sqltr)
        {
            if (sqltr == null)
                throw new ArgumentNullException("sqltr");
            bool bSucceeded = false;
            try
            {
                string text = sqltr.ReadToEnd();
                FbScript fbScript = new FbScript(CommentFinder.Replace(text, string.Empty));
                fbScript.Parse();

                List<FbStatement> results = fbScript.Results;
                foreach (FbStatement item in results)
                {

                    if (!item.Text.Contains("SET AUTODDL ON") && !item.StatementType.ToString().StartsWith("Set"))
                    {

                        FbCommand command = new FbCommand(item.Text);
                        command.CommandType = CommandType.Text;
                        var connection = command.Connection = new FbConnection(ConnectionString);
                        try
                        {
                            command.Connection.Open();
                            using (FbTransaction transaction = command.Connection.BeginTransaction())
                            {
                                command.CommandType = CommandType.Text;
                                command.CommandTimeout = CommandTimeout; //bypass the default timeout 30sec
                                command.Transaction = transaction;
                                LogCommand(command, item.StatementType);
                                command.ExecuteNonQuery();
                                transaction.Commit();
                            }
                        }
                        finally
                        {
                            if (connection != null)
                            {
                                // Runs after every statement, whether it succeeded or threw.
                                connection.Dispose();
                            }
                        }
                    }
                }
                // Reached only after every statement has run. An exception from any statement
                // skips this line, and the method returns false.
                bSucceeded = true;
            }
            catch (FbException fbex)
            {
                _logger.Error($"Firebird Error occurred during sql execution. Closing DB connection.", fbex);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred during sql execution. Closing DB connection.", ex);
            }
            return bSucceeded;
        }

        /// <summary>
        /// Logs the statement type, then the command text between two separator lines, each on its
        /// own line. The placeholders are {3} type, {0} newline, {1} separator and {2} text.
        /// </summary>
        private static void LogCommand(FbCommand command, SqlStatementType statementType)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            _logger.DebugFormat("Executing {3} command:{0}{1}{0}{2}{0}{1}",
                Environment.NewLine,
                SCRIPT_CMD_LINE,
                command.CommandText,
                statementType);
        }
    }
}
