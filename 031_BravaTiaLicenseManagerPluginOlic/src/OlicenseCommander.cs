using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
	/// <summary>
	/// OLicense commander
	/// License removal is not supported in this Plugin! (will return failure)
	/// </summary>
	internal sealed class OlicenseCommander : LicenseManagerCommander
	{
		/// <summary>
		/// Always fails, whatever the arguments, so removal is never attempted.
		/// </summary>
		protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
		{
			return new LicenseRemovalResponse(false, "Not supported");
		}
	}
}
