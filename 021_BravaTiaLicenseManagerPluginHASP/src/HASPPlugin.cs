/*
 * Binds the HASP server type to its commander, analyzer and config by overriding the base plugin's
 * factory methods. Each factory method returns a new instance per call. Feature usage statistics
 * are declared with a key made of feature name plus vendor.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    internal class HASPPlugin : LicenseManagerPlugin
    {
        #region Ctors
        /// <summary>
        /// The type object is passed straight to the base class; no HASP-specific setup happens
        /// here.
        /// </summary>
        public HASPPlugin(LicenseServerTypeHASP haspType) : base(haspType)
        {
        }
        #endregion Ctors

        #region Implementation
        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new HASPLicenseManagerCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new HASPLicenseManagerAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new HASPLicenseManagerConfig();
        }

        /// <summary>
        /// Created once per plugin and returned by the property on every access, so all callers
        /// share this one instance.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.NameVendor, true);
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }
        #endregion Implementation
    }
}
