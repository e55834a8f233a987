using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
namespace BravaTia.LicenseManager.Plugin.Altium
{
    /// <summary>
    /// No commands are built because data comes over HTTP, not command lines.
    /// </summary>
    public class AltiumLicenseManagerConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            return;
        }

        /// <summary>
        /// Reported as unsupported even though the commander implements RemoveLicense.
        /// </summary>
        public override bool SupportsLicenseRemoval => false;

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
