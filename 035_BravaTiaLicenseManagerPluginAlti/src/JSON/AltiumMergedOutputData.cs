/*
 * Holds the combined result of one collection run: the two request start times, plus the licenses,
 * leases and leases-log JSON parsed into typed objects. The commander serializes this object as
 * the single stream that analysis reads. The parameterless constructor leaves every property at
 * its default.
 */
using BravaTia.LicenseManager.Plugin.Altium.JSON.Entities;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using System;

namespace BravaTia.LicenseManager.Plugin.Altium.JSON
{
    public class AltiumMergedOutputData
    {
        public AltiumMergedOutputData()
        { }

        /// <summary>
        /// Each string is parsed here, so the serialized form nests the objects rather than
        /// embedding the JSON text as strings.
        /// </summary>
        public AltiumMergedOutputData(DateTime licenseRequestStartTimeUtc, DateTime leaseRequestStartTimeUtc, string licensesResponse, string allLeasesJson, string licenseLeasesLogResponse)
        {
            LicenseRequestStartTimeUtc = licenseRequestStartTimeUtc;
            LeaseRequestStartTimeUtc = leaseRequestStartTimeUtc;
            LicensesResponse = Execute.Tools.JSONHelper.Deserialise<AltiumLicensesResponse>(licensesResponse);
            LeasesList = Execute.Tools.JSONHelper.Deserialise<ListOfLeases>(allLeasesJson);

            Logs = Execute.Tools.JSONHelper.Deserialise<AltiumLicenseLeasesLogResponse>(licenseLeasesLogResponse);
        }

        public DateTime LicenseRequestStartTimeUtc { get; set; }

        public DateTime LeaseRequestStartTimeUtc { get; set; }

        public AltiumLicensesResponse LicensesResponse { get; set; }

        public ListOfLeases LeasesList { get; set; }

        public AltiumLicenseLeasesLogResponse Logs { get; set; }
    }
}
