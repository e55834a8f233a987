/*
 * Produces a fixed healthy result for the unlicensed server type instead of parsing command
 * output. Node status is Ok whatever the input. Output analysis is an empty feature list with an
 * Ok header stamped at the current UTC time. The remaining parse entry points throw
 * NotImplementedException, so status, log, audit, denial and license-file data must not be routed
 * to this analyzer.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Unlicensed
{
    class UnlicensedAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// All three arguments are ignored, so every node reports Ok.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.Ok;
        }

        /// <summary>
        /// Whatever the output holds, this clears the header request time, leaves the usage
        /// position at 0 and returns false.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;
            usageBytePosition = 0;

            return false;
        }

        /// <summary>
        /// Both arguments are ignored. Features is set to an empty list, not left null, so
        /// consumers can enumerate zero features. The header time is taken at each call, so two
        /// calls give different timestamps.
        /// </summary>
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            var analysis = new LicenseManagerAnalysis();
            analysis.Features = new List<ILicenseManagerFeature>();
            analysis.Header.RequestTimeUtc = DateTime.UtcNow;
            analysis.Header.Status = LicenseManagerStatus.Ok;
            analysis.Header.StatusDescription = new OutputState { Message = "ok" };

            return analysis;
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            // Any call throws, so status for this type has to come through AnalyzeNodeStatus.
            throw new NotImplementedException();
        }

        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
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
    }
}
