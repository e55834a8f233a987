/*
 * Static helpers for the upgrade tool: finding the per-database scripts folder beside the running
 * assembly and opening scripts in it, reading the product version of SeltaNo.exe, finding and
 * opening the log4net log file, and opening any config file to read the server's application
 * settings section.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace BravaTia
{
    static class Tools
    {
        private readonly static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        public static string[] BuildScriptsFolder(string dbType)
        {
            // Returns full paths of the files directly in that folder, without subfolders; a
            // missing folder throws DirectoryNotFoundException.
            string[] scriptFiles = Directory.GetFiles(GetLocalScriptsFolderPath(dbType));

            return scriptFiles;
        }

        #region private help methods

        static string GetLocalScriptsFolderPath(string dbType)
        {
            // For dbType SqlServer this is the scripts\SqlServer folder beside the assembly.
            return Path.Combine(AssemblyDirectory, "scripts", dbType);
        }

        static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so its path is escaped; unescaping turns sequences such
                // as %20 back into the characters of the real folder name.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);

                return Path.GetDirectoryName(path);
            }
        }

        public static StreamReader ReadFromScript(string dbType, string scriptName)
        {
            // Callers pass the name without its extension and must dispose the returned reader.
            scriptName = scriptName + ".sql";
            return new StreamReader(Path.Combine(GetLocalScriptsFolderPath(dbType), scriptName));
        }
        #endregion

        #region Log4Net
        public static void OpenLogWindow()
        {
            // Opens the first log4net file appender's file with its default shell handler.
            // Mono starts no handler for a file that is no program: the log then stays unopened.
            try { Process.Start(GetLogFileLocation()); }
            catch (System.ComponentModel.Win32Exception ex) { _logger.Warn("Could not open the log file", ex); }
        }

        public static Version GetSeltaNoVersion(string path)
        {
            Version ver = null;
            try
            {
                // A missing exe makes GetExeVersion return null, so the Version constructor
                // throws, which is logged here and rethrown; a product version that is not dotted
                // numbers throws the same way.
                ver = new Version(GetExeVersion(Path.Combine(path, "SeltaNo.exe")));
            }
            catch (Exception ex)
            {

                _logger.Error(string.Format("Error getting BravaTia Server version in path {0}", path), ex);
                throw;
            }

            return ver;
        }

        static string GetExeVersion(string path)
        {
            string version = null;
            try
            {
                if (File.Exists(path))
                {
                    // ProductVersion is the version string stored in the file's version resource.
                    version = FileVersionInfo.GetVersionInfo(path).ProductVersion;
                }
                else
                {
                    _logger.ErrorFormat("Path does not exist : {0}", path);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed retriving jalderen version from path {0}", path), ex);
                throw;
            }

            return version;
        }

        public static string GetLogFileLocation()
        {
            Hierarchy h = (Hierarchy)LogManager.GetRepository();
            IEnumerable<FileAppender> appenders = h.Root.Appenders.OfType<FileAppender>();

            // Only the root logger's appenders are searched, and the first FileAppender found
            // decides the file.
            return appenders.FirstOrDefault().File;
        }

        #endregion Log4Net

        #region Load Config Files
        public static ClientSettingsSection LoadServer_Settings(string configfile)
        {
            // The section is looked up by the server's own settings class name, so the file must
            // be the server's config rather than this tool's.
            ClientSettingsSection serverSec = OpenConfigFile(configfile).GetSectionGroup("applicationSettings").Sections.Get("BravaTia.Server.Properties.Settings") as ClientSettingsSection;

            if (serverSec == null)
            {
                _logger.DebugFormat("Loading db configuration file - failed. AllDBUpgrade process will stop");
                throw new Exception(string.Format("No configuration file found. config file path is {0}", configfile));
            }

            return serverSec;
        }

        public static System.Configuration.Configuration OpenConfigFile(string configfile)
        {
            var configfileMap = new ExeConfigurationFileMap { ExeConfigFilename = (configfile) };
            // With ConfigurationUserLevel.None only the mapped file is read, without per-user
            // settings.
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configfileMap, ConfigurationUserLevel.None);

            return config;
        }
        #endregion
    }
}
