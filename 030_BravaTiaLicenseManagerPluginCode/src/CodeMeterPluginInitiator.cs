/*
 * Creates the CodeMeter configuration control, server type and plugin. The control and the plugin
 * both receive the inherited _type.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    class CodeMeterPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new CodeMeterTypeConfigControl(_type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeCodeMeter();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new CodeMeterPlugin(_type);
        }
    }
}
