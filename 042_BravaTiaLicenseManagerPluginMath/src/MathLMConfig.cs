/*
 * Builds the commands the framework runs against a MathLM server. The status check and the license
 * output use the same command: the monitor tool run against the first configured host in text
 * format. The tool path comes from the "mathlm_monitorlm_path" setting. If the setting is empty or
 * names no existing file, no command is added and an error is logged.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using System;
    using System.IO;
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.LicenseManager.Plugin.Config;
    using BravaTia.Shared.Public;

    public class MathLMConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            // Each builder calls GetMathLMCommand itself, so a missing tool is logged once for
            // each command list.
            this.BuildStatusCommands();
            this.BuildLicenseOutputCommand();
        }

        private void BuildLicenseOutputCommand()
        {
            var commandInfo = this.GetMathLMCommand();
            if (commandInfo != null)
            {
                this._outputCommands.Commands.Add(commandInfo);
            }
        }

        private void BuildStatusCommands()
        {
            var commandInfo = this.GetMathLMCommand();
            if (commandInfo != null)
            {
                this._statusCommands.Commands.Add(commandInfo);
            }
        }

        private LicenseManagerCommandInfo GetMathLMCommand()
        {
            LicenseManagerCommandInfo ret = null;

            string monitorlmPath = _config["mathlm_monitorlm_path"];
            if (monitorlmPath == null || monitorlmPath.Trim() == "" || !File.Exists(monitorlmPath))
            {
                PluginLogger.Instance().ErrorFormat("MathLM command line tool (monitorlm) does not exist in path: [{0}]", monitorlmPath);
                return ret;
            }

            FileInfo fileInfo = new FileInfo(monitorlmPath);
            var hostname = this._baseServer.LMHosts[0].Hostname;
            // Quotes are removed from the host name before it is wrapped in quotes, so my"host
            // becomes "myhost" -format text. A null host gives "" -format text.
            var arguments = $"\"{hostname?.Replace("\"", "")}\" -format text";
            ret = new LicenseManagerCommandInfo { FilePath = fileInfo.DirectoryName, Arguments = arguments, FileName = fileInfo.Name };
            return ret;
        }

        public override bool SupportsLicenseRemoval
        {
            get
            {
                return false;
            }
        }

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new System.NotImplementedException();
        }

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
