/*
 * Creates the EPDM pieces for the host: the config control and the plugin both receive the
 * initiator's _type, and the server type is a new LicenseServerTypeEPDM.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
namespace BravaTia.LicenseManager.Plugin.EPDM
{
    class EPDMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new EPDMTypeConfigControl(this._type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeEPDM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new EPDMPlugin(this._type);
        }
    }
}
