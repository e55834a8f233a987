/*
 * Registers the "MathLM" server type with one configuration key, the monitor tool path, which
 * defaults to an empty string; the type reports that it supports no administration.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.Shared.Public;

    internal class LicenseServerTypeMathLM : LicenseServerType
    {
        public override string Type
        {
            get
            {
                return "MathLM";
            }
        }

        public override void InitDefaultConfigItems()
        {
            // The same key is read by the config class to find the tool and edited by the settings
            // control.
            _configNames.Add("mathlm_monitorlm_path");
            _configValues.Add("mathlm_monitorlm_path", "");
        }

        public override bool SupportsAdministration
        {
            get
            {
                return false;
            }
        }
    }
}
