/*
 * Reads text made of up to three sections separated by SectionSeparator: the licenses JSON, the
 * leases JSON in ListOfLeases shape and, optionally, the leases-log JSON. The sections fill the
 * three fields in that order. ResponseSeparator is the separator wrapped in newlines.
 */
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using System;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.Altium.JSON.Entities
{
    internal class LicenseOutputResponse
    {
        /// <summary>
        /// The split drops empty pieces, so a separator at the very start or end adds no empty
        /// section.
        /// </summary>
        internal static readonly string SectionSeparator = "@@-----@@-----@@-----@@-----@@-----@@";
        public static string ResponseSeparator = $"{Environment.NewLine}{SectionSeparator}{Environment.NewLine}";
        public AltiumLicensesResponse LicensesResponse = new AltiumLicensesResponse();
        public ListOfLeases ActiveLicenseLeases = new ListOfLeases();
        /// <summary>
        /// Stays null when the third section is missing or blank; the other two fields start as
        /// empty objects.
        /// </summary>
        public AltiumLicenseLeasesLogResponse LicenseLeasesLog;

        /// <summary>
        /// Sections 0 and 1 are required, and fewer than two parts throws IndexOutOfRangeException.
        /// The first two are parsed untrimmed, and any part beyond the third is ignored. Example on
        /// Windows: "A\r\n@@...@@\r\nB\r\n@@...@@\r\n\r\n" splits into "A\r\n", "\r\nB\r\n" and
        /// "\r\n\r\n". The third part trims to empty, so the log stays null.
        /// </summary>
        public void Deserialize(StreamReader sr)
        {
            var availabilityData = sr.ReadToEnd().Split(new string[]{SectionSeparator}, StringSplitOptions.RemoveEmptyEntries);
            PluginLogger.Instance().DebugFormat("Response from Altium splitted to {0} parts", availabilityData.Length);
            PluginLogger.Instance().DebugFormat("Altium going to serialize this license string: {0}", availabilityData[0]);
            LicensesResponse = JSONHelper.Deserialise<AltiumLicensesResponse>(availabilityData[0]);
            PluginLogger.Instance().Debug("Altium serialized license string");
            PluginLogger.Instance().DebugFormat("Altium going to serialize this license leases string: {0}", availabilityData[1]);
            ActiveLicenseLeases = JSONHelper.Deserialise<ListOfLeases>(availabilityData[1]);
            PluginLogger.Instance().Debug("Altium serialized license leases string");
            if (availabilityData.Length > 2)
            {
                PluginLogger.Instance().DebugFormat("Altium license leases log string: {0}", availabilityData[2]);
                // Only carriage-return and line-feed characters are trimmed, so a part holding
                // only spaces passes here and is caught by the blank check.
                var trimmedEndLog = availabilityData[2].Trim(Environment.NewLine.ToCharArray());
                PluginLogger.Instance().DebugFormat("Altium license leases log clean string: {0}", trimmedEndLog);
                if (!string.IsNullOrWhiteSpace(trimmedEndLog))
                {
                    PluginLogger.Instance().DebugFormat("Altium going to serialize this license leases log string: {0}", trimmedEndLog);
                    LicenseLeasesLog = JSONHelper.Deserialise<AltiumLicenseLeasesLogResponse>(trimmedEndLog);
                    PluginLogger.Instance().Debug("Altium serialized license leases log string");
                }
                else
                {
                    PluginLogger.Instance().Debug("Altium license leases log string empty");
                }
            }
            else
            {
                PluginLogger.Instance().Debug("Altium missing license leases log string");
            }
        }
    }
}
