/*
 * Runs a license manager's commands and wraps their output for the analyzer. The explicit
 * ILicenseManagerCommander methods catch any exception, log it and turn it into a FAILED_EXECUTE
 * state, while the protected virtual steps do the work. Each step runs the first command of the
 * matching list from the config, and for license output the step also copies the first configured
 * host into the result. Init must be called before executing, because every step reads _config.
 * ExecuteMultipleCommands starts the first command as a process and feeds the remaining ones to it
 * line by line through standard input.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.Execute
{
    public abstract class LicenseManagerCommander : ILicenseManagerCommander
    {
        protected ILicenseManagerConfig _config;

        /// <summary>
        /// Set only through SetInteractiveExecution; it is passed to each command's Execute, so
        /// commands can show their output live.
        /// </summary>
        protected IInteractiveControl _interactiveExecutionControl;
        protected bool _interactiveExecution;

        /// <summary>
        /// retVal starts as a fresh LicenseOutput, so on failure the caller still gets an object
        /// whose Result is FAILED_EXECUTE with the exception message.
        /// </summary>
        LicenseOutput ILicenseManagerCommander.ExecuteLicenseOutput()
        {
            var retVal = new LicenseOutput();
            try
            {
                retVal = ExecuteLicenseCommand();
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error executing License output command", ex);
                retVal.Result = new OutputState
                {
                    Key = OutputStateKey.FAILED_EXECUTE,
                    Message = ex.Message
                };
            }
            return retVal;
        }

        /// <summary>
        /// Result becomes OK only after the stream is obtained; an exception leaves OutputStream
        /// null and Result FAILED_EXECUTE.
        /// </summary>
        StatusCommandOutput ILicenseManagerCommander.ExecuteStatus()
        {
            var retVal = new StatusCommandOutput();
            try
            {
                retVal.OutputStream = ExecuteStatusCommand();
                retVal.Result = new OutputState
                {
                    Key = OutputStateKey.OK,
                    Message = ""
                };
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error executing Status command", ex);
                retVal.Result = new OutputState
                {
                    Key = OutputStateKey.FAILED_EXECUTE,
                    Message = ex.Message
                };
            }
            return retVal;
        }

        void ILicenseManagerCommander.Init(ILicenseManagerConfig licenseManagerConfig)
        {
            _config = licenseManagerConfig;
        }

        protected virtual StreamReader ExecuteStatusCommand()
        {
            // Only the first status command is run; an empty list throws here and ExecuteStatus
            // reports it as FAILED_EXECUTE.
            return ExecuteCommand(_config.StatusCommandLine.Commands[0]);
        }

        protected virtual LicenseOutput ExecuteLicenseCommand()
        {
            var retVal = new LicenseOutput();
            // Only the first features command is run; any further entries in the list are ignored
            // by this default.
            retVal.OutputStream = ExecuteCommand(_config.FeaturesCommandLines.Commands[0]);
            retVal.Result = new OutputState
            {
                Key = OutputStateKey.OK,
                Message = ""
            };
            // Host and port come from the server's first LM host; with none configured they stay
            // unset and the result is still OK.
            SetOutputHost(ref retVal);

            return retVal;
        }

        /// <summary>
        /// With two or more commands the first must be a LicenseManagerCommandInfo; it is started
        /// with stdin redirected and each later command is written to it as one line. With one
        /// command it runs directly; with none, or a null list, null is returned.
        /// </summary>
        protected virtual StreamReader ExecuteMultipleCommands(IList<LicenseManagerCommand> cmds, ILog logger)
        {
            StreamReader retVal = null;

            if (cmds != null)
            {
                if (cmds.Count > 1)
                {
                    var firstCmdInfo = (LicenseManagerCommandInfo) cmds[0];

                    System.Diagnostics.Process pProcess = new System.Diagnostics.Process();

                    pProcess.StartInfo.WorkingDirectory = firstCmdInfo.FilePath;
                    // Without a FilePath the FileName is started as given; otherwise the two are
                    // combined into a full path.
                    pProcess.StartInfo.FileName = firstCmdInfo.FilePath == null ? firstCmdInfo.FileName : Path.Combine(firstCmdInfo.FilePath, firstCmdInfo.FileName);
                    pProcess.StartInfo.Arguments = firstCmdInfo.Arguments;
                    pProcess.StartInfo.CreateNoWindow = true;
                    pProcess.StartInfo.RedirectStandardOutput = true;
                    pProcess.StartInfo.RedirectStandardInput = true;
                    pProcess.StartInfo.UseShellExecute = false;
                    pProcess.StartInfo.StandardOutputEncoding = firstCmdInfo.CommandEncoding;
                    pProcess.Start();

                    if (pProcess != null)
                    {
                        using (var streamWriter = pProcess.StandardInput)
                        {
                            if (streamWriter.BaseStream.CanWrite)
                            {
                                // Declared outside the loop, so a command lacking FilePath or
                                // FileName reuses the previous command's path, or an empty quoted
                                // path if none came before.
                                string filePath = "";
                                for (int i = 1; i < cmds.Count; i++)
                                {
                                    var cmdInfo = (LicenseManagerCommandInfo) cmds[i];

                                    if (cmdInfo.FilePath != null && cmdInfo.FileName != null)
                                    {
                                        filePath = Path.Combine(cmdInfo.FilePath, cmdInfo.FileName);
                                    }

                                    var arguments = cmdInfo.Arguments;

                                    // E.g. FilePath "C:\tools", FileName "lm.exe" and Arguments
                                    // "-s" give the line "C:\tools\lm.exe" -s, with the path in
                                    // quotes so spaces survive.
                                    var totalCommandLine = string.Format("\"{0}\" {1}", filePath, arguments);
                                    logger.Info(string.Format("Running command line:[{0}]", totalCommandLine));
                                    streamWriter.WriteLine(totalCommandLine);
                                }
                            }
                        }
                        pProcess.StandardInput.Close();
                        // The caller reads the combined output of all written commands from this
                        // stream; the process is not waited for here.
                        retVal = pProcess.StandardOutput;
                    }
                }
                else if(cmds.Count==1)
                {
                    retVal = cmds[0].Execute(logger);
                }
                else
                {
                    logger.InfoFormat("License manager plugin of type {0} commands count is 0", GetType().Name);
                } 
            }
            return retVal;
        }

        /// <summary>
        /// Uses only the first LM host and returns false when the list is null or empty.
        /// </summary>
        protected virtual bool SetOutputHost(ref LicenseOutput licenseOutput)
        {
            bool valid = false;
            ILicenseServerBase serverConfig = _config.BaseServer;
            if (serverConfig.LMHosts != null && serverConfig.LMHosts.Count > 0)
            {
                valid = SetOutputHost(ref licenseOutput, serverConfig.LMHosts[0]);
            }
            return valid;
        }

        /// <summary>
        /// The host name also becomes the only synonym, and the port is stored as text.
        /// </summary>
        protected virtual bool SetOutputHost(ref LicenseOutput licenseOutput, LMHostBase host)
        {
            if (licenseOutput == null || host == null)
            {
                return false;
            }
            licenseOutput.Host = host.Hostname;
            licenseOutput.Port = host.Port.ToString();
            licenseOutput.HostSynonyms = new List<string>();
            licenseOutput.HostSynonyms.Add(host.Hostname);
            return true;
        }

        /// <summary>
        /// The measured time covers only the call to Execute, not the later reading of the returned
        /// stream.
        /// </summary>
        private StreamReader ExecuteCommand(LicenseManagerCommand cmdInfo)
        {
            var startTime = DateTime.Now;
            var retVal = cmdInfo.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
            var runningTime = DateTime.Now.Subtract(startTime);
            PluginLogger.Instance().Info("Execution time: " + runningTime.ToString());
            return retVal;
        }

        /// <summary>
        /// The config flag is checked before calling the override; if RemoveLicense throws, the
        /// default response is returned with a generic failure message.
        /// </summary>
        public virtual LicenseRemovalResponse ExecuteRemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy checkoutPolicy, string additionalKey)
        {
            LicenseRemovalResponse retVal = new LicenseRemovalResponse(false, "Unknown error in license removal execution");
            if (_config.SupportsLicenseRemoval)
            {
                try
                {
                    retVal = RemoveLicense(licenseInUse, featureName, checkoutPolicy, additionalKey);
                }
                catch (Exception ex)
                {
                    retVal.Succeded = false;
                    retVal.Message = "Error while executing license removal";
                    PluginLogger.Instance().Error("Error while executing license removal", ex);
                }
            }
            else
            {
                retVal = new LicenseRemovalResponse(false, "License Removal is not supported by this plugin");
            }
            return retVal;
        }

        /// <summary>
        /// Reached only when the config reports removal support; this default still answers that
        /// removal is not supported.
        /// </summary>
        protected virtual LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy checkoutPolicy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "License Removal is not supported by this plugin");
        }

        /// <summary>
        /// Must be called before executing for output to reach the control; it stays in effect for
        /// all later commands.
        /// </summary>
        public void SetInteractiveExecution(IInteractiveControl interactiveOutputControl)
        {
            _interactiveExecution = true;
            _interactiveExecutionControl = interactiveOutputControl;
        }
    }

    /// <summary>
    /// A new instance has ExecutionEnvironment UNKNOWN and a non-null Result; the other fields stay
    /// unset until a command fills them.
    /// </summary>
    public class LicenseOutput
    {
        public StreamReader OutputStream { set; get; }
        public OutputState Result { set; get; }
        public CommandExecutionEnvironment ExecutionEnvironment { set; get; }
        public DateTime ExecutionTime { set; get; }
        public string Host { set; get; }
        public string Port { set; get; }
        public List<string> HostSynonyms { set; get; }

        public System.Globalization.CultureInfo CultureInfo { set; get; }

        public LicenseOutput()
        {
            ExecutionEnvironment = CommandExecutionEnvironment.UNKNOWN;
            Result = new OutputState();
        }
    }

    public class CompositeLicenseOutput : LicenseOutput
    {
        public List<LogData> LogsData { get; set; }
        public string StatusData { get; set; }
    }

    public class OutputState
    {
        public OutputStateKey Key { set; get; }
        public string Message { set; get; }

        public override string ToString()
        {
            return string.Format("OutputState key: {0}, Message: [{1}]", Key, Message);
        }
    }

    public class StatusCommandOutput
    {
        public StreamReader OutputStream { set; get; }
        public OutputState Result { set; get; }
    }
}
