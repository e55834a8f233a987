using System;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the up and down periods of the license hosts (HostName and ServerName narrow it
    /// when set) between StartTime and EndTime, both UTC. ChartRequest asks for the chart form
    /// of the reply instead of the session list.
    /// </summary>
    public class HostDownTimeRequest
    {
        public string ServerName { get; set; }
        public string HostName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool ChartRequest { get; set; }
    }
}
