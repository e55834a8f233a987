/*
 * Builds the command the plugin runs against a SlickEdit license server. When server-side sampling
 * is on and the configured selicutil file exists, one command is created and shared by the output
 * and status command lists.
 */
using System.IO;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    public class SlickEditConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            // server side sampling
            if (baseServer.ServerSideSampling == '1')
            {
                var filePath = _config[LicenseServerTypeSlickEdit.SelicUtilPathKey];
                // A blank or missing path adds no command, so both lists stay empty for this
                // server; the error is logged with the path as given.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    PluginLogger.Instance().ErrorFormat("SlickEdit command line tool (selicutil) does not exist in path: [{0}]", filePath);
                    return;
                }

                string arguments = "";
                if (baseServer.LMHosts.Count > 0)
                {
                    // Example: first host lichost on port 27100 gives "-s 27100@lichost -v". Only
                    // the first host is used, and with no hosts the tool gets no arguments.
                    arguments = string.Format("-s {0}@{1} -v", baseServer.LMHosts[0].Port, baseServer.LMHosts[0].Hostname);
                }

                // The path is split into a directory and a file name, which the command info
                // stores separately.
                var fileInfo = new FileInfo(filePath);
                var lmCommandInfo = new LicenseManagerCommandInfo
                {
                    FilePath = fileInfo.DirectoryName,
                    Arguments = arguments,
                    FileName = fileInfo.Name
                };

                // The same object goes into both lists, so status checks and usage sampling run
                // the identical invocation, and the analyzer reads its output.
                _outputCommands.Commands.Add(lmCommandInfo);
                _statusCommands.Commands.Add(lmCommandInfo);
            }
        }

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return false;
        }

        public override bool SupportsLicenseRemoval
        {
            get { return false; }
        }
    }
}
