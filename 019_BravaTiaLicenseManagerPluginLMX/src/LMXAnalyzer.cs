/*
 * Turns the output of LM-X queries into the plugin's analysis objects by handing the parsing to
 * one shared LMXAnalyzerLogic instance. The usage stream is first scanned for the UPTIME line,
 * which marks the server as up and records where usage data begins. AnalyzeOutput then reads the
 * rest of the stream, keeps only the XML part and parses it. Node status, log actions and denials
 * go through the same logic object with the configured time zone, while the overall status stays
 * Unknown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    public class LMXAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// One logic instance serves every call, so state it keeps in fields, such as the vendor
        /// name learned from log lines, carries over from one call to the next.
        /// </summary>
        LMXAnalyzerLogic lmxLogic = new LMXAnalyzerLogic();

        #region Protected members

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;
            string line;
            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                // The search is case-sensitive, so only an uppercase UPTIME line counts; if the
                // stream ends without one, the method returns false and no position is set.
                if (line.IndexOf(LMXAnalyzerLogic.UptimeName) > -1)
                {
                    header.Status = LicenseManagerStatus.OK;
                    header.StatusDescription = new OutputState { Message = "ok" };
                    // The position just after the UPTIME line becomes the point from which the
                    // usage data is read.
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    return true;
                }
            }

            return false;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            string outputTxt = licenseOutput.OutputStream.ReadToEnd();

            // Check if we find <?xml and avoid the Catch exception if we find this
            int startXMLVersionPos = outputTxt.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
            // Any banner text before the XML declaration would make LoadXml throw, so it is cut
            // off; without a declaration the whole text is parsed as it is.
            if (startXMLVersionPos > -1)
            {
                // Take only the xml content
                outputTxt = outputTxt.Substring(startXMLVersionPos);
            }

            ILicenseManagerAnalysis licenseManAnalysis = null;
            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(outputTxt);
                licenseManAnalysis = lmxLogic.Analyze(xmldoc, _config.Timezone, licenseOutput.ExecutionTime);
            }
            catch (Exception e)
            {
                // A parse or analysis failure is logged with the full text and the method returns
                // null rather than a partial analysis.
                PluginLogger.Instance().Error("Error analyzing output. outputTxt is " + outputTxt, e);
            }
            return licenseManAnalysis;
        }

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return lmxLogic.AnalyzeNodeStatus(statusOutput.OutputStream, _config.Timezone);
        }
        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.Unknown;
        }

        public override System.Collections.Generic.IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            return lmxLogic.GetLogs(_config.Timezone, logActionData, vendor);
        }

        public override System.Collections.Generic.IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone,
            string denialsData)
        {
            IList<ILogAction> denials = null;

            // Check if we find <?xml and avoid the Catch exception if we find this
            int startXMLVersionPos = denialsData.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
            // Without an XML declaration the result is an empty list; with one, a malformed
            // document throws out of this method, since there is no catch here.
            if (startXMLVersionPos > -1)
            {
                // Take only the xml content
                string outputTxt = denialsData.Substring(startXMLVersionPos);
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(outputTxt);
                denials = lmxLogic.GetDenials(_config.Timezone, xmlDoc);
            }
            else
            {
                denials = new List<ILogAction>();
            }

            return denials;
        }

        #endregion
    }
}
