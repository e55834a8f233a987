/*
 * Builds the analysis for Nvidia output. The header is set to server available with the message
 * "ok" and no request time. The features come from ResponseReader parsing the output stream.
 */
using HtmlAgilityPack;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Nvidia;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;

namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    class NvidiaLMAnalyzerLogic
    {
        /// <summary>
        /// Client usage parsing uses these characters to trim and split row text; each of them
        /// separates tokens.
        /// </summary>
        internal static char[] SeparatorChars = new char[] { '\r', '\n', '\t', '\\', ' ', (char)0x00A0 };
        internal static string VendorName = "Nvidia";

        public NvidiaLMAnalyzerLogic()
        {

        }

        internal ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timezone)
        {

            LicenseManagerAnalysis lmAnalysis = new LicenseManagerAnalysis();

            lmAnalysis.Header.RequestTimeUtc = null;
            lmAnalysis.Header.Status = LicenseManagerStatus.LicenseServerAvailable;
            lmAnalysis.Header.StatusDescription = new OutputState() { Message = "ok" };

            // A new reader is made on every call, so no parsing state carries over between
            // analyses.
            var reader = new HTMLResponse.ResponseReader();
            lmAnalysis.Features = reader.ParseResponse(licenseOutput.OutputStream);

            return lmAnalysis;
        }

        internal LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            throw new NotImplementedException();
        }
    }
}
