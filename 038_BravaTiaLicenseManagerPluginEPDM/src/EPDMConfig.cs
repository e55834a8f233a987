/*
 * Holds the SQL settings for an EPDM server, read from stored config items under the same keys
 * that EPDMTypeConfigControl writes and LicenseServerTypeEPDM registers, including the spelling
 * epdm_severName.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.EPDM
{
    /// <summary>
    /// Endpdm config
    /// </summary>
    internal class EPDMConfig : LicenseManagerConfig
    {
        internal string serverName { get;  set; }
        internal string dbName { get;  set; }
        internal string userName { get; set; }
        internal string sqlConnectionString { get; set; }


        /// <summary>
        /// specific sql connection for this db
        /// </summary>
        /// <param name="baseServer"></param>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            // EPDMCommander reads only sqlConnectionString; the other three are the values that
            // string was built from.
            serverName = _config["epdm_severName"];
            dbName = _config["epdm_dbName"];
            userName = _config["epdm_userName"];
            sqlConnectionString = _config["epdm_sqlConnectionString"];
        }



        /// <summary>
        /// False, in line with EPDMCommander.RemoveLicense, which always answers "Not supported".
        /// </summary>
        public override bool SupportsLicenseRemoval
        {
            get { return false; }
        }

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new System.NotSupportedException();
        }

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
