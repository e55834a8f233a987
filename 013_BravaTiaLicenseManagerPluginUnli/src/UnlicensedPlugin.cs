/*
 * Connects the unlicensed pieces to the plugin base. Each factory method returns a new unlicensed
 * commander, analyzer or config. Feature usage statistics support is a single settings object
 * created once per plugin instance.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.Unlicensed
{
    class UnlicensedPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Created once per plugin, so every read of FeatureUsageStatisticsSupport returns the same
        /// object, configured with the AttributePointer key type.
        /// </summary>
        readonly FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.AttributePointer, true);

        /// <summary>
        /// The server type is passed straight to the base constructor.
        /// </summary>
        public UnlicensedPlugin(LicenseServerType type) : base(type)
        {}

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new UnlicensedCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new UnlicensedAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new UnlicensedConfig();
        }
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;
    }
}
