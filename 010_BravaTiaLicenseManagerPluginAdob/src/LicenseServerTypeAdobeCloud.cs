using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud
{
    /// <summary>
    /// Server type "AdobeCloud": the hosts are the admin console API, the type's config items name
    /// the IMS login host and the API key sent with every call.
    /// </summary>
    internal class LicenseServerTypeAdobeCloud : LicenseServerType
    {
        public const string ImsHostConfigName = "adobe_ims_host";
        public const string ApiKeyConfigName = "adobe_api_key";

        public override string Type => "AdobeCloud";

        public override void InitDefaultConfigItems()
        {
            _configNames.Add(ImsHostConfigName);
            _configValues.Add(ImsHostConfigName, "ims-na1.adobelogin.com");
            _configNames.Add(ApiKeyConfigName);
            _configValues.Add(ApiKeyConfigName, "ONESIE1");
        }

        public override bool SupportsAdministration => false;
    }
}
