/*
 * Entry factory for the plugin: creates the SPLM config control and the plugin from the base
 * class's _type, and a fresh LicenseServerTypeSPLM for the server type itself.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.SPLM
{
    class SPLMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new SPLMTypeConfigControl(_type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeSPLM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new SPLMPlugin(_type);
        }
    }
}
