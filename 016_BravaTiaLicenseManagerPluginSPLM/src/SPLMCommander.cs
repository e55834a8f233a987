/*
 * Answers every license removal request with a failed response carrying the text "Not supported",
 * without running any command. This matches SPLMConfig, which reports that removal is not
 * supported.
 */
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;


namespace BravaTia.LicenseManager.Plugin.SPLM
{
    /// <summary>
    /// Handles license removal requests, which are not supported
    /// </summary>
    class SPLMCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported"); 
        }
    }
}
