/*
 * Runs the configured DSLS executable with "-admin" and scripts an interactive session through its
 * standard input. The script connects to the first configured host, sends the password if one is
 * set, issues three query commands, then disconnects and quits. The process's standard output
 * stream is returned unread inside a LicenseOutput for the analyzer to consume. When no host is
 * configured, it logs an error and still returns an Ok result, but with a null stream and no host
 * set. License removal is reported as not supported.
 */
using System;
using System.IO;
using System.Diagnostics;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    class DSLSCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            StreamReader outputStream = null ;

            // At least one host is required because only LMHosts[0] is used below.
            bool isConfigured = !(_config.BaseServer == null ||
                _config.BaseServer.LMHosts == null ||
                _config.BaseServer.LMHosts.Count == 0);
            if (!isConfigured)
			{
				PluginLogger.Instance().Error("DSLS server is not configured correctly. Can't execute license command");
			}
            else
            {
                // Despite its name, LmutilFolder holds the full executable path that DSLSConfig
                // reads from DSLS_DSLicSrv_path, so GetDirectoryName yields the folder used as the
                // working directory.
                var outputCommandPath = (_config as DSLSConfig).LmutilFolder;

                var outputCommandArguments = "-admin";
                PluginLogger.Instance().Info(String.Format("Reading DSLS license manager data \r\n License manager command line: {0} {1}", outputCommandPath, outputCommandArguments));

                DateTime startTime = DateTime.Now;

                Process p = new Process();
                p.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(outputCommandPath);
                p.StartInfo.FileName = outputCommandPath;
                p.StartInfo.Arguments = outputCommandArguments;
                p.StartInfo.CreateNoWindow = true;
                // Redirecting stdin lets the admin commands be piped in as a script, and
                // redirecting stdout supplies the stream handed back. .NET needs UseShellExecute
                // set to false for either redirect to work.
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;

                p.Start();

                if (p != null)
                {

                    // Disposing the writer at the end of the block closes stdin, which marks the
                    // end of the scripted input.
                    using (StreamWriter standardInput = p.StandardInput)
                    {
                        if (standardInput.BaseStream.CanWrite)
                        {
                            // With a host named srv on port 4085, this writes "connect srv 4085 -r
                            // ".
                            standardInput.WriteLine("connect " + _config.BaseServer.LMHosts[0].Hostname + " " + _config.BaseServer.LMHosts[0].Port + " -r ");
                            // The password line is sent only when one is set, and it must come
                            // directly after connect.
                            if (_config.BaseServer.LMHosts[0].LoginPassword != null)
                            {
                                standardInput.WriteLine(_config.BaseServer.LMHosts[0].LoginPassword);
                            }

                            // The analyzer receives the output in this command order: config
                            // first, then license info, then usage for all.
                            standardInput.WriteLine("getConfig");
                            standardInput.WriteLine("getLicenseInfo");
                            standardInput.WriteLine("getLicenseUsage -all");
                            standardInput.WriteLine("disconnect");
                            standardInput.WriteLine("quit");
                        }
                    }

                    p.StandardInput.Close();
                    // The stream is not read here; the caller reads it while the process may still
                    // be running.
                    outputStream = p.StandardOutput;
                }

                // check how long does it take
                TimeSpan runTime = DateTime.Now.Subtract(startTime);
                PluginLogger.Instance().Info(String.Format("Execution time: {0}", runTime.ToString()));

            }

            LicenseOutput result = new LicenseOutput();
            // The state is Ok even on the unconfigured path; there, only the null OutputStream
            // shows that nothing ran.
            result.Result = new OutputState { Key = OutputStateKey.Ok, Message = "" };
            result.OutputStream = outputStream;
            
            // This guard keeps LMHosts[0] from being indexed when no host exists.
            if (isConfigured)
            {
                SetOutputHost(ref result, _config.BaseServer.LMHosts[0]);
            }
            return result;
        }
    }
}
