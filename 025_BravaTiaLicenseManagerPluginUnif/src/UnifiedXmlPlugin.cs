/*
 * Wires this server type's parts into the plugin. Each factory override returns a new
 * UnifiedXmlCommander, UnifiedXmlAnalyzer or UnifiedXmlConfig per call. The plugin advertises one
 * feature-level statistics setting, built with the flag true.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    public class UnifiedXmlPlugin : LicenseManagerPlugin
    {
        public UnifiedXmlPlugin(LicenseServerType type)
            : base(type)
        {
        }

        /// <summary>
        /// Created once per plugin, so every read of FeatureUsageStatisticsSupport returns this
        /// same object.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(Common.Enums.FeatureLevelKeyType.Feature, true);

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new UnifiedXmlCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new UnifiedXmlAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new UnifiedXmlConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get
            {
                return _featureStatisticSupport;
            }
        }
    }
}
