using System;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server
{
    /// <summary>
    /// A detached view of an active agent user (a user on a workstation with a running agent).
    /// </summary>
    public class ActiveAgentUserHeader
    {
        public int ID { get; set; }
        public string AgentVersion { get; set; }
        public ComputerHeader Computer { get; set; }
        public UserHeader User { get; set; }
        public double? UserIdleTime { get; set; }
        public DateTime LastHeartbit { get; set; }
        public DateTime? RecentCycleInfoDate { get; set; }
        public DateTime? RecentProcessActivityDate { get; set; }
    }
}
