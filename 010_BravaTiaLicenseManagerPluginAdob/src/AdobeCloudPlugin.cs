/*
 * Connects the AdobeCloud server type to the plugin framework: each factory method returns a new
 * analyzer, commander or config of the matching kind. Feature usage statistics are declared at
 * general-feature level with the flag set to true.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud
{
    public class AdobeCloudPlugin : LicenseManagerPlugin
    {
        public AdobeCloudPlugin(LicenseServerType type) : base(type)
        {
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => new FeatureStatisticSupport(FeatureLevelKeyType.GeneralFeature, true);

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new AdobeCloudLicenseManagerAnalyzer();
        }

        /// <summary>
        /// A new commander on each call; nothing is cached here.
        /// </summary>
        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new AdobeCloudLicenseManagerCommander();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new AdobeCloudLicenseManagerConfig();
        }
    }
}
