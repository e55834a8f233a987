/*
 * Connects the Nvidia server output to the shared analyzer base class. PreAnalyzeGetUsagePosition
 * looks for the feature list heading and marks the server available when it finds it.
 * AnalyzeOutput passes the stream and the configured time zone to NvidiaLMAnalyzerLogic. Node
 * status is reported as available without looking at the output.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    public class NvidiaLMAnalyzer : LicenseManagerAnalyzer
    {
        private NvidiaLMAnalyzerLogic nvidiaLogic = new NvidiaLMAnalyzerLogic();
        /// <summary>
        /// Reads lines from licenseOutput.OutputStream. After a true result the reader sits just
        /// past the heading line; after a false result it is at the end of the stream.
        /// RequestTimeUtc is cleared and usageBytePosition is left unchanged.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;
            string line;
            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                if (line.Contains("Features served to or reserved for clients. Click a feature name for usage details."))
                {
                    header.Status = LicenseManagerStatus.LicenseServerAvailable;
                    return true;
                }
            }
            return false;
        }
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // The parsing is handed to the shared logic instance, together with the time zone from
            // this analyzer's config.
            return nvidiaLogic.Analyze(licenseOutput, _config.Timezone);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return nvidiaLogic.AnalyzeStatus(statusOutput);
        }

        /// <summary>
        /// Returns available for every node without reading statusOutput or hostSynonyms.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.LicenseServerAvailable;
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
