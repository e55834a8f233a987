/*
 * Plugs the OLicense commander, analyzer and config classes into the shared plugin base through
 * its factory overrides. It also advertises usage statistics keyed at vendor-feature level.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
	internal sealed class OlicensePlugin : LicenseManagerPlugin
	{
		public OlicensePlugin(LicenseServerType licenseServerType) : base(licenseServerType) { }

		/// <summary>
		/// Created once for each plugin object. The property returns this same instance on every
		/// read.
		/// </summary>
		private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(
					FeatureLevelKeyType.VendorFeature, true);

		protected override LicenseManagerCommander CreateLicenseManagerCommander()
		{
			return new OlicenseCommander();
		}

		protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
		{
			return new OlicenseAnalyzer();
		}

		protected override LicenseManagerConfig CreateLicenseManagerConfig()
		{
			return new OlicenseConfig();
		}

        /// <summary>
        /// Usage statistics collected by the plugin for each of the served features
        /// </summary>
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
		{
			get
			{
				return _featureStatisticSupport;
			}
		}
	}
}
