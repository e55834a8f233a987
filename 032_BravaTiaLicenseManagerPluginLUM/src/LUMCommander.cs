/*
 * Runs the configured i4blt command lines for a LUM license server and wraps their combined output
 * for analysis. In cluster mode (IsTriad is '1'), the first command is run alone. Its output is
 * scanned for servers reported as "Serving", and their names are joined with spaces. That list is
 * put into the "<ClusterHosts>" placeholder of copies of the remaining commands, which are then
 * run together. Otherwise every stored command runs unchanged. The result always carries an OK
 * state and the first configured host. License removal is answered as unsupported.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    class LUMCommander : LicenseManagerCommander
    {

        /// <summary>
        /// Edits each command's Arguments in place, so callers must pass copies. Double quotes are
        /// stripped from the host list because the placeholder sits inside quotes. Each element is
        /// cast to LicenseManagerCommandInfo, so any other command type throws
        /// InvalidCastException. A null host list makes string.Replace remove the placeholder.
        /// </summary>
        private void FixPostCommands(string hostNames, IList<LicenseManagerCommand> commands)
        {
            string safeHostNames = hostNames == null ? null : hostNames.Replace("\"", "");
            if (commands != null && commands.Count > 0)
            {
                foreach (LicenseManagerCommandInfo cmd in commands)
                {
                    if (cmd.Arguments != null && cmd.Arguments.Contains("<ClusterHosts>"))
                    {
                        cmd.Arguments = cmd.Arguments.Replace("<ClusterHosts>", safeHostNames);
                    }
                }
            }
        }


        /// <summary>
        /// Reads to the end of the stream. For every "Server Name:" line, the very next line is
        /// taken as that server's status. For example, "ip:hostA" followed by "Server Status:
        /// Serving" marks hostA as serving. A server name that appears twice makes Dictionary.Add
        /// throw.
        /// </summary>
        private string GetHostNamesFromClusterStatus(StreamReader sr)
        {

            Regex r = new Regex("Server Name:            ip:(.*)");
            string str = null;
            Dictionary<string, bool> serversState = new Dictionary<string, bool>();
            Regex statusUp = new Regex("Server Status:          Serving");
            while ((str = sr.ReadLine()) != null)
            {

                Match m = r.Match(str);
                if (m.Success && m.Groups != null && m.Groups.Count > 1)
                {
                    string serverName = m.Groups[1].Value;
                    bool isServing = false;
                    if (statusUp.Match(sr.ReadLine()).Success)
                    {
                        isServing = true;
                    }
                    serversState.Add(serverName, isServing);
                }
            }
            // Keeps only serving servers, separated by spaces, for example "hostA hostC". The
            // result is an empty string when none is serving.
            return string.Join( " ", serversState.Where(e => e.Value).Select(e => e.Key).ToList());
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            StreamReader statusOutput = null;
            // Used as the reported host in both modes.
            LMHostBase selectedHost = _config.BaseServer.LMHosts[0];

            if (_config.FeaturesCommandLines != null && _config.FeaturesCommandLines.Commands != null)
            {
                IList<LicenseManagerCommand> statusCommands = null;

                //if it is a cluster first check status
                //if it is a cluster mode, the status need to also get a list of server for license query
                if (_config.BaseServer.IsTriad == '1')
                {
                    // The first command is the cluster status query. Its reader is consumed
                    // entirely by the host-name scan and is not part of the returned output.
                    StreamReader clusterStatus = _config.FeaturesCommandLines.Commands[0].Execute(PluginLogger.Instance());
                    string hostServers = GetHostNamesFromClusterStatus(clusterStatus);
                    // The commands after the first are copied, so the placeholder is filled in per
                    // run without changing the stored commands.
                    statusCommands = _config.FeaturesCommandLines.Commands.Skip(1).Select(c => (LicenseManagerCommand)new LicenseManagerCommandInfo((LicenseManagerCommandInfo)c)).ToList();
                    FixPostCommands(hostServers, statusCommands);
                    selectedHost = _config.BaseServer.LMHosts[0];
                }
                else
                {
                    statusCommands = _config.FeaturesCommandLines.Commands;
                }
                // When no command lines are configured this is skipped, and OutputStream stays
                // null while the result is still OK.
                statusOutput = ExecuteMultipleCommands(statusCommands, PluginLogger.Instance());
            }

            LicenseOutput lOutput = new LicenseOutput();
            lOutput.OutputStream = statusOutput;
            lOutput.Result = new OutputState() { Key = OutputStateKey.OK, Message = "" };

            SetOutputHost(ref lOutput, selectedHost);

            return lOutput;
        }

        /// <summary>
        /// Always refuses; no removal command is sent.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
