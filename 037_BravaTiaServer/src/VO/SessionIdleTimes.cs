/*
 * Asks for a session's idle times by session ID, with chart and active-session flags. The answer
 * is given as intervals, each marked idle or not.
 */
using System;

namespace BravaTia.Server.VO
{
    public class SessionIdleTimesRequest
    {
        public bool ChartRequest { get; set; }
        public bool IsActiveSession { get; set; }
        public int SessionID { get; set; }

        public SessionIdleTimesRequest()
        {

        }
    }

    public class SessionUsageIdleTime
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsIdle { get; set; }
    }
}
