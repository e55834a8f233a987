using System;
using System.Collections.Generic;
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One data cleanup job: history (sessions between StartTime and EndTime, UTC), groups or
    /// users of the given creation sources. A resumed job also carries its saved progress
    /// (ProcessCurrentTime, TotalRecords, NumberOfRecordsHandled); TotalRecords 0 means a new job.
    /// </summary>
    public class CleanupDataRequest
    {
        public string ProcessName { get; set; }
        public string ProcessDescription { get; set; }
        public CleanupType ProcessType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime ProcessCurrentTime { get; set; }
        public int TotalRecords { get; set; }
        public int NumberOfRecordsHandled { get; set; }
        public IList<EntityCreationSource> CreationSources { get; set; }

        /// <summary>
        /// The user who started the job; null without ACL.
        /// </summary>
        public string LoginUser { get; set; }
    }
}
