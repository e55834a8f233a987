/*
 * Builds the command line that runs lic_find_licenses for the configured servers, taking the
 * tool's path from the lic_find_licenses_path setting. When that path is blank or names no
 * existing file, it logs an error and adds no command. License removal and session insertion are
 * declared unsupported.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;
using System.IO;
using System.Linq;
using log4net;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal sealed class GreenHillsConfig : LicenseManagerConfig
    {
        private readonly ILog Logger = PluginLogger.Instance();

        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            if (baseServer == null)
            {
                throw new ArgumentNullException("baseServer");
            }

            var filePath = _config["lic_find_licenses_path"];
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Logger.ErrorFormat("GreenHills command line tool (lic_find_licenses" +
                                  ") does not exist in path: [{0}]", filePath);
                return;
            }

            var portAtHosts = baseServer.LMHosts.Select(item => string.Format("{0}:{1}", item.Hostname, item.Port));
            var hosts = string.Join(",", portAtHosts);
            // Hosts are joined as host:port pairs; e.g. hosts a on 2009 and b on 2010 give "-w -l
            // a:2009,b:2010", and no hosts leave just "-w".
            var args = string.IsNullOrEmpty(hosts) ? "-w" : "-w -l " + hosts;
            
            // The path is split into directory and file name because the command info stores them
            // separately.
            var file = new FileInfo(filePath);
            var command = new LicenseManagerCommandInfo
            {
                FilePath = file.DirectoryName,
                Arguments = args,
                FileName = file.Name
            };

            _outputCommands.Commands.Add(command);
        }

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotSupportedException("Remove license is not supported by lic_find_licenses");
        }

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return false;
        }

        public override bool SupportsLicenseRemoval
        {
            get { return false; }
        }
    }
}
