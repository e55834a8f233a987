/*
 * Plugs the ArcGIS Online analysis into the framework's analyzer base class. Only AnalyzeOutput
 * does real work: it creates a new ESRIAnalyzer and passes it this analyzer's configuration. Node
 * and server status checks always report OK. Log, denial, audit log and license file analysis
 * throw NotImplementedException.
 */
#region

using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

#endregion

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    /// <summary>
    /// License manager analyzer for ESRI
    /// </summary>
    public class ESRILicenseManagerAnalyzer : LicenseManagerAnalyzer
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

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.OK;
        }

        /// <summary>
        /// A new ESRIAnalyzer for each call keeps parsed responses from carrying over between
        /// analyses; readingLicenseFile is not used.
        /// </summary>
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ESRIAnalyzer esriAnalyzer = new ESRIAnalyzer();
            return esriAnalyzer.Analyze(licenseOutput, this._config);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.OK;
        }

        /// <summary>
        /// Clears the header's request time and reads the output stream line by line until it ends.
        /// It then returns false and leaves usageBytePosition unchanged.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {

            header.RequestTimeUtc = null;

            while (licenseOutput.OutputStream.ReadLine() != null)
            { };

            return false;
        }


    }
}
