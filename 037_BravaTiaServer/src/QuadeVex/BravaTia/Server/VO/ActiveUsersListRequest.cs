using System;

namespace QuadeVex.BravaTia.Server.VO
{
    /// <summary>Bounds of an active users query; null bounds are filled in by the query.</summary>
    public class ActiveUsersListRequest
    {
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
