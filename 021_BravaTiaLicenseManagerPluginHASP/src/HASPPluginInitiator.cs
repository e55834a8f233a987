/*
 * Supplies the HASP server type and plugin to the framework and provides no type configuration
 * control.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    internal class HASPPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            // No configuration UI is offered for this server type.
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeHASP();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            // The cast throws InvalidCastException if _type is not a LicenseServerTypeHASP.
            return new HASPPlugin((LicenseServerTypeHASP)_type);
        }
    }
}
