/*
 * Factory for the MathLM type: it creates the server type object, its settings control and the
 * plugin, and passes the stored type to the control and the plugin.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.LicenseManager.Plugin.Config.UI;
    using BravaTia.Shared.Public;

    internal class MathLMPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new MathLMLicenseServerTypeConfigControl(this._type);
        }
        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeMathLM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new MathLMPlugin(this._type);
        }
    }
}
