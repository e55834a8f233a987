/*
 * Describes the GreenHills license server type: it registers one config item, the
 * lic_find_licenses_path key, with an empty default value, and reports that administration is not
 * supported.
 */
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal sealed class GreenHillsLicenseServerType : LicenseServerType
    {
        public const string QRunPathKey = "lic_find_licenses_path";

        public override void InitDefaultConfigItems()
        {
            _configNames.Add(QRunPathKey);

            _configValues.Add(QRunPathKey, "");
        }

        public override string Type
        {
            get { return "GreenHills"; }
        }

        public override bool SupportsAdministration => false;
    }
}
