/*
 * Runs the Licman tool for licence and status queries. Each configured command starts the
 * executable, feeds it an input file on standard input and collects its standard output. The
 * combined text is handed back as one in-memory reader. Removing a licence is refused.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    class LicmanCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, 
            string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // Always refuses, in line with LicmanConfig.SupportsLicenseRemoval being false.
            return new LicenseRemovalResponse(false, "Not supported");
        }

        /// <summary>
        /// Process.Start runs no shell, so the "&lt;file" argument of each command is written to the
        /// tool's standard input here, which is then closed. The outputs of all commands (licence
        /// blocks, then the usage table) make the one stream the analyzer reads.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            var retVal = new LicenseOutput
            {
                OutputStream = RunWithInput(_config.FeaturesCommandLines),
                Result = new OutputState { Key = OutputStateKey.OK, Message = "" }
            };
            SetOutputHost(ref retVal);
            return retVal;
        }

        protected override StreamReader ExecuteStatusCommand()
        {
            // The status run uses the same two commands as the licence run, and
            // LicmanAnalyzerLogic.AnalyzeStatus reports UP whatever they print.
            return RunWithInput(_config.StatusCommandLine);
        }

        /// <summary>
        /// Commands run one after another, each to completion, and their outputs are joined in list
        /// order with no separator between them.
        /// </summary>
        private static StreamReader RunWithInput(LicenseManagerCommands commands)
        {
            var text = new StringBuilder();
            foreach (LicenseManagerCommandInfo cmd in commands.Commands)
            {
                PluginLogger.Instance().InfoFormat("Running command line: [{0} {1}]", Path.Combine(cmd.FilePath, cmd.FileName), cmd.Arguments);
                var startInfo = new ProcessStartInfo(Path.Combine(cmd.FilePath, cmd.FileName))
                {
                    WorkingDirectory = cmd.FilePath,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Arguments hold "<" followed by a path; TrimStart removes the "<", so
                    // "<dir/Option4_input.txt" becomes "dir/Option4_input.txt", whose whole text
                    // is sent.
                    process.StandardInput.Write(File.ReadAllText(cmd.Arguments.TrimStart('<')));
                    // Closing standard input lets the tool see the end of its input; ReadToEnd
                    // then waits until the tool closes its output.
                    process.StandardInput.Close();
                    text.Append(process.StandardOutput.ReadToEnd());
                }
            }
            // The joined text is re-encoded as UTF-8 into a fresh stream, so the analyzer reads it
            // from the start.
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())));
        }
    }
}
