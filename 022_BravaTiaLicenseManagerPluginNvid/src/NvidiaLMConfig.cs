/*
 * Configures the Nvidia plugin: it builds no commands, reports license removal as unsupported, and
 * allows new sessions to be inserted on completion for every vendor.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;

namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    public class NvidiaLMConfig : LicenseManagerConfig
    {
        public NvidiaLMConfig()
        {
        }

        /// <summary>
        /// No commands are built here, because NvidiaLMCommander forms its own request URLs.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
        }

        public override bool SupportsLicenseRemoval => false;

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotImplementedException();
        }
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }

    }
}
