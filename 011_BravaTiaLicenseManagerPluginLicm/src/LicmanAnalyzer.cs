/*
 * Adapts the generic analyzer base to Licman by handing every analysis step to one
 * LicmanAnalyzerLogic instance. Node and server status checks both end as UP, and licence output
 * is parsed using the time zone from the analyzer's configuration.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    public class LicmanAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// One parser for the analyzer's lifetime; it keeps the time zone of the latest Analyze
        /// call.
        /// </summary>
        private LicmanAnalyzerLogic _licmanLogic = new LicmanAnalyzerLogic();
        
        #region properties (read-only)
        #endregion properties

        #region public methods
        #endregion public methods

        #region protect methods

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return _licmanLogic.AnalyzeStatus(statusOutput);
        }
        
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // readingLicenseFile is not passed on; licence and usage sections are told apart only
            // by their header text.
            return _licmanLogic.Analyze(licenseOutput, _config.Timezone);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return _licmanLogic.AnalyzeStatus(statusOutput);
        }

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // Licman output carries no request time, and the usage position is reported as byte 0,
            // the start of the stream.
            header.RequestTimeUtc = null;
            usageBytePosition = 0;

            return true;
        }
        #endregion protect methods
        #region private
        
        #endregion private
    }
}
