/*
 * Creates the ArcGIS Online server type and its plugin and offers no type configuration control.
 * CreatePluginImpl casts _type, so _type must hold a LicenseServerTypeESRI.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.ESRI
{
	/// <summary>
	/// ESRI initiator class
	/// </summary>
	internal class ESRIPluginInitiator : PluginInitiator
	{
		protected override LicenseServerType CreateLicenseServerTypeImpl()
		{
			return new LicenseServerTypeESRI();
		}

		protected override ILicenseManagerPlugin CreatePluginImpl()
		{
			return new ESRIPlugin((LicenseServerTypeESRI)_type);
		}

		protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
		{
		    return null;
		}
	}
}
