/*
 * Wires the LM-X commander, analyzer and config into the generic plugin through its factory
 * methods, and reports feature usage statistics keyed by feature plus version. Each factory call
 * returns a new instance, while the statistics support object is created once per plugin and
 * returned on every access.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    class LMXPlugin: LicenseManagerPlugin
    {
        public LMXPlugin(LicenseServerType type) : base(type)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new LMXCommander(); 
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new LMXAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new LMXConfig();
        }

        private FeatureStatisticSupport _featureStatisticSupport =
            new FeatureStatisticSupport(FeatureLevelKeyType.FeatureAndVersion, true);

       public override FeatureStatisticSupport FeatureUsageStatisticsSupport
       {
            get { return _featureStatisticSupport; }
        }
    }
}
