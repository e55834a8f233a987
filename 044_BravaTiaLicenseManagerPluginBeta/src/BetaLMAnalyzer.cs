/*
 * Adapts the shared analyzer to BetaLM by handing all parsing to one BetaLMAnalyzerLogic instance
 * that lives as long as the analyzer. Usage reading happens in two steps. The header is parsed
 * first to find the byte position where usage data begins. The whole output is then analyzed with
 * the configured time zone. Log actions are parsed by the same logic object, also with that time
 * zone.
 */
using System.Collections.Generic;
using System;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;


namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    public class BetaLMAnalyzer : LicenseManagerAnalyzer
    {
        private BetaLM.BetaLMAnalyzerLogic blmLogic = new BetaLM.BetaLMAnalyzerLogic();

        /// <summary>
        /// Casts the logic's status result directly to LicenseManagerStatus, so its values map onto
        /// this enum by number.
        /// </summary>
        protected override BravaTia.Shared.Public.Enums.LicenseManagerStatus AnalyzeNodeStatus(BravaTia.LicenseManager.Plugin.Execute.StatusCommandOutput statusOutput, BravaTia.LicenseManager.Plugin.Common.LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return (BravaTia.Shared.Public.Enums.LicenseManagerStatus)blmLogic.AnalyzeStatus(statusOutput);
        }

        /// <summary>
        /// Parses only the header into a fresh analysis and checks, using the triad flag, whether
        /// the output came from the master. The parsed header then replaces the incoming one. The
        /// stream position after the header is recorded so that usage parsing resumes from there.
        /// Returns true in every case.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(BravaTia.LicenseManager.Plugin.Execute.LicenseOutput licenseOutput, ref BravaTia.LicenseManager.Plugin.Common.ILicenseManagerHeader header, ref long usageBytePosition)
        {
            //do not keep the request time, it is not the time of the query. 
            header.RequestTimeUtc = null;
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
            blmLogic.AnalyzeHeader(licenseOutput.OutputStream, analysis);
            blmLogic.ValidateIsFromMaster(licenseOutput, analysis, _config.BaseServer.IsTriad);
            header = analysis.Header;
            usageBytePosition = licenseOutput.OutputStream.GetPosition();
            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            return blmLogic.Analyze(licenseOutput.OutputStream, _config.Timezone);
        }

        /// <summary>
        /// Returns Up for every output without reading it.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeStatus(BravaTia.LicenseManager.Plugin.Execute.StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.Up;
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            return blmLogic.AnalyzeLogActions(lmServerTimestamp, logActionData, vendor, _config.Timezone);
        }
    }
}
