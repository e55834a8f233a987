/*
 * Builds the RMS commands from the configured lsmon path. When the path is set and names an
 * existing file, it adds a usage command and a status command, both run from the file's directory.
 * If the path is missing or empty, no commands are added.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public class RMSConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            string exeFullPath = _config["rms_lsmon_path"];
            if (!string.IsNullOrWhiteSpace(exeFullPath) && File.Exists(exeFullPath))
            {
                FileInfo fi = new FileInfo(exeFullPath);

                // This needs at least one host in LMHosts and uses only the first. For host
                // "srv1", the usage command gets "srv1" as its arguments and the status command
                // gets "srv1 -X status".
                string argsStr = _baseServer.LMHosts[0].Hostname;
                _outputCommands.Commands.Add(new LicenseManagerCommandInfo
                {
                    FilePath = fi.DirectoryName,
                    Arguments = argsStr,
                    FileName = fi.Name
                });

                // The string concatenation makes a new string, so the usage command added above
                // keeps the plain hostname.
                argsStr = argsStr + " -X status";
                _statusCommands.Commands.Add(new LicenseManagerCommandInfo
                {
                    FilePath = fi.DirectoryName,
                    Arguments = argsStr,
                    FileName = fi.Name
                });
            }
        }

        public override bool SupportsLicenseRemoval => false;

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns true for every vendor.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
