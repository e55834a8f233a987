/*
 * Rejects every license removal request with a negative LicenseRemovalResponse reading "Not
 * supported"; RLMConfig also reports SupportsLicenseRemoval as false.
 */
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    internal class RLMCommander : LicenseManagerCommander
    {
        protected override BravaTia.Shared.Public.LicenseRemovalResponse RemoveLicense(BravaTia.LicenseManager.Plugin.Common.ILicenseInUse licenseInUse, string featureName, BravaTia.Shared.Public.Enums.CheckoutPolicy policy, string additionalKey)
        {
            return new BravaTia.Shared.Public.LicenseRemovalResponse(false, "Not supported");
        }
    }
}
