/*
 * Binds the EPDM commander, analyzer and config to the plugin base, which obtains one of each
 * through these factory overrides.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.EPDM
{



    internal class EPDMPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// One instance, built with FeatureLevelKeyType.Optional and false, is returned by
        /// FeatureUsageStatisticsSupport on every request.
        /// </summary>
        FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(
            BravaTia.LicenseManager.Plugin.Common.Enums.FeatureLevelKeyType.Optional, false);

        /// <summary>
        /// The server type is handed straight to the base.
        /// </summary>
        public EPDMPlugin(LicenseServerType type) : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new EPDMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new EPDMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new EPDMConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }
    }
}
