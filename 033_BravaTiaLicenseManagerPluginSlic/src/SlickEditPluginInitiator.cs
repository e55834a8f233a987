/*
 * Entry factory for the SlickEdit plugin: it creates the server type, and builds both the plugin
 * and its settings control from the inherited _type field.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    class SlickEditPluginInitiator : PluginInitiator
    {
        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeSlickEdit();
        }

		protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new SlickEditPlugin(_type);
        }

		protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new SlickEditLicenseServerTypeConfigControl(_type);
        }
    }
}
