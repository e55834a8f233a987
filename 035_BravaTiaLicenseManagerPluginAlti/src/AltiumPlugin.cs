/*
 * Wires this server type's commander, analyzer and config into the plugin base. Each factory
 * method returns a new instance on every call. Feature usage statistics support is created once
 * with the plugin and returned by its property.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Altium
{
    internal class AltiumPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// It is built with Type1 level keys and a true flag. The same instance is returned on
        /// every get.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport
            (FeatureLevelKeyType.Type1, true);

        public AltiumPlugin(LicenseServerTypeAltium altiumType) : base(altiumType)
        {
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new AltiumLicenseManagerCommander();
        }

        protected override Analyze.LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new AltiumLicenseManagerAnalyzer();
        }

        protected override Config.LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new AltiumLicenseManagerConfig();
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
