/*
 * Supplies the GreenHills implementations to the PluginInitiator base: a type config control, the
 * license server type and the plugin. The control and the plugin are both built from the inherited
 * _type field, so they share the server type the base holds at that moment.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    public sealed class GreenHillsPluginInitializator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new GreenHillsLicenseServerTypeConfigControl(_type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new GreenHillsLicenseServerType();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new GreenHillsPlugin(_type);
        }
    }
}
