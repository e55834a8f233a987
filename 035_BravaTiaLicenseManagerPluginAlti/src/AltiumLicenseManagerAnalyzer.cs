/*
 * Adapts the collected server output for the analysis base class. The node and server status
 * checks return OK whatever their input. The pre-analysis step consumes the whole stream and
 * reports no usage position. Output analysis is handed to AltiumAnalyzer, along with the
 * configured timezone and the first host's name. Audit actions come from AltiumConverter, and
 * JoinAllLeasesResponse merges the commander's paged leases-log responses into one JSON document.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Altium.Altium;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;


namespace BravaTia.LicenseManager.Plugin.Altium
{
    public class AltiumLicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        public static string UserName = "Altium_Detached";
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.OK;
        }


        /// <summary>
        /// Reads the stream to its end and clears the request time. It then returns false and
        /// leaves usageBytePosition unchanged.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;

            while (licenseOutput.OutputStream.ReadLine() != null)
            {
            }

            return false;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            var analysis = new AltiumAnalyzer();

            // Only the first configured host's name is passed, even if more hosts are set up.
            return analysis.Analyze(licenseOutput, _config.Timezone, _config.BaseServer.LMHosts[0].Hostname);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.OK;
        }

        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            var actions = AltiumConverter.ConvertLogDataToLogAction(logActionData);

            PluginLogger.Instance().InfoFormat("Return {0} total audit actions", actions.Count);

            return actions;
        }

        /// <summary>
        /// A single response is returned as it is, without parsing. Otherwise each page is
        /// deserialized and its LeasesLog entries are appended, in page order, to the first page's
        /// model, which is then serialized back. Success and LeaseEventsCount come from the first
        /// page. Example: pages holding 5000 and 1200 entries give one document with 6200 entries.
        /// An empty list reaches First() and throws InvalidOperationException.
        /// </summary>
        internal static string JoinAllLeasesResponse(List<string> allLicenseLeasesLogResponses)
        {
            if (allLicenseLeasesLogResponses.Count == 1)
            {
                return allLicenseLeasesLogResponses.First();
            }

            var firstResponse = JSONHelper.Deserialise<JSON.Entities.AltiumLicenseLeasesLogResponse>(allLicenseLeasesLogResponses.First());

            IEnumerable<JSON.Entities.LeasesLog> leasesList = firstResponse.model.LeasesLog;

            foreach (var response in allLicenseLeasesLogResponses.Skip(1))
            {
                leasesList = leasesList.Concat(JSONHelper.Deserialise<JSON.Entities.AltiumLicenseLeasesLogResponse>(response).model.LeasesLog);
            }

            // ToList materializes the lazy Concat chain before the model is serialized.
            firstResponse.model.LeasesLog = leasesList.ToList();

            return JSONHelper.Serialize(firstResponse);
        }
    }
}
