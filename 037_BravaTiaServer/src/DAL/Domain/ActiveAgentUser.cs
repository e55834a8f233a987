/*
 * Describes one agent session with its user, computer, activity dates and version, and derives
 * Online from LastHeartbit against the shared Interval.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class ActiveAgentUser
    {
        public virtual int? ID { get; set; }
        public virtual UserHeader User { get; set; }
        public virtual Computer Computer { get; set; }
        public virtual DateTime? RecentCycleInfoDate { get; set; }
        public virtual DateTime? RecentProcessActivityDate { get; set; }
        public virtual DateTime LastHeartbit { get; set; }
        public virtual double? UserIdleTime { get; set; }
        public virtual string AgentVersion { get; set; }

        public virtual bool Online => IsOnline(LastHeartbit);


        public static readonly TimeSpan Interval = new TimeSpan(0, 6, 0);
        
        /// <summary>
        /// Null is offline; compared with UtcNow, a heartbeat 5 minutes old is online and one 6
        /// minutes old is not, as the test is strictly less than.
        /// </summary>
        public static bool IsOnline(DateTime? lastHeartbit) => lastHeartbit != null && (DateTime.UtcNow.Subtract((DateTime)lastHeartbit) < Interval);
    }
}
