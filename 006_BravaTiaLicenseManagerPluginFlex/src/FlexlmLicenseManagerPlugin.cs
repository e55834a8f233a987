/*
 * Plugin entry point that supplies the Flexlm commander, analyzer and config objects to the base
 * plugin through its factory hooks. It also reports usage-statistics support keyed by feature
 * name, licenses and version.
 */
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    public class FlexlmLicenseManagerPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Created once per plugin and returned unchanged by FeatureUsageStatisticsSupport on every
        /// read.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.FeatureNameLicensesVersion, true);


        // mandatory, needs to be defined per plugin
        public FlexlmLicenseManagerPlugin(LicenseServerType type) : base(type) {}

        /// <summary>
        /// Each call returns a new commander; the same holds for the analyzer and config factories
        /// below.
        /// </summary>
        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new FlexlmCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new FlexlmLicenseManagerAnalyzer();
        }

        protected override BravaTia.LicenseManager.Plugin.Config.LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new FlexlmLicenseManagerConfig();
        }

        // support gathering statistic per vendor and give general over statistic
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }
    }

}
