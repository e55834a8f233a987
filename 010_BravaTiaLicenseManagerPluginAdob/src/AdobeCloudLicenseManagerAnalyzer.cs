using BravaTia.LicenseManager.Plugin.AdobeCloud.AdobeCloud;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud
{
    /// <summary>
    /// Only the merged output of the commander is analysed; the API has no logs, denials or licence files.
    /// </summary>
    public class AdobeCloudLicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            return new AdobeCloudAnalyzer().Analyze(licenseOutput, _config.Timezone, _config.BaseServer.LMHosts[0].Hostname);
        }

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            return false;
        }
    }
}
