/*
 * Creates the LM-X pieces the framework asks for: the server type, a plugin bound to the
 * initiator's _type, and its configuration control.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    class LMXPluginInitiator : PluginInitiator
    {
        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeLMX();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new LMXPlugin(_type);
        }

        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new LMXTypeConfigControl(_type);
        }
    }
}
