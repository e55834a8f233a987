/*
 * Entry point for one licence-server type: after Init with the server base and extra parameters,
 * it exposes the matching config, command executer and analyzer, plus statistics support and a
 * logger hook.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin
{
    public interface ILicenseManagerPlugin
    {
        ILicenseManagerConfig Config { get; }
        ILicenseManagerCommander Executer { get; }
        ILicenseManagerAnalyzer Analyzer { get; }

        void Init(ILicenseServerBase serverBase, AdditionalParams additionalParams);

        FeatureStatisticSupport FeatureUsageStatisticsSupport { get; }

        void SetLogger(log4net.ILog _lmLogger);
    }

}
