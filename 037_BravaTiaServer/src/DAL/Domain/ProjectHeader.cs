/*
 * Three persisted shapes around projects. ProjectHeader has Project's scalar fields but no user or
 * group lists and no constructor defaults. ProjectToSessionRequest ties a project to a user,
 * monitored process, feature, workstation and process start time. ProjectUsage links a usage
 * session to a project over a UTC interval.
 */
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using System;

namespace BravaTia.Server.DAL.Domain
{
    [System.Diagnostics.DebuggerDisplay("{ProjectName}: {ID}")]
    public class ProjectHeader
    {
        public virtual int? ID { get; set; }
        public virtual string ProjectName { get; set; }
        public virtual char IsValid { get; set; }
        public virtual DateTime? StartDate { get; set; }
        public virtual DateTime? EndDate { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        public virtual ProjectSource CreationSource { get; set; }
        public virtual int AllocatedTime { get; set; }
        public virtual ProjectPriority? Priority { get; set; }
        public virtual int PercentDone { get; set; }
    }


    public class ProjectToSessionRequest
    {
        public virtual int ID { get; set; }
        public virtual Project Project {get; set;}
        public virtual User User { get; set; }
        public virtual MonitoredProcess Process { get; set; }
        public virtual string FeatureName { get; set; }
        public virtual string Workstation { get; set; }
        public virtual DateTime ProcessStartTime { get; set; }
    }

    public class ProjectUsage
    {
        public ProjectUsage()
        {
          
        }
        public virtual int Id { get; set; }
        public virtual LicenseInUseHS UsageSession { get; set; }
        public virtual Project Project { get; set; }
        public virtual DateTime StartDateUTC { get; set; }
        /// <summary>
        /// Null when no end time has been recorded for the usage period.
        /// </summary>
        public virtual DateTime? EndDateUTC { get; set; }
    }
}
