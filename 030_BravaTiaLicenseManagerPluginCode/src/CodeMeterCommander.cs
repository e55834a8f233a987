/*
 * Runs the configured CodeMeter command lines and hands their combined output to the analyzer.
 * License removal is not offered.
 */
using System.Collections.Generic;
using System.IO;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    class CodeMeterCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // Every removal request gets a negative response with the message "Not supported".
            return new LicenseRemovalResponse(false, "Not supported");
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            // Without configured feature command lines, the base class runs its own license
            // command.
            if (_config.FeaturesCommandLines != null && _config.FeaturesCommandLines.Commands != null)
            {
                StreamReader sr = null;

                // Requires at least one host on the base server, and the output is tagged with the
                // first one.
                LMHostBase currentHost = _config.BaseServer.LMHosts[0];
                IList<LicenseManagerCommand> commands = _config.FeaturesCommandLines.Commands;
                sr = ExecuteMultipleCommands(commands, PluginLogger.Instance());
                // The result is marked Succeeded here without inspecting the command output.
                var lOutput = new LicenseOutput
                {
                    OutputStream = sr,
                    Result = new OutputState()
                    {
                        Key = Common.Enums.OutputStateKey.Succeeded,
                        Message = ""
                    }
                };
                this.SetOutputHost(ref lOutput, currentHost);
                return lOutput;
            }
            else
            {
                return base.ExecuteLicenseCommand();
            }
        }
    }
}
