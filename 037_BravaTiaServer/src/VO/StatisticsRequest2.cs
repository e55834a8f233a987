using System;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The STATISTICS_2 request: the moment whose last completed hour is reported; now unless
    /// the client sends request_time_utc.
    /// </summary>
    public class StatisticsRequest2
    {
        public StatisticsRequest2()
        {
            RequestTimeUTC = DateTime.UtcNow;
        }

        public DateTime RequestTimeUTC { get; set; }
    }
}
