/*
 * Derives the version a script targets from its file name, then uses it to order scripts and to
 * pick the creation script for the running server.
 */
using log4net;
using System;
using System.Collections.Generic;

namespace BravaTia
{
    class VersionComparer : IComparer<string>
    {
        private readonly static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly char dbPrefix;

        public VersionComparer(char prefix)
        {
            dbPrefix = prefix;
        }
        /// <summary>
        /// Orders script names by target version, so sorting with this comparer puts older targets
        /// first.
        /// </summary>
        public int Compare(string x, string y)
        {
            Version _x = GetTargetVersion(x);
            Version _y = GetTargetVersion(y);

            return _x.CompareTo(_y);
        }

        public Version GetTargetVersion(string scriptName)
        {
            string verStr;
            // Trace: a_upgrade_3.1_3.2.0s gives part 3 = 3.2.0s, cut at 's' to 3.2.0; when part 3
            // itself holds "upgrade", part 2 is used instead, and names without "upgrade" always
            // use part 2. Too few parts throw IndexOutOfRangeException.
            if (scriptName.ToLower().Contains("upgrade"))
            {
                verStr = scriptName.Split('_')[3].ToLower().Split(dbPrefix)[0].TrimEnd('.');
                if (verStr.ToLower().Contains("upgrade"))
                {
                    verStr = scriptName.Split('_')[2].ToLower().Split(dbPrefix)[0].TrimEnd('.');
                }
            }
            else
            {
                verStr = scriptName.Split('_')[2].ToLower().Split(dbPrefix)[0].TrimEnd('.');
            }
            return ReleaseVersion(new Version(verStr));
        }

        /// <summary>
        /// From 3.4 on the revision refers to a hotfix release and counts as 0, and a missing build
        /// counts as 0 too; earlier versions are returned as they are.
        /// </summary>
        public static Version ReleaseVersion(Version version)
        {
            if (version >= new Version(3, 4))
            {
                version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), 0);
            }

            return version;
        }

        public string GetCorrectCreationScript(List<string> scripts)
        {
            _logger.DebugFormat("Selecting the correct creation script to run....");
            // Starts from the first script even if it targets a newer version, then moves to any
            // later one newer than the current pick yet not above Program.seltaNoVersion; ties
            // keep the earlier one, and an empty list throws.
            string targetScript = scripts[0];
            for (int i = 1; i < scripts.Count; i++)
            {
                Version ver = GetTargetVersion(scripts[i]);
                if (GetTargetVersion(targetScript) < ver && ver <= Program.seltaNoVersion)
                {
                    targetScript = scripts[i];
                }
            }

            _logger.DebugFormat("Finished selecting the correct creation script, creation script selected is {0} ", targetScript);
            return targetScript;
        }

    }
}
