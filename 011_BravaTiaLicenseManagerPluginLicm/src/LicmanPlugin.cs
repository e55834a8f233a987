/*
 * Ties the Licman pieces together for the plug-in framework. The factory methods return a new
 * LicmanCommander, LicmanAnalyzer and LicmanConfig on each call, and feature usage statistics are
 * declared at key level.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    class LicmanPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// One settings object, built when the plug-in is constructed and returned by
        /// FeatureUsageStatisticsSupport for the plug-in's whole lifetime.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport
            (BravaTia.LicenseManager.Plugin.Common.Enums.FeatureLevelKeyType.KEY,
            true);


        #region public methods

        /// <summary>
        /// The server type is passed straight on to the base class.
        /// </summary>
        public LicmanPlugin(LicenseServerType type) : base(type)
        {
        }

        #endregion public methods


        #region protected methods

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new LicmanCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new LicmanAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new LicmanConfig();
        }

        #endregion protected methods

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;
    }
}
