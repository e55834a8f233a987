/*
 * Builds the external command from the splm_path setting. When the path is not blank and points to
 * an existing file, one command is added to both the output and the status command lists. That
 * command uses the file's directory and name with the argument -m. Otherwise no command is added.
 */
using System;
using System.IO;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;


namespace BravaTia.LicenseManager.Plugin.SPLM
{
    public class SPLMConfig: LicenseManagerConfig
    {
        internal string LmutilName { get; set; }
        internal string LmutilFolder { get; set; }

        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            var splm_path = _config["splm_path"];

            if (!string.IsNullOrWhiteSpace(splm_path))
            {
                FileInfo exePath;
                string lmArguments;
                // BuildCommand reads splm_path again and returns the executable's FileInfo
                // together with the fixed -m argument.
                if (File.Exists(splm_path))
                {
                    BuildCommand(out exePath, out lmArguments);
                    _outputCommands.Commands.Add(new LicenseManagerCommandInfo { FilePath = exePath.DirectoryName, Arguments = lmArguments, FileName = exePath.Name });
                    _statusCommands.Commands.Add(new LicenseManagerCommandInfo { FilePath = exePath.DirectoryName, Arguments = lmArguments, FileName = exePath.Name });
                }
            }
        }

        private void BuildCommand(out FileInfo f ,out string lmArguments)
        {
            var lmPath = _config["splm_path"];

            f = new FileInfo(lmPath);
            lmArguments = String.Format("-m");
        }       

        public override bool SupportsLicenseRemoval
        {
            get { return false; }
        }

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns true for every vendor name.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
