using System;

namespace QuadeVex.BravaTia.Server.VO
{
    /// <summary>One user's usage between optional bounds.</summary>
    public class UserUsageRequest
    {
        public string UserName { get; set; } = "";
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
