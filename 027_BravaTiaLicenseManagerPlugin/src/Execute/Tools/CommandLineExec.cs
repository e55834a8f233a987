/*
 * Starts one external program from a LicenseManagerCommandInfo and hands its output back as a
 * StreamReader. In non-interactive mode stderr is drained in the background and the caller reads
 * stdout. In interactive mode both streams are drained in the background, each line is sent to the
 * control, and null is returned. The process is kept in a field so that Dispose can close it once
 * the output has been read.
 */
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Execute.Tools
{
    public class CommandLineExec : IDisposable
    {
        public CommandLineExec(LicenseManagerCommandInfo cmd, IInteractiveControl interactiveExecutionControl)
        {
            cmdInfo = cmd;
            _interactiveControl = interactiveExecutionControl;
        }

        public StreamReader ExecuteCommand()
        {
            StreamReader retVal = null;

            _process = new Process();

            // FilePath serves as the working directory and is combined with FileName, so both must
            // be non-null, since Path.Combine throws on null.
            _process.StartInfo.WorkingDirectory = cmdInfo.FilePath;
            _process.StartInfo.FileName = Path.Combine(cmdInfo.FilePath, cmdInfo.FileName);
            _process.StartInfo.Arguments = cmdInfo.Arguments;

            var totalCommandLine = $@"{Path.Combine(cmdInfo.FilePath, cmdInfo.FileName)} {cmdInfo.Arguments}";
            PluginLogger.Instance().InfoFormat("Running command line: [{0}]", totalCommandLine);
            _process.StartInfo.CreateNoWindow = true;
            _process.StartInfo.RedirectStandardInput = true;
            _process.StartInfo.RedirectStandardOutput = true;
            _process.StartInfo.RedirectStandardError = true;
            _process.StartInfo.UseShellExecute = false;

            _process.StartInfo.StandardOutputEncoding = cmdInfo.CommandEncoding;

            _process.Start();

            if (_interactiveControl != null) // interactive execution
            {
                // The reader tasks are not awaited, so ExecuteCommand returns right after Start
                // while lines keep arriving.
                ConsumeReader(_process.StandardOutput, _interactiveControl, "output");
                ConsumeReader(_process.StandardError, _interactiveControl, "error");
            }
            else
            {
                // Stderr is still read and discarded so that a full error pipe cannot stall the
                // program while the caller reads stdout.
                ConsumeReader(_process.StandardError, null, "error");
                retVal = _process.StandardOutput;
            }

            return retVal;
        }
        
        /// <summary>
        /// Reads until the end of the stream; lines go to the control through Invoke on its UI
        /// thread only while it is visible, and are dropped otherwise. A disposed control is
        /// ignored silently, and other failures are logged.
        /// </summary>
        private static async Task ConsumeReader(TextReader reader, IInteractiveControl interactiveControl, string source)
        {
            string text;
            while ((text = await reader.ReadLineAsync()) != null)
            {
                if (interactiveControl != null && (interactiveControl as Control).Visible)
                {
                    try
                    {
                        (interactiveControl as Control).Invoke(interactiveControl.AppendConsoleTextDelegate, text);
                    }
                    catch (Exception ex)
                    {
                        if (!(ex is ObjectDisposedException))
                        {
                            PluginLogger.Instance().Error("Failed to get " + source + " data.", ex);
                        }
                    }
                }
            }
        }

        private Process _process;
        private IInteractiveControl _interactiveControl;
        LicenseManagerCommandInfo cmdInfo;
        
        /// <summary>
        /// The name is read only while the process is still running, because ProcessName throws for
        /// an exited process; the id is logged before and after release.
        /// </summary>
        public void Dispose()
        {
            if (_process != null)
            {
                string processName = "Unknown";
                if (!_process.HasExited)
                {
                    processName = _process.ProcessName;
                }

                int id = _process.Id;
                PluginLogger.Instance().DebugFormat("Before Closing and Disposing process name: {0} id: {1}", processName, id);
                _process.Close();
                _process.Dispose();
                PluginLogger.Instance().DebugFormat("After Closing and Disposing process name: {0} id: {1}", processName, id);
            }
        }
    }
}
