/*
 * Handles license removal for LM-X by always refusing it with a "Not supported" response, which
 * matches the config reporting that removal is not available.
 */
using System.Windows.Forms;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    class LMXCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
