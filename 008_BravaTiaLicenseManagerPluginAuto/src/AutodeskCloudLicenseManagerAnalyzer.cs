/*
 * Analyzer for the Autodesk Cloud server type, where only raw license output is analyzed.
 * AnalyzeOutput hands that output to AutodeskCloudAnalyzer together with the configured timezone
 * and the first configured host's name. The audit-log, denial, log-action, license-file and status
 * overrides throw NotImplementedException, so any call into them fails.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using Enums = BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    
    public class AutodeskCloudLicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            throw new NotImplementedException();
        }

        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            throw new NotImplementedException();
        }

        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            throw new NotImplementedException();
        }

        protected override Enums.LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            throw new NotImplementedException();
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            var converter = new AutodeskCloudAnalyzer();
            // Only LMHosts[0] is consulted, so an empty host list throws here.
            return converter.Analyze(licenseOutput,_config.Timezone, _config.BaseServer.LMHosts[0].Hostname);
        }

        protected override Enums.LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            throw new NotImplementedException();
        }

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // Returns false and leaves header and usageBytePosition unchanged, so no usage offset
            // is reported for this output.
            return false;
        }
    }
}
