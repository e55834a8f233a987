/*
 * Supplies the SlickEdit commander. Its license removal always returns a failed response with the
 * message "Not supported", so no checkout is released through this plugin.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    class SlickEditCommander : LicenseManagerCommander
    {               
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
