/*
 * Ties the RMS commander, analyzer and config into one plugin through factory overrides, each of
 * which returns a new instance per call. Feature usage statistics are described by one object
 * created with the plugin and returned unchanged on every read.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public class RMSPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Statistics are keyed by server, vendor and feature name together, so the same feature
        /// name under two vendors is counted separately.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.ServerPlusVendorPlusFeatureName, true);

        public RMSPlugin(LicenseServerType type) : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new RMSCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new RMSAnalyzer();
        }

        protected override Config.LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new RMSConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }

    }
}
