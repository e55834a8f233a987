/*
 * Creates the BetaLM settings control, server type and plugin; the control and the plugin both
 * receive the initiator's _type.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    class BetaLMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new BetaLMTypeConfigControl(_type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            // Supplies the server type that registers the beta_lm_path setting.
            return new LicenseServerTypeBetaLM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new BetaLMPlugin(_type);
        }
    }
}
