/*
 * Supplies this server type's commander; its only override refuses license removal by returning a
 * failed response instead of running any command.
 */
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;


namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    internal class UnifiedXmlCommander : LicenseManagerCommander
    {
        #region LicenseManagerCommander implementation

        /// <summary>
        /// Remove's a license
        /// For UnifiedXml - Not Supported
        /// </summary> 
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // Arguments are ignored, and callers get false with this message rather than an
            // exception.
            return new LicenseRemovalResponse(false, "Not supported");
        }

        #endregion
    }
}
