/*
 * Runs the external tools set up by LSDYNAConfig. ExecuteLicenseCommand executes each features
 * command in order and concatenates their raw output into one in-memory stream, which also serves
 * as the status output. RemoveLicense appends session-specific argument text from the config to
 * the first stop command and reads the tool's reply by searching for marker words. Both rely on
 * _config and _interactiveExecutionControl from the base commander.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    class LSDYNACommander : LicenseManagerCommander
    {
        /// <summary>
        /// Returns "Internal Error" without running anything when there is no stop command, the
        /// removal argument text is blank, or the first stop command is not a
        /// LicenseManagerCommandInfo.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            string removeCommandData = _config.GetRemoveLicenseCommandData(licenseInUse, featureName);
            if (_config.StopCommandLine.Commands.Count < 1 || String.IsNullOrWhiteSpace(removeCommandData))
            {
                PluginLogger.Instance().Error("Missing required info for license removal");
                return new LicenseRemovalResponse(false, "Internal Error");
            }

            LicenseManagerCommandInfo originalCommand = _config.StopCommandLine.Commands[0] as LicenseManagerCommandInfo;
            if (originalCommand == null)
            {
                PluginLogger.Instance().Error("StopCommand is not of the correct type");
                return new LicenseRemovalResponse(false, "Internal Error");
            }

            // A fresh command is built so the stored stop command keeps its base arguments for
            // later calls; e.g. "-s 1055@srv" plus " 1234@ws01" gives "-s 1055@srv 1234@ws01".
            LicenseManagerCommandInfo command = new LicenseManagerCommandInfo
                {
                FilePath = originalCommand.FilePath,
                Arguments = originalCommand.Arguments +  removeCommandData,
                FileName = originalCommand.FileName
                };

            StreamReader outputStream = command.Execute(PluginLogger.Instance(), _interactiveExecutionControl);

            // Defaults to failure; the checks run in order, so output containing both SUCCESS and
            // REFUSED counts as success, and output matching none keeps this default message.
            LicenseRemovalResponse result = new LicenseRemovalResponse(false, "Unexpected Server Response, probably failed");
            string cmdResult = null;
            if (outputStream != null)
            {
                cmdResult = outputStream .ReadToEnd();
            }
            if (String.IsNullOrWhiteSpace(cmdResult))
            {
                result.Message = String.Format("No Response from Server", removeCommandData);
            }
            else if (cmdResult.Contains("SUCCESS"))
            {
                result.Succeded = true;
                result.Message = "Program Queued for termination";
            }
            else if (cmdResult.Contains("JOB NOT FOUND"))
            {
                result.Message = String.Format("License server cannot find '{0}'", removeCommandData.Trim());
            }
            else if (cmdResult.Contains("REFUSED"))
            {
                result.Message = String.Format("User is not authorized to terminate job '{0}'", removeCommandData.Trim());
            }
            if (!result.Succeded)
            {
                // Failures log the arguments and at most the first 100 characters of the output.
                PluginLogger.Instance().ErrorFormat("Failed: Command-Arguments<{0}>, Command-Result<{1}>", command.Arguments, (String.IsNullOrWhiteSpace(cmdResult) ? "None" : cmdResult.Substring(0, Math.Min(cmdResult.Length, 100))));
            }

            return (result);
        }

        protected override StreamReader ExecuteStatusCommand()
        {
            // Status reuses the full license query, so it runs every features command.
            return ExecuteLicenseCommand().OutputStream;
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            DateTime start = DateTime.Now;
            MemoryStream concatStream = new MemoryStream();

            // Output is copied in configuration order, so the parser sees the plain query output
            // followed by the -R output.
            foreach (LicenseManagerCommand command in _config.FeaturesCommandLines.Commands)
            {
                StreamReader outputStream = command.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
                outputStream.BaseStream.CopyTo(concatStream);
            }

            // Rewinds the buffer so the reader starts at the beginning of the concatenated output.
            concatStream.Position = 0;

            TimeSpan ts = DateTime.Now.Subtract(start);
            PluginLogger.Instance().Info("Execution time: " + ts.ToString());

            LicenseOutput commandOutput = new LicenseOutput();
            commandOutput.OutputStream = new StreamReader(concatStream);
            commandOutput.Result = new OutputState { Key = OutputStateKey.OK, Message = "" };
            // Indexes the first host, so an empty host list throws here.
            SetOutputHost(ref commandOutput, _config.BaseServer.LMHosts[0]);
            
            return commandOutput;
        }
    }
}
