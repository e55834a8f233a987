/*
 * Builds the lmutil command lines for one Flexlm server from the configured lm_fileName and
 * lm_path items. An output command with -a -i and a status command both target port@host. A triad
 * server uses the placeholder host "<host>" with port -1; otherwise the first entry of LMHosts is
 * used. The class also formats lmremove commands for licenses in use and reports which features
 * the plugin supports.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using System.IO;


namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    // plugin implementation for Flexlm
    public class FlexlmLicenseManagerConfig : LicenseManagerConfig
    {
        /// <summary>
        /// Empty, so SupportInsertNewSessionInCompletion returns true for every vendor.
        /// </summary>
        private IList<string> _vendorsNotSupportInsertNewSessionsInCompletion = new List<string>();

        private IList<string> _vendorsNotSupportRemoveLicense = new List<string>() { "ARCGIS" };

		/// <summary>
		/// Set by BuildCommands and read by BuildRemoveLicenseCommand, so commands must be built
		/// before a remove command is requested.
		/// </summary>
		internal string LmutilName { get; set; }
		internal string LmutilFolder { get; set; }

        ///<summary>
        /// lmstat -a
        /// lmstat -c port@hostname
        ///</summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
			LmutilName = _config["lm_fileName"];
			LmutilFolder = _config["lm_path"];

			LMHostBase host = null;
			// IsTriad is a character flag; only '1' selects the placeholder host.
			if (baseServer.IsTriad == '1')
			{
				host = new LMHostBase
				{
					Hostname = "<host>",
					Port = -1
				};
			}
			else
			{
				host = baseServer.LMHosts[0];
			}

			// lmstat -a
			LicenseManagerCommandInfo outputCommand = BuildOutputCommandPerHost(host);
			// lmstat -c port@host
			LicenseManagerCommandInfo statusCommand = BuildStatusCommandPerHost(host);

			if (null != outputCommand)
			{
				_outputCommands.Commands.Add(outputCommand);
			}

			if (null != statusCommand)
			{
				_statusCommands.Commands.Add(statusCommand);
			}
        }

        /// <summary>
        /// For example, port 27000 on host lic1 gives "lmstat -c 27000@lic1 -a -i".
        /// </summary>
        private LicenseManagerCommandInfo BuildOutputCommandPerHost(LMHostBase host)
        {
            LicenseManagerCommandInfo cmdInfo = new LicenseManagerCommandInfo
            {
                FileName = _config["lm_fileName"],
                FilePath = _config["lm_path"],
                Arguments = (String.Format("lmstat -c {0}@{1} -a -i", host.Port, host.Hostname))
            };

            return cmdInfo;
        }

        /// <summary>
        /// Same target as the output command but without -a -i, giving "lmstat -c 27000@lic1 " with
        /// a trailing space.
        /// </summary>
        private LicenseManagerCommandInfo BuildStatusCommandPerHost(LMHostBase host)
        {
            LicenseManagerCommandInfo cmdInfo = new LicenseManagerCommandInfo
            {
                FileName = _config["lm_fileName"],
                FilePath = _config["lm_path"],
                Arguments = (String.Format("lmstat -c {0}@{1} ", host.Port, host.Hostname))
            };
            return cmdInfo;
        }

        // support feature remove command
        public override bool SupportsLicenseRemoval
        {
            get
            {
                return true;
            }
        }

		/// <summary>
		/// For feature F, server lic1, port 27000 and handle 42, this formats " lmremove -c
		/// 27000@lic1 -h F lic1 27000 42". If LmutilFolder or LmutilName is still null,
		/// Path.Combine throws, the error is logged and null is returned.
		/// </summary>
		protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
			string cmd = null;
            try
            {
                string lmutilPath = Path.Combine(this.LmutilFolder, this.LmutilName);
                cmd = String.Format(" lmremove -c {0}@{1} -h {2} {3} {4} {5}", licenseInUse.ServerPort,  licenseInUse.ServerName, featureName,  licenseInUse.ServerName, licenseInUse.ServerPort, licenseInUse.Handle.ToString() );
            }
            catch (System.Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("failed to build flexlm remove license command for feature:{0}, on:{1}@{2}, handle:{3}", featureName, licenseInUse.ServerPort, licenseInUse.ServerName, licenseInUse.Handle), ex);
            }


			return cmd;
		}

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return !_vendorsNotSupportInsertNewSessionsInCompletion.Contains(vendor);
        }

        public override bool SupportIsMasterAnalyzing
        {
            get
            {
                return true;
            }
        }
    }
}
