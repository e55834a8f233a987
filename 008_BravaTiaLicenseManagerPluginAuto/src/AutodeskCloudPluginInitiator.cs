/*
 * Creates the Autodesk Cloud server type and its plugin; no type-specific configuration control is
 * supplied, because the control factory returns null.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    internal class AutodeskCloudPluginInitiator : PluginInitiator
    {
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeAutodeskCloud();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            // The cast requires _type to be a LicenseServerTypeAutodeskCloud; any other type
            // throws InvalidCastException.
            return new AutodeskCloudPlugin((LicenseServerTypeAutodeskCloud)_type);
        }
    }
}
