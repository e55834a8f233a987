/*
 * Ties the MathLM commander, analyzer and config together for the plugin framework, which obtains
 * each one through the factory overrides. Feature usage statistics are keyed by feature name,
 * through one settings object created with the plugin and returned on every access.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.LicenseManager.Plugin.Analyze;
    using BravaTia.LicenseManager.Plugin.Common.Enums;
    using BravaTia.LicenseManager.Plugin.Config;
    using BravaTia.LicenseManager.Plugin.Execute;
    using BravaTia.Shared.Public;

    public class MathLMPlugin : LicenseManagerPlugin
    {
        public MathLMPlugin(LicenseServerType type) : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new MathLMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new MathLMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new MathLMConfig();
        }

        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.FeatureName, true);

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;
    }
}
