/*
 * Runs the BetaLM command-line tool and hands its raw output to the analyzer. For a triad server,
 * the commands built by the config contain the placeholder -1@<host>. Each host is tried in turn:
 * the placeholder is swapped for port@hostname, the status command runs, and its header is parsed.
 * The first host reported Up becomes the master, and the features command is then run against it.
 * The placeholder is restored after every run because the same command objects are reused.
 * Non-triad servers use the base execution, and license removal is refused.
 */
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using System.IO;
using System;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.BetaLM
{
     class BetaLMCommander : LicenseManagerCommander
    {   
        // do not support licnese removal
        protected override LicenseRemovalResponse RemoveLicense(BravaTia.LicenseManager.Plugin.Common.ILicenseInUse licenseInUse, 
            string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // Always reports failure, which matches the config's SupportsLicenseRemoval of false.
            return new LicenseRemovalResponse(false, "Not supported");
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            StreamReader outputStream = null;
            LicenseOutput licenseOutput = null;
            ILicenseServerBase baseServer = _config.BaseServer;
            //EXECUTE ONE STATUS PER EACH HOST
            if (baseServer.IsTriad == '1')
            {
                if (baseServer.LMHosts != null && baseServer.LMHosts.Count > 0)
                {
                    LMHostBase masterHost = null;
                    foreach (var host in baseServer.LMHosts)
                    {
                        var statusCommandLine = _config.StatusCommandLine.Commands[0] as LicenseManagerCommandInfo;
                        // For example, port 27000 and hostname lm1 turn -1@<host> into 27000@lm1.
                        // The swap is undone right after Execute so the next host finds the
                        // placeholder again.
                        statusCommandLine.Arguments = statusCommandLine.Arguments.Replace("-1@<host>", $"{host.Port}@{host.Hostname}");
                        var outputStreamStatus = statusCommandLine.Execute(PluginLogger.Instance(), null);                            
                        statusCommandLine.Arguments = statusCommandLine.Arguments.Replace($"{host.Port}@{host.Hostname}", "-1@<host>");
                       
                        if (outputStreamStatus != null)
                        {
                            if (PluginLogger.Instance().IsDebugEnabled)
                            {
                                // ReadToEnd consumes the reader, so the text is logged and then
                                // rewrapped in a new UTF-8 memory stream for the header parsing
                                // below.
                                string statusOutputText = outputStreamStatus.ReadToEnd();
                                PluginLogger.Instance().DebugFormat("Status output for [{0}@{1}]:\r\n{2}", host.Port, host.Hostname, statusOutputText);
                                var byteArray = Encoding.UTF8.GetBytes(statusOutputText);
                                outputStreamStatus = new StreamReader(new MemoryStream(byteArray));
                            }

                            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
                            BetaLM.BetaLMAnalyzerLogic blmLogic = new BetaLM.BetaLMAnalyzerLogic();
                            blmLogic.AnalyzeHeader(outputStreamStatus, analysis);

                            PluginLogger.Instance().Debug($"Server status: {analysis.Header.StatusDescription.Message}");
                                                      
                            // Stops at the first host whose header is Up; later hosts are not
                            // queried.
                            if (analysis != null && analysis.Header != null && analysis.Header.Status == LicenseManagerStatus.Up)
                            {
                                masterHost = host;
                                break;
                            }
                        }
                        else
                        {
                            PluginLogger.Instance().ErrorFormat("Error executing status command for {0}@{1}", host.Port, host.Hostname);
                        }
                    }
                    if (masterHost == null)
                    {
                        // If no host answered Up, or every status command returned nothing, the
                        // first configured host is used anyway.
                        masterHost = baseServer.LMHosts[0];
                    }

                    var featuresCommandLine = _config.FeaturesCommandLines.Commands[0] as LicenseManagerCommandInfo;
                    featuresCommandLine.Arguments = featuresCommandLine.Arguments.Replace("-1@<host>", $"{masterHost.Port}@{masterHost.Hostname}");
                    // Unlike the status runs, which pass null, this call passes the interactive
                    // execution control.
                    outputStream = featuresCommandLine.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
                    featuresCommandLine.Arguments = featuresCommandLine.Arguments.Replace($"{masterHost.Port}@{masterHost.Hostname}", "-1@<host>");

                    licenseOutput = new LicenseOutput();
                    licenseOutput.OutputStream = outputStream;
                    // Records which host produced the output, and marks the result as data with an
                    // empty message.
                    SetOutputHost(ref licenseOutput, masterHost);
                    licenseOutput.Result = new OutputState { Key = OutputStateKey.Data, Message = ""};
                }
                else
                {
                    // licenseOutput stays null on this path and is returned as null.
                    PluginLogger.Instance().ErrorFormat("License manager: {0} does not have any hosts", baseServer.Description);  
                }
            }
            else
            {
                licenseOutput = base.ExecuteLicenseCommand();
            }
            
            return licenseOutput;
        }
    }
}
