/*
 * Adapts the generic analyzer base to MathLM output by handing each parsing job to a fresh
 * MathLMAnalyzerLogic, built from the configured time zone and the output's execution environment.
 * The header pass reads the stream only as far as the first "Date" line and reports the stream
 * position reached there as the start of the usage data. The full analysis then parses the stream
 * from wherever it stands. Both status checks report the server as up without reading the command
 * output.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using System.Collections.Generic;
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.LicenseManager.Plugin.Analyze;
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.LicenseManager.Plugin.Common.Enums;
    using BravaTia.LicenseManager.Plugin.Execute;
    using BravaTia.Shared.Public.Enums;

    public class MathLMAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Returns whether a "Date" line was found, and fills header.RequestTimeUtc from it.
        /// usageBytePosition is taken after the header read, so it reflects how far the reader has
        /// consumed the stream.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            var mathLMAnalyzerLogic = new MathLMAnalyzerLogic(this._config.Timezone, licenseOutput.ExecutionEnvironment);
            var res = mathLMAnalyzerLogic.AnalyzeHeader(licenseOutput.OutputStream, header);
            usageBytePosition = licenseOutput.OutputStream.GetPosition();
            return res;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // Each call builds a new logic object, so nothing parsed in the header pass carries
            // over to this one.
            var mathLMAnalyzerLogic = new MathLMAnalyzerLogic(this._config.Timezone, licenseOutput.ExecutionEnvironment);
            return mathLMAnalyzerLogic.Analyze(licenseOutput.OutputStream);
        }

        protected override BravaTia.Shared.Public.Enums.LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return BravaTia.Shared.Public.Enums.LicenseManagerStatus.Up;
        }

        protected override BravaTia.Shared.Public.Enums.LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return BravaTia.Shared.Public.Enums.LicenseManagerStatus.Up;
        }

        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new System.NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeLogActions(System.DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            throw new System.NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeDenials(System.DateTime queryDateTime, System.TimeZoneInfo licSrvTimezone, string denialsData)
        {
            throw new System.NotImplementedException();
        }

        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            throw new System.NotImplementedException();
        }

        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            throw new System.NotImplementedException();
        }
    }
}
