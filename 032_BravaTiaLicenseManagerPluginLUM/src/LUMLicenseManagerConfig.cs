/*
 * Builds the i4blt command lists from the configured executable path and the server definition.
 * There is one status command: a cluster query by cluster name in triad mode, or "-ln" against the
 * host otherwise. The output commands run in this order: the cluster query (triad only), then a
 * cmd.exe marker, then the feature list, usage list and denial list. In triad mode the last three
 * address the "<ClusterHosts>" placeholder that LUMCommander replaces. License removal is declared
 * unsupported, and session insertion on completion is allowed for every vendor.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using System;
using System.Globalization;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    public class LUMLicenseManagerConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            //split in to executable file and folder name
            string path = _config["lum_i4blt_path"];
            string fileName = null;
            string folderPath = null;
            if (path != null && path.Trim() != "")
            {
                fileName = Path.GetFileName(path);
                folderPath = Path.GetDirectoryName(path);
            }

            string hosts = null;
            //look for host names both for cluster and non cluster
            if (baseServer.IsTriad == '1')
            {
                // Left as a literal; it must be replaced with real host names before these
                // commands can run.
                hosts = "<ClusterHosts>";
            }
            else
            {
                // Quotes are removed because each argument wraps the host in quotes, so a host
                // "srv" gives -n "srv".
                hosts = RemoveQuotes(baseServer.LMHosts[0].Hostname);
            }

            string clusterName = RemoveQuotes(baseServer.ClusterName);

            //Status commands
            //1) i4blt Non-Triad case
            //i4blt -ln -n LicenseServerHost
            //2) Triad case
            //i4blt -H s -N ClusterName
            LicenseManagerCommandInfo info = new LicenseManagerCommandInfo();
            if (baseServer.IsTriad == '1')
            {
                info.FileName = fileName;
                info.FilePath = folderPath;
                info.Arguments = string.Format("-H s -N \"{0}\"", clusterName);
                // Every command built here uses the current culture's ANSI code page as its
                // encoding.
                info.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            }
            else
            {
                info.FileName = fileName;
                info.FilePath = folderPath;
                info.Arguments = string.Format("-ln -n \"{0}\"", hosts);
                info.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            }
            _statusCommands.Commands.Add(info);

            LicenseManagerCommandInfo comandSummary;

            //triad only requires the -H s command to get the server list
            if (baseServer.IsTriad == '1')
            {
                comandSummary = new LicenseManagerCommandInfo();

                comandSummary.FileName = fileName;
                comandSummary.FilePath = folderPath;
                comandSummary.Arguments = string.Format("-H s -N \"{0}\"", clusterName);
                comandSummary.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);

                // Added first, so the server list precedes everything else in the output sequence.
                _outputCommands.Commands.Add(comandSummary);
            }

            //signal command, so that LM Usage that parses the output knows that the "license file" data is done
            comandSummary = new LicenseManagerCommandInfo();
            comandSummary.FileName = "cmd.exe";
            comandSummary.Arguments = "/k";
            comandSummary.FilePath = null;
            comandSummary.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            // Its position matters: it separates the preceding output from the feature data
            // produced by the commands after it.
            _outputCommands.Commands.Add(comandSummary);

            //get all server features
            comandSummary = new LicenseManagerCommandInfo();
            comandSummary.FileName = fileName;
            comandSummary.FilePath = folderPath;
            comandSummary.Arguments = string.Format("-s -lc -n \"{0}\"", hosts);
            comandSummary.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            _outputCommands.Commands.Add(comandSummary);

            //get all features usages
            comandSummary = new LicenseManagerCommandInfo();
            comandSummary.FileName = fileName;
            comandSummary.FilePath = folderPath;
            comandSummary.Arguments = string.Format("-s -l co -n \"{0}\"", hosts);
            comandSummary.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            _outputCommands.Commands.Add(comandSummary);

            //get denials
            comandSummary = new LicenseManagerCommandInfo();
            comandSummary.FileName = fileName;
            comandSummary.FilePath = folderPath;
            comandSummary.Arguments = string.Format("-lp -i -n \"{0}\"", hosts);
            comandSummary.CommandEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            _outputCommands.Commands.Add(comandSummary);
        }

        /// <summary>
        /// Null stays null. Otherwise every double quote is removed, so "\"a b\"" becomes "a b".
        /// </summary>
        private static string RemoveQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", "");
        }

        /// <summary>
        /// Matches LUMCommander, whose RemoveLicense always refuses.
        /// </summary>
        public override bool SupportsLicenseRemoval
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true regardless of vendor.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }

}
