/*
 * Creates the server type and the plugin for the initiator base and supplies no configuration
 * control (null). The plugin is built from the stored type, which must be a
 * LicenseServerTypeAltium, or the cast throws InvalidCastException.
 */
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Config.UI;

namespace BravaTia.LicenseManager.Plugin.Altium
{
    internal class AltiumPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeAltium();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new AltiumPlugin((LicenseServerTypeAltium)_type);
        }
    }
}
