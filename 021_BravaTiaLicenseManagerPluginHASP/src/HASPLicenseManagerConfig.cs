/*
 * Sets up the HASP server type to need no prebuilt commands, to report license removal as
 * unsupported and to allow new sessions to be inserted during completion.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    public class HASPLicenseManagerConfig : LicenseManagerConfig
    {
        #region methods
        /// <summary>
        /// Adds no commands; the commander builds its HTTP requests directly from the host
        /// settings.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            
        }
        #endregion
        public override bool SupportsLicenseRemoval => false;

        /// <summary>
        /// Returns true for every vendor value.
        /// </summary>
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
