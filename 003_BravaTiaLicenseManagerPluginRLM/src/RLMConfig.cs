/*
 * Builds the RLM query commands from the rlm_stat_path setting: the path names the executable to
 * run, and the arguments ask rlmstat about one host's port@hostname. The output and status command
 * lists each get one command, built the same way from the first configured host. A host name
 * containing whitespace, quotes or shell characters yields no command. The remaining members
 * report which optional behaviours this plugin supports.
 */
using System;

using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.RLM
{
	
	public class RLMConfig: LicenseManagerConfig
	{
		protected override void BuildCommands(ILicenseServerBase baseServer)
		{
            // LicenseServerTypeRLM registers this key with an empty default. If no path is
            // configured, or the file is missing, the code logs a warning and adds no commands.
            string rlm_stat_path = _config["rlm_stat_path"];
            PluginLogger.Instance().InfoFormat("rlm_stat_path: {0}", rlm_stat_path);
            if (!string.IsNullOrWhiteSpace(rlm_stat_path) && File.Exists(rlm_stat_path))
            {
                //RLM holds general Platform System that is not distinct between hosts, we use only the first host information for the commands building
                var host = baseServer.LMHosts[0];
                LicenseManagerCommandInfo outputCommand = BuildOutputCommandPerHost(host, rlm_stat_path);
                LicenseManagerCommandInfo statusCommand = BuildStatusCommandPerHost(host, rlm_stat_path);

                // A null command means the host name was rejected, and the list is left unchanged.
                if (outputCommand != null)
                {
                    _outputCommands.Commands.Add(outputCommand);
                }
                if (statusCommand != null)
                {
                    _statusCommands.Commands.Add(statusCommand);
                }
            }
            else
            {
                PluginLogger.Instance().WarnFormat("rlm path: {0} does not exist. Can't create command for remote query", rlm_stat_path);
            }
        }

        /// <summary>
        /// Splits the executable path into FileName and FilePath for the runner. For example,
        /// /opt/rlm/rlmutil with port 5053 and host lic1 gives FileName rlmutil, FilePath /opt/rlm
        /// and arguments "rlmstat -c 5053@lic1 -a".
        /// </summary>
        private LicenseManagerCommandInfo BuildOutputCommandPerHost(LMHostBase host, string lmFilePath)
        {
            if (!IsSafeCommandArgument(host.Hostname))
            {
                PluginLogger.Instance().WarnFormat("Invalid host name: {0}. Can't create command for remote query", host.Hostname);
                return null;
            }

            LicenseManagerCommandInfo _command = new LicenseManagerCommandInfo();
            FileInfo lmFile = new FileInfo(lmFilePath);

            _command.FileName = lmFile.Name;
            _command.FilePath = lmFile.DirectoryName;
            _command.Arguments += String.Format("rlmstat -c {0}@{1} -a", host.Port.ToString(), host.Hostname);

            return _command;
        }

        private LicenseManagerCommandInfo BuildStatusCommandPerHost(LMHostBase host, string lmFilePath)
        {
            if (!IsSafeCommandArgument(host.Hostname))
            {
                PluginLogger.Instance().WarnFormat("Invalid host name: {0}. Can't create command for remote query", host.Hostname);
                return null;
            }

            LicenseManagerCommandInfo _command = new LicenseManagerCommandInfo();
            FileInfo lmFile = new FileInfo(lmFilePath);

            _command.FileName = lmFile.Name;
            _command.FilePath = lmFile.DirectoryName;
            _command.Arguments += String.Format("rlmstat -c {0}@{1} -a", host.Port.ToString(), host.Hostname);

            return _command;
        }

        /// <summary>
        /// Returns true when the value is null, empty, or contains none of the listed whitespace,
        /// quote and shell-operator characters. For example, "lic1" passes and "lic1 &amp; x"
        /// fails.
        /// </summary>
        private static bool IsSafeCommandArgument(string value)
        {
            return string.IsNullOrEmpty(value)
                || value.IndexOfAny(new char[] { ' ', '\t', '\r', '\n', '"', '\'', '&', '|', '<', '>', '^', ';' }) < 0;
        }

        #region ILicenseManagerConfig Members

        /// <summary>
        /// Matches RLMCommander, which answers every removal with "Not supported".
        /// </summary>
        public override bool SupportsLicenseRemoval
        {
            get { return false; }
        }

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns true for every vendor.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }

        public override bool SuppressActiveSessionsByFeatureDefinitionInDB
        {
            get { return true; }
        }

        #endregion
    }
}
