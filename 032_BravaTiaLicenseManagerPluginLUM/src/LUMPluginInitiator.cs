/*
 * Supplies the base initiator with LUM-specific parts: the server type description, its
 * configuration control and the plugin, where the control and the plugin are both given the base's
 * _type.
 */
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    public class LUMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeLUM();
        }

        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new LUMTypeConfigControl(_type);
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new LUMLicenseManagerPlugin(_type);
        }

    }
}
