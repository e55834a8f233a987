/*
 * Configures this server type with no commands to build and no license removal. It allows new
 * sessions to be inserted on completion for any vendor and needs no extra handling of spaces in
 * user names.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    public class UnifiedXmlConfig : LicenseManagerConfig
    {
        /// <summary>
        /// Left empty, so no commands are registered for this type.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
        }


        public override bool SupportsLicenseRemoval
        {
            get
            {
                return false;
            }
        }


        protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
        {
            // Throws, matching SupportsLicenseRemoval returning false.
            throw new NotSupportedException();
        }


        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }

        public override bool NeedProcessingForSupportOfSpacesInUserNames
        {
            get
            {
                return false;
            }
        }


    }
}
