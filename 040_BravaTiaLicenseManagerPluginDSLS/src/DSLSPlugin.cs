/*
 * DSLSPluginInitiator is the factory that creates the DSLS configuration control, server type and
 * plugin, passing its _type through to them. DSLSPlugin in turn creates the DSLS commander,
 * analyzer and config objects, which together run, parse and configure queries. Feature usage
 * statistics are keyed at feature level, and InitByLMType switches their support on or off with
 * the same ShowAllocations flag that the analyzer reads.
 */
using System.Windows.Forms;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    class DSLSPluginInitiator : PluginInitiator
    {
        protected override Config.UI.LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return new DSLSTypeConfigControl(_type);
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeDSLS();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            return new DSLSPlugin(_type);
        }
    }

    class DSLSPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// A single instance is created per plugin and exposed through
        /// FeatureUsageStatisticsSupport, so InitByLMType changes the same object that callers see.
        /// </summary>
        FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.Feature, true);

        public DSLSPlugin(LicenseServerType type)
            : base(type)
        {
        }

        protected override Execute.LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new DSLSCommander();
        }

        protected override Analyze.LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new DSLSAnalyzer();
        }

        protected override Config.LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new DSLSConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport
        {
            get { return _featureStatisticSupport; }
        }

        protected override void InitByLMType()
        {
            // Only '1' enables statistics; any other character disables them, which matches the
            // allocation display in DSLSAnalyzer.AnalyzeOutput.
            FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported = Config.BaseServer.ShowAllocations == '1';
        }
    }
}
