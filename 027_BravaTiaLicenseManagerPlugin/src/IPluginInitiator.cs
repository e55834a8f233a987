/*
 * Factory for one licence-server type: creates its plugin and the configuration UI control for
 * that type.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin
{
    public interface IPluginInitiator
    {
        ILicenseManagerPlugin CreatePlugin();
        ILicenseServerType LicenseManagerType { get; }
        LicenseServerTypeConfigControl CreateTypeConfigControl();
    }


}
