/*
 * Supplies the EPLAN settings panel, server type and plugin. The panel and the plugin both get the
 * inherited _type, while the server type object is created new with its own defaults.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;

namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    public class EplanLMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new EplanLMLicenseServerTypeConfigControl(_type);
        }

        protected override BravaTia.Shared.Public.LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeEplanLM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new EplanLMPlugin(_type);
        }
    }

}
