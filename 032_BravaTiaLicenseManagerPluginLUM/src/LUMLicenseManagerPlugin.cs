/*
 * Plugs the LUM commander, analyzer and configuration into the generic plugin base; each factory
 * method returns a new instance on every call. Feature statistics support is created once per
 * plugin instance, keyed at FEATURE level with its flag set to true.
 */
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    class LUMLicenseManagerPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// The server type is passed through to the base constructor unchanged.
        /// </summary>
        internal LUMLicenseManagerPlugin(LicenseServerType type) : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new LUMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new LUMLicenseManagerAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new LUMLicenseManagerConfig();
        }
        /// <summary>
        /// Built once at construction, and the same object is returned by every read of the
        /// property.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.FEATURE, true);
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport { get { return _featureStatisticSupport; } }
    }
}
