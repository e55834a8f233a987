/*
 * Defines the EplanLM server type with no administration support and one config item,
 * eplanlm_monitor_path, which stays empty until the settings panel saves a value.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;


namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    class LicenseServerTypeEplanLM : LicenseServerType
    {
        public override bool SupportsAdministration { get => false; }

        public override string Type
        {
            get
            {
                return "EplanLM";
            }
        }

        public override void InitDefaultConfigItems()
        {
            // The key goes into both the name list and the value map.
            _configNames.Add("eplanlm_monitor_path");
            _configValues.Add("eplanlm_monitor_path", "");
        }
    }
}
