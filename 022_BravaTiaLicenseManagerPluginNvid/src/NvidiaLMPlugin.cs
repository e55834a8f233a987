/*
 * Wires the Nvidia plugin together. NvidiaLMPlugin creates the commander, analyzer and config for
 * its server type. NvidiaLMPluginInitiator creates the LicenseServerTypeNvidiaLM type and the
 * plugin built on that type.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.NvidiaLM;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Config;

namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    public class NvidiaLMPlugin : LicenseManagerPlugin
    {
        public NvidiaLMPlugin(LicenseServerType type) : base(type)
        {}

        /// <summary>
        /// Created once per plugin and returned on every read of FeatureUsageStatisticsSupport;
        /// statistics are keyed by server name.
        /// </summary>
        FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(FeatureLevelKeyType.ServerName, true);
        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new NvidiaLMCommander();
        }

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new NvidiaLMAnalyzer();
        }

        protected override LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new NvidiaLMConfig();
        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;
    }

    class NvidiaLMPluginInitiator : PluginInitiator
    {
        /// <summary>
        /// No type config control is offered, so callers receive null.
        /// </summary>
        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            return null;
        }

        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeNvidiaLM();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            // _type is inherited from PluginInitiator and is passed to the new plugin.
            return new NvidiaLMPlugin(_type);
        }
    }
}
