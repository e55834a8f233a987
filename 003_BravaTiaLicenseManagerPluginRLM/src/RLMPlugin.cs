/*
 * Plugs RLM into the license manager framework. The base class receives the server type, and the
 * three factory overrides supply the RLM commander, analyzer and configuration objects.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    class RLMPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// One settings object serves every read of FeatureUsageStatisticsSupport and keys usage
        /// statistics by feature name plus version.
        /// </summary>
        readonly FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(Common.Enums.FeatureLevelKeyType.FeatureNameAndVersion, true);
        public RLMPlugin(LicenseServerType type) : base(type) { }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new RLMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new RLMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new RLMConfig();
        }
    }
}
