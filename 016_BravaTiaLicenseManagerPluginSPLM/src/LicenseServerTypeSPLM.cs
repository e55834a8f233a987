/*
 * Declares the SPLM server type, reports no administration support, and registers splm_path as its
 * only default config item, with an empty value.
 */
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.SPLM
{
    class LicenseServerTypeSPLM : LicenseServerType
    {
        public override string Type { get { return "SPLM"; } }
        public override bool SupportsAdministration { get { return false; } }

        public override void InitDefaultConfigItems()
        {
            _configNames.Add("splm_path");
            _configValues.Add("splm_path", "");
        }
    }
}
