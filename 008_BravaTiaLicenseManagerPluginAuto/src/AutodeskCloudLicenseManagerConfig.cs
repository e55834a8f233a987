/*
 * Configuration for Autodesk Cloud servers: no command lines are built, license removal is
 * reported as unsupported, and inserting new sessions on completion is allowed whatever the
 * vendor.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    
    public class AutodeskCloudLicenseManagerConfig : LicenseManagerConfig
    {
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            // Nothing to do here. Config of rest calls im in LicenseManagerCommander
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
