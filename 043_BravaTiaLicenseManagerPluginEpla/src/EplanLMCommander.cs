/*
 * Handles commands for EPLAN license servers by refusing every license removal request with a
 * false result and the message "Not supported", which matches EplanLMConfig reporting no removal
 * support.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Execute;

namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    public class EplanLMCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
