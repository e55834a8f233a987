/*
 * Configures the unlicensed type with no commands and no license removal, while allowing a new
 * session in completion for any vendor.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Unlicensed
{
    class UnlicensedConfig : LicenseManagerConfig
    {
        /// <summary>
        /// Left empty because no command is executed for this type.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
        }

        /// <summary>
        /// False, consistent with BuildRemoveLicenseCommand, which throws if called.
        /// </summary>
        public override bool SupportsLicenseRemoval => false;

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new System.NotImplementedException();
        }

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
