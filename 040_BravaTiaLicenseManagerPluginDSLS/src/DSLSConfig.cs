/*
 * Reads the executable path from the DSLS_DSLicSrv_path config item and registers one output
 * command and one status command built from it. The two commands are identical: the path's
 * directory, its file name, and the argument "-admin". Only the first host is consulted. The class
 * also declares that license removal is unsupported, that new-session insertion on completion is
 * allowed for every vendor, and that partial vendor names may be used in denials.
 */
using System;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DSLSConfig: LicenseManagerConfig
    {
        internal string LmutilName { get; set; }
        internal string LmutilFolder { get; set; }

        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            // This stores the full executable path, which DSLSCommander later splits into a
            // working directory and a file name.
            LmutilFolder =  _config["DSLS_DSLicSrv_path"];
  

            // Only the first host is used, so a list with several hosts yields one command of each
            // kind.
            LMHostBase host = baseServer.LMHosts[0];
            var outputCommand = BuildOutputCommandPerHost(host);
            var statusCommand = BuildStatusCommandPerHost(host);

            if (outputCommand != null)
            {
                _outputCommands.Commands.Add(outputCommand);
            }

            if (statusCommand != null)
            {
                _statusCommands.Commands.Add(statusCommand);
            }
        }

		/// <summary>
		/// The path is split into parts; for example, C:\DSLS\DSLicSrv.exe gives FilePath C:\DSLS
		/// and FileName DSLicSrv.exe.
		/// </summary>
		private LicenseManagerCommandInfo BuildOutputCommandPerHost(LMHostBase host)
		{
			var info = new LicenseManagerCommandInfo
					   {
                           FilePath = System.IO.Path.GetDirectoryName(_config["DSLS_DSLicSrv_path"]),
                           FileName = System.IO.Path.GetFileName(_config["DSLS_DSLicSrv_path"]),
						   Arguments = "-admin"
                       };
			return info;
		}
		private LicenseManagerCommandInfo BuildStatusCommandPerHost(LMHostBase host)
		{
            
            var info = new LicenseManagerCommandInfo
            {
                FilePath = System.IO.Path.GetDirectoryName(_config["DSLS_DSLicSrv_path"]),
                FileName = System.IO.Path.GetFileName(_config["DSLS_DSLicSrv_path"]),
                Arguments = "-admin"
            };
            return info;
        }
        public override bool SupportsLicenseRemoval
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// No caller should reach this, since SupportsLicenseRemoval returns false.
        /// </summary>
        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotImplementedException();
        }

        public override Boolean SupportInsertNewSessionInCompletion(String vendor)
        {
            return true;
        }

        public override Boolean UsePartialVendorNameInDenials { get { return true; } }
    }
}
