/*
 * Wires the SlickEdit plugin together: the three factory overrides give the base plugin the
 * SlickEdit analyzer, commander and config. Feature usage statistics are keyed by feature name
 * through one FeatureStatisticSupport instance, which is created with the plugin and returned on
 * every read.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    class SlickEditPlugin : LicenseManagerPlugin
    {
		/// <summary>
		/// The server type comes from SlickEditPluginInitiator and is passed straight to the base
		/// class.
		/// </summary>
		public SlickEditPlugin(LicenseServerType type)
			: base(type)
        {
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new SlickEditAnalyzer();
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new SlickEditCommander();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new SlickEditConfig();
        }

        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.Name, false);
        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }
    }
}
