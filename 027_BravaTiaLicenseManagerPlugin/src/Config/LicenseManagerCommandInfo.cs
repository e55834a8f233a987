/*
 * Describes an external program to run by file name, path, arguments and text encoding. It runs
 * the program by handing itself to CommandLineExec and returning that executor's output reader.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Config
{
    public class LicenseManagerCommandInfo : LicenseManagerCommand
    {
        public LicenseManagerCommandInfo()
        {
            this.CommandEncoding = null;
        }

        /// <summary>
        /// Copies all four settings, so the new instance can be changed without affecting the
        /// source.
        /// </summary>
        public LicenseManagerCommandInfo(LicenseManagerCommandInfo info)
        {
            this.FileName = info.FileName;
            this.FilePath = info.FilePath;
            this.Arguments = info.Arguments;
            this.CommandEncoding = info.CommandEncoding;
        }

        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string Arguments { get; set; }

        public System.Text.Encoding CommandEncoding { get; set; }

        /// <summary>
        /// The optional interactive control is passed to the executor unchanged.
        /// </summary>
        public override System.IO.StreamReader Execute(ILog logger, IInteractiveControl interactiveExecutionControl = null)
        {
            var commandLineExec = new CommandLineExec(this, interactiveExecutionControl);
            return commandLineExec.ExecuteCommand();
        }

        public override string ToString()
        {
            return $"FileName: {FileName} FilePath: {FilePath} Arguments: {Arguments} CommandEncoding: {CommandEncoding}";
        }
    }
}
