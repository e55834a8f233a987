/*
 * Exposes the type's two config items, the IMS host and the API key, read by name from the config
 * map. It declares no command lines and no licence removal, and allows new sessions to be inserted
 * at completion for every vendor.
 */
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud
{
    public class AdobeCloudLicenseManagerConfig : LicenseManagerConfig
    {
        public string ImsHost => _config[LicenseServerTypeAdobeCloud.ImsHostConfigName];
        public string ApiKey => _config[LicenseServerTypeAdobeCloud.ApiKeyConfigName];

        /// <summary>
        /// No command lines: the commander calls the REST API.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
        }

        public override bool SupportsLicenseRemoval => false;

        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            return true;
        }
    }
}
