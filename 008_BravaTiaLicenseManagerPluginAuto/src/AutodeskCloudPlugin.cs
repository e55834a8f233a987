/*
 * Plugin entry for Autodesk Cloud that wires together its analyzer, commander and config, each
 * returned as a new instance by its factory override. Feature usage statistics are keyed by
 * license ID.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    public class AutodeskCloudPlugin : LicenseManagerPlugin
    {
     
        public AutodeskCloudPlugin(LicenseServerType _type) : base(_type)
        {
            
        }
        /// <summary>
        /// A new FeatureStatisticSupport is built on each read of this property.
        /// </summary>
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => new FeatureStatisticSupport(FeatureLevelKeyType.LicenseID, true);

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new AutodeskCloudLicenseManagerAnalyzer();
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new AutodeskCloudLicenseManagerCommander();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new AutodeskCloudLicenseManagerConfig();
        }
    }
}
