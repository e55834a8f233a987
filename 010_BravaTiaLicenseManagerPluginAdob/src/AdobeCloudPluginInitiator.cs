/*
 * Creates the AdobeCloud server type and its plugin, and offers no type config control (null). The
 * plugin receives the initiator's _type cast back to LicenseServerTypeAdobeCloud.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud
{
    internal class AdobeCloudPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeAdobeCloud();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new AdobeCloudPlugin((LicenseServerTypeAdobeCloud)_type);
        }
    }
}
