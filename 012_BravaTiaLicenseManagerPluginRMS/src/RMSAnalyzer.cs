/*
 * Maps the analyzer hooks of the RMS plugin onto a shared RMSAnalyzerLogic instance, which parses
 * usage output, per-node status output and log actions. Usage parsing receives the output stream,
 * the plugin config and the execution time of the command. The pre-analysis step clears the
 * header's request time and starts usage reading at byte 0, so the whole output is handed on.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public class RMSAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// One logic object per analyzer serves every call below, so usage, node status and log
        /// parsing share any state it keeps.
        /// </summary>
        RMSAnalyzerLogic rmsLogic = new RMSAnalyzerLogic();

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // Clearing the request time leaves the header with no server-side time for this
            // output.
            header.RequestTimeUtc = null;

            // Position 0 means usage data is read from the start of the output; returning true
            // lets analysis continue.
            usageBytePosition = 0;
            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            return rmsLogic.Analyze(licenseOutput.OutputStream, _config, licenseOutput.ExecutionTime);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            throw new NotImplementedException();
        }

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            // Host synonyms are passed along so the logic can match the node against other names
            // for the same host.
            return rmsLogic.AnalyzeStatus(statusOutput, lmNode, hostSynonyms);
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            throw new NotImplementedException();
        }

        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            // The server timestamp and vendor arguments are not passed on; only the raw lines and
            // the config reach the logic.
            return rmsLogic.AnalyzeLogActions(logActionData, _config);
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
