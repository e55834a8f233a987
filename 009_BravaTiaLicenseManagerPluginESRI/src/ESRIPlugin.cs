/*
 * Wires the ArcGIS Online parts into the plugin framework. The factory methods return the ESRI
 * analyzer, commander and configuration. Feature usage statistics are offered at vendor level
 * through one FeatureStatisticSupport instance created with the plugin.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.ESRI
{
	/// <summary>
	/// Concrete plugin for esri server
	/// </summary>
	internal class ESRIPlugin : LicenseManagerPlugin
	{
		/// <summary>
		/// Returned by every read of FeatureUsageStatisticsSupport, so callers always get this same
		/// instance.
		/// </summary>
		private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(Common.Enums.FeatureLevelKeyType.Vendor, true);
		public ESRIPlugin(LicenseServerTypeESRI ESRIType) : base(ESRIType)
		{
		}

		public override FeatureStatisticSupport FeatureUsageStatisticsSupport
		{
			get { return _featureStatisticSupport; }
		}

		protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
		{
			return new ESRILicenseManagerAnalyzer();
		}

		protected override LicenseManagerCommander CreateLicenseManagerCommander()
		{
			return new ESRILicenseManagerCommander();
		}

		protected override LicenseManagerConfig CreateLicenseManagerConfig()
		{
			return new ESRILicenseManagerConfig();
		}
	}
}
