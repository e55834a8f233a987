/*
 * Adapts HASP output to the plugin's analysis steps. Status queries get a fixed offline value. The
 * usage section is found by scanning lines for a section separator. Parsing of the combined stream
 * is handed to HaspAnalyzer, together with the configured timezone and the first host's name.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages;
using BravaTia.Shared.Public;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    public class HASPLicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        public static string UserName = "Hasp_Detached";

        /// <summary>
        /// Reports OffLine for any input; the status output, node and host synonyms are not read.
        /// </summary>
        protected override Shared.Public.Enums.LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, Common.LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return Shared.Public.Enums.LicenseManagerStatus.OffLine; // can't get HASP Servers status
        }

        /// <summary>
        /// Consumes lines until one contains the separator, then stores the stream position after
        /// that line in usageBytePosition and returns true. Reaching the end of the stream returns
        /// false, leaves the position unchanged and leaves the stream fully read.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // Clears the request time, so the header carries no timestamp from this output.
            header.RequestTimeUtc = null;
            string line;

            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                if (line.Contains(StatusResponseMessage.SectionSeparator))
                {
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    return true;
                }
            }
            return false;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            HASP.HaspAnalyzer analyzer = new HASP.HaspAnalyzer();
            // Only the first configured host's name is passed, so the analysis is attributed to
            // that one host.
            return analyzer.Analyze(licenseOutput, _config.Timezone, _config.BaseServer.LMHosts[0].Hostname);
        }

        protected override Shared.Public.Enums.LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return Shared.Public.Enums.LicenseManagerStatus.OffLine; // can't get HASP Servers status
        }
	}
}
