/*
 * Builds command lines for the query and kill tools from the paths stored under the
 * LicenseServerTypeLSDYNA keys, and formats the argument text used when removing a session.
 * BuildCommands registers two query commands, plain and with -R, and one stop command if the kill
 * tool exists. LSDYNACommander runs these lists.
 */
using System.IO;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common;
using System.Text;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    public class LSDYNAConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            // A blank or missing query path registers nothing at all, not even the stop command,
            // because the method returns before reaching it.
            string qrun_path = _config[LicenseServerTypeLSDYNA.QRunPathKey];
            if (string.IsNullOrWhiteSpace(qrun_path) || !File.Exists(qrun_path))
            {
                PluginLogger.Instance().ErrorFormat("LSDYNA command line tool (lstc_qrun) does not exist in path: [{0}]", qrun_path);
                return;
            }

            
            // With hosts configured, both tools target the first one as port@host, e.g. port 1055
            // on srv gives "-s 1055@srv"; otherwise no host argument is passed.
            string hostArgs = "";
            if (baseServer.LMHosts.Count > 0)
            {
                hostArgs = string.Format("-s {0}@{1}", baseServer.LMHosts[0].Port, baseServer.LMHosts[0].Hostname);
            }

            FileInfo qrun = new FileInfo(qrun_path);
            LicenseManagerCommand outputCommand = new LicenseManagerCommandInfo()
            {
                FilePath = qrun.DirectoryName,
                Arguments = hostArgs,
                FileName = qrun.Name
            };
            _outputCommands.Commands.Add(outputCommand);
            outputCommand = new LicenseManagerCommandInfo()
            {
                FilePath = qrun.DirectoryName,
                Arguments = hostArgs + " -R",
                FileName = qrun.Name
            };
            _outputCommands.Commands.Add(outputCommand);

            // Stop process
            string qkill_path = _config[LicenseServerTypeLSDYNA.QKillPathKey];
            // A missing kill tool only leaves the stop list empty, since the query commands are
            // already added; removal then fails with "Internal Error".
            if (string.IsNullOrWhiteSpace(qkill_path) || !File.Exists(qkill_path))
            {
                PluginLogger.Instance().ErrorFormat("LSDYNA command line tool (lstc_qkill) does not exist in path: [{0}]", qkill_path);
                return;
            }

            FileInfo qkill = new FileInfo(qkill_path);
            LicenseManagerCommand outstopCommand = new LicenseManagerCommandInfo()
            {
                FilePath = qkill.DirectoryName,
                Arguments = hostArgs,
                FileName = qkill.Name
            };
            _stopCommands.Commands.Add(outstopCommand);
        }

        public override bool SupportsLicenseRemoval
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds the command for removing a license.
        /// </summary>
        /// <param name="licenseInUse"></param>
        /// <param name="featureName"></param>
        /// <returns></returns>
        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            string workstationName = licenseInUse.WorkstationName;
            if (workstationName != null)
            {
                // Strips whitespace, quotes and shell metacharacters before the name is joined
                // into a command argument.
                workstationName = Regex.Replace(workstationName, @"[\s""'&|<>^;`$%]", "");
            }
            // Produces " handle@workstation", e.g. handle 1234 and "ws 01" give " 1234@ws01"; the
            // leading space separates it from the arguments it is appended to.
            return (new StringBuilder(" ")
                .Append(licenseInUse.Handle)
                .Append('@')
                .Append(workstationName)).ToString();
        }

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            // No vendor is supported.
            return false;
        }
    }
}
