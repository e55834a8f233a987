/*
 * Creates the RLM pieces for the framework: its server type, its configuration control and the
 * plugin, the last two built with the initiator's _type.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    class RLMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new RLMTypeConfigControl(this._type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeRLM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new RLMPlugin(this._type);
        }
    }
}
