/*
 * Answers every license removal request with a response built from false and "Not supported", so
 * nothing is sent to the server.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public class RMSCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // Every argument is ignored.
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
