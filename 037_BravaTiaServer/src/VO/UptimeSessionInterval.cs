/*
 * Links a host ID and an uptime ID to an interval and the latest report date.
 */
using System;

namespace BravaTia.Server.VO
{
    internal class UptimeSessionInterval
    {
        public int HostID { get; set; }
        public int Interval { get; set; }
        public DateTime LatestReportDate { get; set; }
        public int UptimeId { get; set; }
    }
}
