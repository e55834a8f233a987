/*
 * Defines the shared upgrade logic for database servers whose subclasses run scripts and read and
 * write the stored version. BuildUpgradeScriptsList reads the script folder for DBType and keeps
 * either creation scripts or upgrade scripts, depending on whether Version is null. It drops any
 * script whose target version is above Program.seltaNoVersion and sorts the rest with VerComparer.
 * ExecuteDecider then turns that sorted list into a start index, so it depends on
 * BuildUpgradeScriptsList having run first. Subclasses supply the table name, SQL text and an
 * optional pre-script action through the protected members.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using BravaTia.Actions;

namespace BravaTia
{
    internal abstract class DBServerBase : IDBServer
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Evaluates to 10800 (3 × 60 × 60) and is shared with subclasses for their commands.
        /// </summary>
        protected const int CommandTimeout = 3 * 60 * 60;

        public abstract bool ExecuteScript(string scriptContent);

        public abstract void ExecuteScripts(int startIndex);

        public abstract Version QueryVersion();

        public abstract bool UpdateVersion();

        protected abstract string DBType
        {
            get;
        }

        protected abstract VersionComparer VerComparer
        {
            get;
        }

        /// <summary>
        /// Virtual so a subclass can point both the version query and the version update at a
        /// different table name.
        /// </summary>
        protected virtual string JALDEREN_VERSION
        {
            get { return "JALDEREN_VERSION"; }
        }

       protected virtual string GetVersionUpdateSQL(Version version)
        {
            return String.Format("UPDATE " + JALDEREN_VERSION + 
                                 " SET MAJOR = '{0}', MINOR = '{1}', BUILD = '{2}', REVISION = '{3}', VERSION_NAME = '{4}';", 
                                 version.Major.ToString(),
                                 version.Minor.ToString(),
                                 version.Build.ToString(),
                                 version.Revision.ToString(),
                                 version.ToString());
        }

       /// <summary>
       /// Returns all columns, and the subclass reading the result decides which ones form the
       /// Version.
       /// </summary>
       protected virtual string GetVersionQuerySQL()
       {
           return "SELECT * FROM " + JALDEREN_VERSION;
       }
        /// <summary>
        /// Null stands for a database with no recorded version. It switches BuildUpgradeScriptsList
        /// and ExecuteDecider into creation mode.
        /// </summary>
        protected Version Version
        {
            get; set;
        }

        /// <summary>
        /// Holds bare script names, without folder or .sql extension, sorted by VerComparer and
        /// filled by BuildUpgradeScriptsList.
        /// </summary>
        protected List<string> UpgradeScripts
        {
            get; set;
        }

        /// <summary>
        /// Files ending in upgrade.sql, in any letter case, are kept only when a version exists,
        /// and all other files only when it doesn't. In both modes a script is kept only if its
        /// target version does not exceed Program.seltaNoVersion.
        /// </summary>
        public void BuildUpgradeScriptsList()
        {
            _logger.DebugFormat("Building {0} scripts list for {1} database", Version == null ? "creation" : "upgrade", DBType);
            var FilesLocation = Tools.BuildScriptsFolder(DBType);
            //If version is not specified -> no scripts where executed -> build scripts list should have full creation + upgrade + post-upgrade scripts
            if (Version == null)
            {
                var filteredCollection = FilesLocation.Cast<string>().Where(s => 
                {
                    return (!s.ToLower().EndsWith("upgrade.sql") &&
                            Program.seltaNoVersion >= VerComparer.GetTargetVersion(Path.GetFileNameWithoutExtension(Path.GetFileName(s))));
                }).Select(s => Path.GetFileNameWithoutExtension(Path.GetFileName(s)));
                UpgradeScripts = filteredCollection.ToList();
            }
            else
            {
                var filteredCollection = FilesLocation.Cast<string>().Where(s => 
                {
                    return (s.ToLower().EndsWith("upgrade.sql") &&
                            Program.seltaNoVersion >= VerComparer.GetTargetVersion(Path.GetFileNameWithoutExtension(Path.GetFileName(s))));
                }).Select(s => Path.GetFileNameWithoutExtension(Path.GetFileName(s)));
                UpgradeScripts = filteredCollection.ToList();
            }

            // An empty result throws, so a successful call never leaves UpgradeScripts empty.
            if (UpgradeScripts.Count() > 0)
            {
                _logger.DebugFormat("Found {0} scripts.", UpgradeScripts.Count());
                UpgradeScripts.Sort(VerComparer);
            }
            else
                throw new Exception("No scripts found, stopping Upgrade process.");
        }

        /// <summary>
        /// Returns the position in UpgradeScripts where execution should begin, or -1. Example:
        /// current Version 2.1, sorted scripts targeting 2.0 and 2.2, seltaNoVersion 2.2. The 2.0
        /// script is not newer than 2.1, the 2.2 one is, so index 1 is returned.
        /// </summary>
        public int ExecuteDecider()
        {
            string scriptToRun = string.Empty;

            if (Version == null)
            {
                scriptToRun = VerComparer.GetCorrectCreationScript(UpgradeScripts);
                _logger.InfoFormat("DB is empty, latest creation script to run: {0}", scriptToRun);
            }
            else
            {
                foreach (string currScript in UpgradeScripts)
                {
                    Version version = VerComparer.GetTargetVersion(currScript);
                    if (Version < version && version <= Program.seltaNoVersion)
                    {
                        scriptToRun = currScript;
                        _logger.InfoFormat("Script {0} will be ran first.", currScript);
                        break;
                    }
                }
            }

            // If no script qualified, scriptToRun is still empty and FindIndex gives -1.
            int TargetVersionIndex = UpgradeScripts.FindIndex(x => x == scriptToRun);
            if (TargetVersionIndex == -1)
                _logger.InfoFormat("No upgrade is needed");

            return TargetVersionIndex;
        }

        /// <summary>
        /// The factory returns null when nothing has to happen before this script. Any failure,
        /// whether from creation or from Perform, is logged and rethrown with its original stack.
        /// </summary>
        protected void PerformPreScriptAction(Version targetVersion, string scriptName, string dbType, ActionParams actionParams)
        {
            try
            {
                IPreScriptAction preScriptAction = PreScriptActionFactory.Create(targetVersion, scriptName, dbType, actionParams);

                if (preScriptAction != null)
                {
                    _logger.InfoFormat("Performing PreScriptAction for version: {0}", targetVersion);
                    preScriptAction.Perform();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Performing PreScriptAction failed", ex);
                throw;
            }
        }
    }
}
