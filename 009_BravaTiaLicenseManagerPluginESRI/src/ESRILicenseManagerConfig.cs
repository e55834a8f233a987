/*
 * Configuration for an ArcGIS Online server. It reports license removal as unsupported and allows
 * new sessions in completion for any vendor. It builds no command lines, because the commander
 * talks to the portal over HTTP.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    /// <summary>
    /// Configuration of the current ESRI license server
    /// </summary>
    public class ESRILicenseManagerConfig : LicenseManagerConfig
    {

        public override bool SupportsLicenseRemoval { get { return false; } }
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {

        }

        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            throw new NotImplementedException();
        }

    }
}
