/*
 * Declares the NvidiaLM license server type: it adds one default entry to _configNames and one to
 * _configValues, and reports that administration is not supported.
 */
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.NvidiaLM
{
    class LicenseServerTypeNvidiaLM : LicenseServerType
    {
        public override string Type => "NvidiaLM";

        public override void InitDefaultConfigItems()
        {
            _configNames.Add("");
            _configValues.Add("", "");
        }

        public override bool SupportsAdministration => false;
    }
}
