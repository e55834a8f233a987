/*
 * Builds the GreenHills plugin on the shared LicenseManagerPlugin base. The three factory
 * overrides give the base a GreenHills-specific commander, analyzer and config object, each a new
 * instance per call. The plugin reports one static description of which feature usage statistics
 * it supports.
 */
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal sealed class GreenHillsPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Created once and shared by every plugin instance; it uses the Vendor feature level key
        /// type and turns on feature resource count support.
        /// </summary>
        private static readonly FeatureStatisticSupport FeatureStatisticSupportInternal = new FeatureStatisticSupport(FeatureLevelKeyType.Vendor, featureResourceCountSupport: true);

        /// <summary>
        /// The server type is only passed to the base constructor; this class keeps no copy of its
        /// own.
        /// </summary>
        public GreenHillsPlugin(LicenseServerType licenseServerType) : base(licenseServerType)
        {
        }
                
        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new GreenHillsCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new GreenHillsAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new GreenHillsConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return FeatureStatisticSupportInternal; }
        }
    }
}
