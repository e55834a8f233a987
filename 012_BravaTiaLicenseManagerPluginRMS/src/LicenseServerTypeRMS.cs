/*
 * Describes the RMS license server type, which supports administration and seeds one config item,
 * rms_lsmon_path, with an empty value.
 */
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    internal class LicenseServerTypeRMS : LicenseServerType
    {
        public override string Type => "RMS";

        public override void InitDefaultConfigItems()
        {
            _configNames.Add("rms_lsmon_path");
            // The config control reads and writes this key, and RMSConfig treats an empty value as
            // no command to build.
            _configValues.Add("rms_lsmon_path", "");
        }

        public override bool SupportsAdministration => true;
    }
}
