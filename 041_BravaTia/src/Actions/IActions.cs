/*
 * Holds connection settings in ActionParams and uses a static factory to choose the action that
 * runs before a script, based on the target version and the script name. The factory returns null
 * unless both checks match.
 */
using System;
using System.Data.Common;
using System.Linq;

namespace BravaTia.Actions
{
    public class ActionParams
    {
        public ActionParams(string connectionString) : this(connectionString, null)
        {
        }

        public ActionParams(string connectionString, DbConnection connection)
        {
            ConnectionString = connectionString;
            Connection = connection;
        }

        public string ConnectionString { get; set; }
        public DbConnection Connection { get; set; }
    }

    public interface IPreScriptAction
    {
        void Perform();
    }

    public class PreScriptActionFactory
    {
        public static IPreScriptAction Create(Version targetVersion, string scriptName, string dbType, ActionParams actionParams)
        {
            IPreScriptAction action = null;
            switch (targetVersion.ToString())
            {
                case "3.2.0.0":
                    // Lower-casing first means a name such as "DB_Upgrade.sql" still matches.
                    if (scriptName.ToLower().Contains("upgrade"))
                    {
                        action = new PreV3200Action(dbType, actionParams);
                    }
                    break;
            }

            // Stays null when no case applies, so callers must check before calling Perform.
            return action;
        }
    }
}
