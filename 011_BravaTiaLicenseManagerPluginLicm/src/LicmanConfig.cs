/*
 * Builds the Licman command lists from the licman_appl_path setting. BuildCommands first writes
 * two small input files next to the plug-in DLL. If the setting names an existing file, it then
 * adds two commands to both the output list and the status list: one fed the licence input file,
 * then one fed the usage input file. LicmanCommander later runs them in that order and writes each
 * file to the tool's standard input. With a blank or missing path, nothing is added to either
 * list.
 */
using System;
using System.IO;
using System.Reflection;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    /// <summary>
    /// This class responsible for building Licman commands. 
    /// </summary>
    public class LicmanConfig : LicenseManagerConfig
    {
        #region public methods

        #region properties (read-only)

        /// <summary>
        /// Licence removal is not offered, and LicmanCommander.RemoveLicense refuses it as well.
        /// </summary>
        public override bool SupportsLicenseRemoval => false;

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return false;
        }
        #endregion properties

        #endregion public methods

        #region protected methods 

        /// <summary>
        /// Each input text is a digit, a platform newline ("\r\n" on Windows), then "x";
        /// CreateInputFiles writes it to a file exactly as it stands.
        /// </summary>
        readonly string _optUsage = "2" + Environment.NewLine + "x";
        readonly string _optLicense = "4" + Environment.NewLine + "x";

        /// <summary>
        /// The names are fixed, so every BuildCommands call rewrites the same two files in the
        /// plug-in folder.
        /// </summary>
        readonly string _optUsage_file_name = "Option2_input.txt";
        readonly string _optLicense_file_name = "Option4_input.txt";
        /// <summary>
        /// Full paths set by CreateInputFiles; both command builders read them, so CreateInputFiles
        /// must run first.
        /// </summary>
        string _optLicenseFullName;
        string _optUsageFullName;

        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            LMHostBase host = baseServer.LMHosts[0];
            // Runs before the path check, so the input files are rewritten even when no command is
            // added.
            CreateInputFiles();

            var userFile = _config["licman_appl_path"];
            // The setting must name an existing file; IsNullOrWhiteSpace also rejects the blank
            // default.
            if (!string.IsNullOrWhiteSpace(userFile) && File.Exists(userFile))
            {
                LicenseManagerCommandInfo[] outputFilePaths = BuildOutputCommandPerHost(host, userFile);
                LicenseManagerCommandInfo[] statusFilePaths = BuildStatusCommandPerHost(host, userFile);

                if (outputFilePaths != null)
                {
                    // Index 0 is the licence run and index 1 the usage run; the analyzer attaches
                    // usage rows only to licences it has already read, so this order matters.
                    _outputCommands.Commands.Add(outputFilePaths[0]);
                    _outputCommands.Commands.Add(outputFilePaths[1]);
                }
                if (statusFilePaths != null)
                {
                    _statusCommands.Commands.Add(statusFilePaths[0]);
                    _statusCommands.Commands.Add(statusFilePaths[1]);
                }
            }
        }

        private LicenseManagerCommandInfo[] BuildOutputCommandPerHost(LMHostBase host, string lmFilePath)
        {
            LicenseManagerCommandInfo[] commandInfo = new LicenseManagerCommandInfo[2] { new LicenseManagerCommandInfo(), new LicenseManagerCommandInfo() };

            // The tool path is read again from the setting, and its folder also becomes the
            // working directory in LicmanCommander.
            FileInfo fi = new FileInfo(_config["licman_appl_path"]);
            commandInfo[0].FileName = fi.Name;
            commandInfo[0].FilePath = fi.DirectoryName;
            // The argument names the menu input as "<file"; LicmanCommander writes that file to the
            // tool's standard input (no shell reads the redirection).
            commandInfo[0].Arguments += string.Format("<" + _optLicenseFullName);

            commandInfo[1].FileName = fi.Name;
            commandInfo[1].FilePath = fi.DirectoryName;
            commandInfo[1].Arguments += string.Format("<" + _optUsageFullName);

            return commandInfo;
        }

        /// <summary>
        /// Builds the same two commands as BuildOutputCommandPerHost, in the same order.
        /// </summary>
        private LicenseManagerCommandInfo[] BuildStatusCommandPerHost(LMHostBase host, string lmFilePath)
        {
            LicenseManagerCommandInfo[] commandInfo = new LicenseManagerCommandInfo[2] { new LicenseManagerCommandInfo(), new LicenseManagerCommandInfo() };

            FileInfo fi = new FileInfo(_config["licman_appl_path"]);
            commandInfo[0].FileName = fi.Name;
            commandInfo[0].FilePath = fi.DirectoryName;
            commandInfo[0].Arguments += string.Format("<" + _optLicenseFullName);

            commandInfo[1].FileName = fi.Name;
            commandInfo[1].FilePath = fi.DirectoryName;
            commandInfo[1].Arguments += string.Format("<" + _optUsageFullName);

            return commandInfo;
        }

        private void CreateInputFiles()
        {
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            var last = codeBase.LastIndexOf("/");
            // The folder of the plug-in DLL as a local path (file:///C:/x/ on Windows, file:///x/ on Linux).
            var pathToPlugin = new Uri(codeBase.Substring(0, last + 1)).LocalPath;
            _optLicenseFullName = pathToPlugin + _optLicense_file_name;
            _optUsageFullName = pathToPlugin + _optUsage_file_name; ;
            // With append set to false each call overwrites the files, so the plug-in folder must
            // be writable.
            StreamWriter swUsage = new StreamWriter(_optUsageFullName, false);
            StreamWriter swLicense = new StreamWriter(_optLicenseFullName, false);
            
            swUsage.Write(_optUsage);
            swLicense.Write(_optLicense);
            
            swUsage.Close();
            swLicense.Close();
        }



        #endregion protected methods
    }
}
