using System;
using System.ComponentModel;
using System.Reflection;
using BravaTia.Shared.Public;
using log4net;

namespace BravaTia
{
    public class DBUpgradeProcess
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Executes the chain of commands that is the upgrade process
        /// </summary>
        /// <param name="selectedServer">The database to upgrade</param>
        /// <param name="worker">Back Ground Worker when run from GUI and null when running from command line</param>
        /// <returns></returns>
        public bool RunUpgrade(IDBServer selectedServer, BackgroundWorker worker)
        {
            bool retVal = false;
            Version currVersion = null;
            try
            {
                currVersion = selectedServer.QueryVersion();
                // An empty database first runs the creation scripts. currVersion stays null, so
                // the upgrade block below runs as well.
                if (currVersion == null)//Means DB is empty
                {
                    selectedServer.BuildUpgradeScriptsList();
                    int targetVersionIndex = selectedServer.ExecuteDecider();
                    // Point in time where the db version is either -
                    // 1. updated to the latest or 2. To what BravaTia supports.
                    selectedServer.ExecuteScripts(targetVersionIndex);
                    // Query version after execution
                    selectedServer.QueryVersion();
                }

                // The revision is set to 0, so a database that differs from the server only in
                // revision counts as up to date.
                if (currVersion == null || currVersion < new Version(Program.seltaNoVersion.Major, Program.seltaNoVersion.Minor , Math.Max(Program.seltaNoVersion.Build, 0), 0))
                {
                    selectedServer.BuildUpgradeScriptsList();
                    int targetVersionIndex = selectedServer.ExecuteDecider();
                    // No scripts to execute so return
                    if (targetVersionIndex == -1)
                    {
                        _logger.Info("No upgrade is needed.");
                    }
                    else
                    {
                        //ExecuteScripts() also executes all POST UPGRADE scripts pushed into UpgradeScripts list
                        _logger.DebugFormat("Start upgrading BravaTia DB.");
                        selectedServer.ExecuteScripts(targetVersionIndex);
                        _logger.DebugFormat("Upgrading db scripts finished successfully.");
                    }
                    _logger.Info("Updating db version.");
                    // The version is written even when no script ran, so the stored version
                    // becomes the server version.
                    selectedServer.UpdateVersion();
                    _logger.Info("BravaTia DB Version updated successfully");
                    Program.UpdatedVersion = Program.seltaNoVersion;
                    retVal = true;
                }
                else
                {
                    _logger.Info("The DB is up-to-date, no upgrade is needed");
                    Program.UpdatedVersion = currVersion;
                    Program.NoUpgradeNeeded = true;
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Upgrade failed. Stopping upgrade process:", ex);
                if (worker != null)
                {
                    worker.ReportProgress(0, "Upgrade Failed");
                }
                else
                {
                    string tmp = Tools.GetLogFileLocation();
                    Console.Error.Write(tmp);
                }
            }

            // we return true if the upgrade succeed or no upgrade was needed
            return retVal;
        }
    }
}
