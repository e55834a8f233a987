/*
 * Builds the BetaLM status and output command lines from the beta_lm_path setting and declares
 * which features the plugin supports. A triad server gets a single placeholder host with port -1
 * and hostname <host>. That placeholder formats into -1@<host>, which the commander replaces for
 * each real host. Other servers use their first configured host. If the path is blank or the file
 * does not exist, no commands are added at all.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System.IO;


namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    public class BetaLMConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            LMHostBase host = null;
            if (baseServer.IsTriad == '1')
            {
                // We insert <host> to stand for each of the triad hosts
                host = new LMHostBase() { Hostname = "<host>", Port = -1 };
            }
            else
            {
                // Takes the first entry of LMHosts as the only host queried.
                host = baseServer.LMHosts[0];
            }

            //create the white commands list with valid arguments 
            string filePath = _config["beta_lm_path"];
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            LicenseManagerCommandInfo licenseOutputCommand = BuildOutputCommandPerHost(host);
            LicenseManagerCommandInfo licenseStatusCommand = BuildStatusCommandPerHost(host);

            if (licenseOutputCommand != null)
            {
                _outputCommands.Commands.Add(licenseOutputCommand);
            }

            if (licenseStatusCommand != null)
            {
                _statusCommands.Commands.Add(licenseStatusCommand);
            }
        }

        /// <summary>
        /// Splits the tool path into file name and directory. It then appends beta_lm_stat -a -h
        /// port@hostname to the arguments, giving for example 27000@lm1, or -1@&lt;host&gt; for a
        /// triad. The status builder below produces the same command.
        /// </summary>
        private LicenseManagerCommandInfo BuildOutputCommandPerHost(LMHostBase host)
        {

            LicenseManagerCommandInfo lc = new LicenseManagerCommandInfo();
            FileInfo fileInfo = new FileInfo(_config["beta_lm_path"]);
            lc.FileName = fileInfo.Name;
            lc.FilePath = fileInfo.DirectoryName;
            lc.Arguments += string.Format("beta_lm_stat -a -h {0}@{1}", host.Port.ToString(), host.Hostname);
            return lc;
        }

        private LicenseManagerCommandInfo BuildStatusCommandPerHost(LMHostBase host)
        {

            LicenseManagerCommandInfo lc = new LicenseManagerCommandInfo();
            FileInfo fileInfo = new FileInfo(_config["beta_lm_path"]);
            lc.FileName = fileInfo.Name;
            lc.FilePath = fileInfo.DirectoryName;
            lc.Arguments += string.Format("beta_lm_stat -a -h {0}@{1}", host.Port.ToString(), host.Hostname);
            return lc;
        }

        public override bool SupportsLicenseRemoval
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for every vendor.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }

        /// <summary>
        /// Reports that master analysis is supported; the analyzer's header step validates each
        /// output against the master.
        /// </summary>
        public override bool SupportIsMasterAnalyzing
        {
            get
            {
                return true;
            }
        }

        public override bool UseBravaTiaToCompletePackageData
        {
            get
            {
                return false;
            }
        }
    }
}
