/*
 * Adapts the plugin's analyzer base to DSLS output by handing status and usage parsing to one
 * shared DSLSAnalyzerLogic instance and denial text to a fresh DenialsParser. Usage reading starts
 * at byte 0, and both usage paths clear the header's request time, so no request time is taken
 * from the output. Allocation detail is shown only when the server's ShowAllocations flag is the
 * character '1'. Log actions come back as an empty list, while audit-log and license-file analysis
 * throw NotImplementedException.
 */
using System;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DSLSAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// One logic instance serves both status overrides and AnalyzeOutput.
        /// </summary>
        DSLSAnalyzerLogic dslsLogic = new DSLSAnalyzerLogic();
        private String _dslsVendorName = "Dassault Systemes";

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return dslsLogic.AnalyzeStatus(statusOutput);
        }

        /// <summary>
        /// Accepts every output: the usage position is reset to 0 so reading begins at the start of
        /// the stream, and no request time is recorded.
        /// </summary>
        protected override Boolean PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, Boolean readingLicenseFile)
        {
            // The cast expects _config to be a DSLSConfig; any flag value other than '1', such as
            // '0', turns allocations off.
            bool showAllocations = ((DSLSConfig)_config).BaseServer.ShowAllocations == '1'; 
            var analysis =  dslsLogic.Analyze(licenseOutput.OutputStream, _config.Timezone, showAllocations, licenseOutput.ExecutionEnvironment, licenseOutput.CultureInfo);
            analysis.Header.RequestTimeUtc = null;
            return analysis;
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return dslsLogic.AnalyzeStatus(statusOutput);
        }

        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            return new List<ILogAction>();
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            // The parser converts denial timestamps from the configured server timezone held in
            // _config and tags each record with the fixed vendor string.
            DenialsParser denialsParser = new DenialsParser(_config.Timezone, _dslsVendorName);
            return denialsParser.Parse(denialsData);
        }

        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            throw new NotImplementedException();
        }

        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            throw new NotImplementedException();
        }
    }
}
