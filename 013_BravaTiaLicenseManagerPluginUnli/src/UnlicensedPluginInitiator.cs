/*
 * Creates the unlicensed server type and its plugin, and supplies no type configuration control.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Unlicensed
{
    class UnlicensedPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            // Null is returned instead of a control.
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeUnlicensed();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            // _type is inherited, and the new plugin is bound to it through its constructor.
            return new UnlicensedPlugin(_type);
        }
    }
}
