/*
 * Describes the EPDM server type to the host: type name "EPDM", no administration support, and
 * five config keys, each defaulting to an empty string, that the config control and EPDMConfig
 * read and write.
 */
using BravaTia.Shared.Public;
using System.Collections.Generic;


namespace BravaTia.LicenseManager.Plugin.EPDM
{
    class LicenseServerTypeEPDM : LicenseServerType
    {
        public override string Type
        {
            get { return "EPDM"; }
        }

        public override bool SupportsAdministration
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Key names must match those in EPDMTypeConfigControl and EPDMConfig exactly,
        /// epdm_severName included.
        /// </summary>
        public override void InitDefaultConfigItems()
        {
            this._configNames = new List<string>
            {
                "epdm_sqlConnectionString",
                "epdm_userName",
                "epdm_dbName",
                "epdm_severName",
                "epdm_password"
            };
            this._configValues.Add("epdm_sqlConnectionString", "");
            this._configValues.Add("epdm_userName", "");
            this._configValues.Add("epdm_dbName", "");
            this._configValues.Add("epdm_severName", "");
            this._configValues.Add("epdm_password", "");
        }
    }
}
