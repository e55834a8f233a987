/*
 * Connects the CodeMeter parts to the plugin framework. Each factory method returns a new
 * commander, analyzer or configuration object, and feature usage statistics are offered at feature
 * level.
 */
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    class CodeMeterPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Created once per plugin and returned by FeatureUsageStatisticsSupport on every call.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.Feature, true);

        public CodeMeterPlugin(LicenseServerType type) : base(type) { }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new CodeMeterCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new CodeMeterAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new CodeMeterConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;
    }
}
