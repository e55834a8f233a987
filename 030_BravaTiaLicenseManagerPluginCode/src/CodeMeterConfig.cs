/*
 * Builds the command lists from the configured cmu_path. The output commands start a cmd.exe
 * session and then run the executable with /n, /x and --transferlist. One status command runs it
 * with /k.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    public class CodeMeterConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            PluginLogger.Instance().InfoFormat("cmu_path: {0}", _config["cmu_path"]);

            String cmu_path = _config["cmu_path"];
            // A blank path, or one that names no file, leaves both command lists without any
            // CodeMeter command.
            if (string.IsNullOrWhiteSpace(cmu_path) || !File.Exists(cmu_path))
            {
                return;
            }

            LicenseManagerCommandInfo info = new LicenseManagerCommandInfo();
            info.FileName = "cmd.exe";
            info.Arguments = "/k";
            info.FilePath = null;
            // The cmd.exe entry uses the encoding of the current culture's ANSI code page.
            info.CommandEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            _outputCommands.Commands.Add(info);

            FileInfo file = new FileInfo(cmu_path);

            info = new LicenseManagerCommandInfo();
            info.Arguments = $"/n";
            info.FilePath = file.DirectoryName;
            info.FileName = file.Name;
            _outputCommands.Commands.Add(info);

            info = new LicenseManagerCommandInfo();
            info.Arguments = $"/x";
            info.FilePath = file.DirectoryName;
            info.FileName = file.Name;
            _outputCommands.Commands.Add(info);

            // Placed after /x to match Analyze, which reads the transfer list right after the X
            // file section.
            info = new LicenseManagerCommandInfo();
            info.Arguments = $"--transferlist";
            info.FilePath = file.DirectoryName;
            info.FileName = file.Name;
            _outputCommands.Commands.Add(info);

            // Status: the network servers list (/k), with "Own Computer:" and "Available network
            // server:" that AnalyzeNodeStatus reads.
            _statusCommands.Commands.Add(new LicenseManagerCommandInfo { Arguments = "/k", FilePath = file.DirectoryName, FileName = file.Name });
        }
        /// <summary>
        /// Matches the commander, whose RemoveLicense refuses every request.
        /// </summary>
        public override bool SupportsLicenseRemoval => false;

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            // Returns true for every vendor.
            return true;
        }
    }
}
