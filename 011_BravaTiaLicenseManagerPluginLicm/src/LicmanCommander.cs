using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    class LicmanCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, 
            string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // This plugin never removes licenses; it matches SupportsLicenseRemoval being false in
            // LicmanConfig.
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
