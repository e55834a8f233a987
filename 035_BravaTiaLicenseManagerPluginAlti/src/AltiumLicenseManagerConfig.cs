/*
 * Supplies configuration for this server type: it builds no commands, reports license removal as
 * supported, and allows inserting new sessions on completion for every vendor.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
namespace BravaTia.LicenseManager.Plugin.Altium
{
    public class AltiumLicenseManagerConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            return;
        }

        public override bool SupportsLicenseRemoval => true;

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
