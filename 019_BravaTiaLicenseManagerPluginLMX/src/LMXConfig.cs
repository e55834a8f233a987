/*
 * Builds the command lines used to query an LM-X server through the configured endutil executable.
 * Both commands go to the first configured host and port: one asks for the XML license report and
 * the other for the text status report. If the path is blank or the file does not exist, or the
 * host name has characters outside the allowed set, no commands are added and a warning is logged.
 */
using System.Text.RegularExpressions;
using log4net;
using log4net.Repository.Hierarchy;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.IO;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    public class LMXConfig : LicenseManagerConfig
    {
        /// <summary>
        /// Allows letters, digits, dot, underscore, colon, hyphen, square brackets and percent,
        /// which covers IPv6 literals with zone suffixes. An empty string also matches.
        /// </summary>
        private static readonly Regex _safeHostPattern = new Regex(@"^[A-Za-z0-9._:\-\[\]%]*$");

        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            string endutilStr = _config["lmx_endutil_path"];
            if (!string.IsNullOrWhiteSpace(endutilStr) && File.Exists(endutilStr))
            {
                var licmgrUtil = new FileInfo(endutilStr);
                // Only the first host entry is used, so the list must have at least one element.
                var host = _baseServer.LMHosts[0].Hostname;
                // A null host skips the check and is formatted as an empty string in the
                // arguments.
                if (host != null && !_safeHostPattern.IsMatch(host))
                {
                    PluginLogger.Instance().WarnFormat("Host name: {0} contains invalid characters. Can't create command for remote query",
                        host);
                    return;
                }
                var port = _baseServer.LMHosts[0].Port;
                var commandArguments = string.Format("-licstatxml -host {0} -port {1}",
                    host, port);

                _outputCommands.Commands.Add(new LicenseManagerCommandInfo
                {
                    FilePath = licmgrUtil.DirectoryName,
                    Arguments = commandArguments,
                    FileName = licmgrUtil.Name
                });
                // Status: the text report of the same server, whose "Uptime" AnalyzeNodeStatus looks for.
                _statusCommands.Commands.Add(new LicenseManagerCommandInfo
                {
                    FilePath = licmgrUtil.DirectoryName,
                    Arguments = string.Format("-licstat -host {0} -port {1}", host, port),
                    FileName = licmgrUtil.Name
                });
            }
            else
            {
                PluginLogger.Instance().WarnFormat("endutil path: {0} does not exist. Can't create command for remote query",
                    endutilStr);
            }
        }

        public override bool SupportsLicenseRemoval { get { return false; } }

        /// <summary>
        /// Returns true for every vendor.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
