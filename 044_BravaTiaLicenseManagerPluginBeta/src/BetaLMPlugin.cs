/*
 * Connects the BetaLM commander, analyzer and config to the shared plugin framework through
 * factory overrides that the base class calls to obtain each part. Feature usage statistics are
 * reported at pool level through one FeatureStatisticSupport instance created along with the
 * plugin.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin;


namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    public class BetaLMPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Built once and returned by the property on every call.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(Common.Enums.FeatureLevelKeyType.Pool, true);

        public BetaLMPlugin(LicenseServerType type) : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new BetaLMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new BetaLMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new BetaLMConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }
    }
}
