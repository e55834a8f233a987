/*
 * Adapts AnalyzeEpdm to the LicenseManagerAnalyzer base: only current usage is analyzed, and every
 * other kind of analysis throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using log4net;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.EPDM.EPDM;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.EPDM
{
    internal class EPDMAnalyzer : LicenseManagerAnalyzer
    {

        /// <summary>
        /// Always OK; the status output, which EPDMCommander fixes as "no status", is not
        /// inspected.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.OK;
        }


        /// <summary>
        /// Returning true with position 0 hands the whole stream, header line included, to
        /// AnalyzeOutput; AnalyzeEpdm skips the "status:" line itself.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = new DateTime?();
            // The output is starting without request time and status
            usageBytePosition = 0;
            return true;
        }

        /// <summary>
        /// A fresh AnalyzeEpdm per call means its dictionary and time zone are not shared between
        /// analyses; _config.Timezone is the zone the SQL login times are read in before conversion
        /// to UTC.
        /// </summary>
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            AnalyzeEpdm an = new AnalyzeEpdm();
            an.Analyze(licenseOutput.OutputStream, retval, _config.Timezone);
            return retval;
        }

        /// <summary>
        /// Status, audit log, log, denial and license-file analysis are not available for this
        /// server type.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            throw new NotSupportedException();
        }


        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotSupportedException();
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            throw new NotSupportedException();
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            throw new NotSupportedException();
        }


        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            throw new NotSupportedException();
        }

        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            throw new NotSupportedException();
        }


    }
}
