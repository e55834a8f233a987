/*
 * Adapts the plugin framework's analyzer hooks to SPLM. Usage analysis always starts at byte 0
 * with no request time. AnalyzeOutput passes the command output stream, its execution time and the
 * configured timezone to a new Analyzer. The status hooks do not read any output: a node is always
 * reported DOWN and the server always UP.
 */
using System;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.SPLM.Analyzer;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.SPLM
{
    public class SPLMAnalyzer : LicenseManagerAnalyzer
    {
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.DOWN;
        }

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // Leaving RequestTimeUtc null and the position at 0 makes the whole output the usage
            // section; the method returns true unconditionally.
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // A new Analyzer per call keeps its per-call timezone field from being shared between
            // analyses.
            var SplmAnalyzer = new Analyzer.Analyzer();
            return SplmAnalyzer.Analyze(licenseOutput.OutputStream, licenseOutput.ExecutionTime, _config.Timezone);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            // The result ignores statusOutput, so every status run is reported as UP.
            var anly = new Analyzer.Analyzer();
            return LicenseManagerStatus.UP;
        }

        public override System.Collections.Generic.IList<Common.IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new System.NotImplementedException();
        }

        public override System.Collections.Generic.IList<Common.ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            throw new System.NotImplementedException();
        }

        public override System.Collections.Generic.IList<Common.ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            throw new System.NotImplementedException();
        }

        protected override System.Collections.Generic.IList<Common.ILicense> AnalyzeLicenseFiles(System.Collections.Generic.List<string> fileContents)
        {
            throw new System.NotImplementedException();
        }

        protected override System.Collections.Generic.IList<Common.IFeature> AnalyzeLicenseFiles2Pools(System.Collections.Generic.List<string> fileContents)
        {
            throw new System.NotImplementedException();
        }
    }
}
