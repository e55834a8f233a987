/*
 * Maps a leases-log response: a success flag and a model that holds one page of log entries plus
 * LeaseEventsCount. The commander reads that total from the raw text to size its paging, and
 * JoinAllLeasesResponse concatenates the pages' LeasesLog lists.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Altium.JSON.Entities
{
    public class LeasesLog
    {
        public string ProductName { get; set; }
        public string LicenseName { get; set; }
        public string UserName { get; set; }
        public string GroupName { get; set; }
        public string ActionName { get; set; }
        public string ActionTime { get; set; }
    }

    public class Model
    {
        public List<LeasesLog> LeasesLog { get; set; }
        public int LeaseEventsCount { get; set; }
    }

    public class AltiumLicenseLeasesLogResponse
    {
        public bool success { get; set; }
        public Model model { get; set; }
    }


}
