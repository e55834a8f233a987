/*
 * Connects the LSDYNA classes to the plugin framework. LSDYNAPlugin supplies a new commander,
 * analyzer and config through its factory overrides. LSDYNAPluginInitiator creates the server
 * type, its configuration control and the plugin, passing its own _type to the control and the
 * plugin.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    using BravaTia.LicenseManager.Plugin.Common.Enums;
    using BravaTia.Shared.Public;
    class LSDYNAPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Usage statistics are keyed by feature name; one instance is created per plugin and
        /// returned each time by FeatureUsageStatisticsSupport.
        /// </summary>
        private readonly FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.FeatureName,false);

        public LSDYNAPlugin(LicenseServerType type)
            : base(type)
        {

        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new LSDYNACommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new LSDYNAAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new LSDYNAConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get
            {
                return _featureStatisticSupport;
            }
        }
    }

    public class LSDYNAPluginInitiator : PluginInitiator
    {
        protected override BravaTia.LicenseManager.Plugin.Config.UI.LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new LSDYNALicenseServerTypeConfigControl(this._type);
        }

        protected override BravaTia.Shared.Public.LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeLSDYNA();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new LSDYNAPlugin(this._type);
        }
    }
}
