/*
 * One workstation's status row: host, agent, user and last heartbeat. Online is an integer, and
 * IsOnline is true only when it equals 1.
 */
using System;

namespace BravaTia.Server.VO
{
    public sealed class WorkstationStatusItem
    {
        public string Hostname { get; set; }
        public string IP { get; set; }
        public string UserName { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string AgentVersion { get; set; }
        public DateTime? LastHeartbit { get; set; }
        public double? UserIdleTime { get; set; }

        public int Online { get; set; }
        public bool IsOnline { get { return Online == 1; } }
    }
}
