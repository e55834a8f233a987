/*
 * Connects the EPLAN plugin to its parts: each factory call returns a new commander, analyzer or
 * config object.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    public class EplanLMPlugin : LicenseManagerPlugin
    {
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.Feature, true);
        public EplanLMPlugin(LicenseServerType type)
            : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new EplanLMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new EplanLMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new EplanLMConfig();
        }

        /// <summary>
        /// The statistics support object is made once per plugin instance at feature level, so
        /// every read returns that same object.
        /// </summary>
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;
    }
}
