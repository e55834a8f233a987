/*
 * Creates the RMS plugin, its server type and its config control. The plugin and the control both
 * receive the base class's _type.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public class RMSPluginInitiator : PluginInitiator
    {
        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new RMSPlugin(_type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeRMS();
        }

        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new RMSTypeConfigControl(_type);
        }
    }
}
