/*
 * Factory hooks: the config control and the plugin both receive the inherited _type, while the
 * server type is created new without it.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
	public sealed class OlicensePluginInitializator : PluginInitiator
	{
		protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
		{
			return new OlicenseTypeConfigControl(_type);
		}

		protected override LicenseServerType CreateLicenseServerTypeImpl()
		{
			return new OlicenseLicenseServerType();
		}

		protected override ILicenseManagerPlugin CreatePluginImpl()
		{
			return new OlicensePlugin(_type);
		}
	}
}
