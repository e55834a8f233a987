/*
 * Answers every license removal request with a failed "Not supported" response, in line with the
 * config reporting that removal is unsupported.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.LicenseManager.Plugin.Config;
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.LicenseManager.Plugin.Execute;
    using BravaTia.Shared.Public;
    using BravaTia.Shared.Public.Enums;

    public class MathLMCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }
    }
}
