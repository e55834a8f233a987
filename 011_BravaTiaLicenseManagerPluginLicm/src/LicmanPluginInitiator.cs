/*
 * Each factory method returns a new Licman object. The type config control and the plug-in both
 * receive the stored _type, while the server type is created without arguments.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    /// <summary>
    /// This class is the entry point of the plugin.
    /// </summary>
    class LicmanPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new LicmanTypeConfigControl(_type);
        }
        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeLicman();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new LicmanPlugin( _type);
        }
    }
}
