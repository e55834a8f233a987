/*
 * Supplies the Flexlm configuration control, server type and plugin object to the base initiator,
 * passing the initiator's _type to the control and the plugin.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Config;

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    internal class FlexlmPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new FlexlmTypeConfigControl(this._type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeFlexlm();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new FlexlmLicenseManagerPlugin(_type);
        }
    }
}
