/*
 * Chooses between an unattended upgrade of one database and the interactive upgrade of every
 * configured database. With skipUI set, a DBServerCreator built from the config location,
 * connection string and type yields one database for DBUpgradeProcess, and any failure there
 * becomes an exception; otherwise the configured databases feed the AllDBUpgradeProcess dialog.
 */
using log4net;
using System;
using System.Collections.Generic;
using Actor = BravaTia;

namespace BravaTia
{
    public class StartUIDecider
    {
        private readonly static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public void Decider
        (
            bool skipUI, string serverConfigLoc, string seltaNoLocation, string connectionString, string databaseType
        )
        {
            Actor.DBUpgradeProcess updgradeDb = new Actor.DBUpgradeProcess();

            if (skipUI)
            {
                // A null server and a failed upgrade raise the same exception, so the message
                // alone does not tell which one happened.
                IDBServer dBServer = BuildConfiguredDBServer(serverConfigLoc, seltaNoLocation, connectionString, databaseType);

                if (dBServer != null)
                {
                    if (!updgradeDb.RunUpgrade(dBServer, null))
                    {
                        throw new Exception("Failed running DB upgrade. Reason: failed Building selected db as configured in BravaTia DB configuration");
                    }
                }
                else
                {
                    throw new Exception("Failed running DB upgrade. Reason: failed Building selected db as configured in BravaTia DB configuration");
                }
            }
            else
            {
                AllDBUpgradeProcess allUpgradeDb = new AllDBUpgradeProcess
                (
                    BuildDBConfigurationList(serverConfigLoc), 
                    seltaNoLocation
                );

                // Only an Abort result opens the log file; every other result just returns.
                if (allUpgradeDb.ShowDialog() == System.Windows.Forms.DialogResult.Abort)
                {
                    Tools.OpenLogWindow();
                }
            }
        }

        private IDBServer BuildConfiguredDBServer(string serverConfigLoc, string seltaNoLocation, string connectionString, string databaseType)
        {
            DBServerCreator dBServerCreator = new DBServerCreator(serverConfigLoc, connectionString, databaseType);
            return dBServerCreator.CreateDBServer();
        }

        private List<Actor.AbstConnectionCredentials> BuildDBConfigurationList(string serverConfigLoc)
        {
            // Only the config location is needed to list the databases, so the connection string
            // and type are passed as null.
            DBServerCreator dBServerCreator = new DBServerCreator(serverConfigLoc, null, null);
            var list = dBServerCreator.LoadAllConfiguredDB();

            return list;
        }
    }
}
