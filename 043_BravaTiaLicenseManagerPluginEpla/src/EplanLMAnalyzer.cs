using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    /// <summary>
    /// Finds where the usage section starts, reads the expiry date from the header, and passes the
    /// rest of the stream to EplanLMAnalyzerLogic.
    /// </summary>
    public class EplanLMAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// One logic instance per analyzer, so the expiry date found during the pre-analysis is
        /// reused in AnalyzeOutput.
        /// </summary>
        EplanLMAnalyzerLogic eplanLMLogic = new EplanLMAnalyzerLogic();

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            /*sample of output
                Verifying Medium <user>@<host>/102
                
                Server generated at 23.10.2019 12:09:27
                ELM Monitor V5.1
                Valid until: 31.12.2020
                
                State of used License	Tue. 23.10.19 12:09:27
                Kind of usage	Status	Client name	Client number	Date	Time	State	Op	Quantity	IP	Endpoint	Product name	Roctype	Roc type text	Remarks	Current end user name	Inc. borrowed	Borrow days left	System time	
                License	OK	<user>@<host>/102		23.10.19	12:09:24	TAKE	HTAKE	1	<ip>	<workstation>	ELECTRIC	5200012	aa8998705fd289db816bd84542e7ba6f4dcf3d69		1		10	23.10.19 18:08:27
                
                Summary of license usage
                
                Product name	Roc type text	Group	Vendor key	Quantity	Inc. borrowed
                CATIA Composer	5200959	17227201		8	1
                CATIA 3D Expert - V5-6R2019 Add-On Options for CATIA (pack 2)	5200691	44131440		1	0
                
                Summary of pool source bundle
                
                Product name	Roc type text	Group	Vendor key	Quantity	Inc. borrowed
                File converter	5201037	1111789		1	1
                CATIA 3D Expert V5-6R2019	5200524	171166174		5	0
                ABB electrical interface „Application Interface for ABB Automation Engineering”	5110001	37666424		1	0
                ACE 3D PROFESSIONAL	5200324	44645270		10	0

             */

            // Skip the leading empty lines up to the first non-empty line.
            string firstLine;
            string line;
            bool foundValid = false;
            while ((firstLine = licenseOutput.OutputStream.ReadLine()) != null)
            {
                if (firstLine.Trim() != "")
                    break;
            }

            if (firstLine == null)
                return false;

            // Read the header lines (skipping empty ones) until the usage section
            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                if (line.Trim() == "")
                    continue;

                // The usage marker is only looked for after the expiry line has been found.
                // Without a "Valid until:" line the method returns false.
                if(!foundValid)
                {
                    var idx = line.IndexOf(EplanLMAnalyzerLogic._validStr);
                    if (idx > -1)
                    {
                        eplanLMLogic.FetchExpirationDate(line, idx);
                        foundValid = true;
                    }
                }
                else if (line.Contains("State of used License"))
                {
                    // The request time comes from the first non-empty line of the report, not from
                    // the marker line.
                    header.RequestTimeUtc = eplanLMLogic.GetServerDateTimeFromLine(firstLine);
                    // The saved position is just after the marker line, so the later pass begins
                    // at the table header line.
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    return true;
                }

            }
            return false;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            return eplanLMLogic.Analyze(licenseOutput.OutputStream, _config.Timezone);
        }

        /// <summary>
        /// Server and node status are always OK, so the plugin never reports the monitor as down.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.OK;
        }

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.OK;
        }
    }
}
