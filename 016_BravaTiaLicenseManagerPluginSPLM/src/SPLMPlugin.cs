/*
 * Wires the SPLM parts into the plugin framework: each factory method returns a new SPLM
 * commander, analyzer or config, and the server type passed to the constructor goes to the base
 * class.
 */
using System;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.SPLM;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.SPLM
{
    class SPLMPlugin: LicenseManagerPlugin
    {
        /// <summary>
        /// Created once per plugin and returned on every read of FeatureUsageStatisticsSupport;
        /// statistics are keyed by count.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new
            FeatureStatisticSupport(BravaTia.LicenseManager.Plugin.Common.Enums.FeatureLevelKeyType.Count, false);

        public SPLMPlugin(LicenseServerType type)
            : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new SPLMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new SPLMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new SPLMConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport { get { return _featureStatisticSupport; } }
    }
}
