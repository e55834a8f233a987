/*
 * Timing intervals and on/off state for one router.
 */
using BravaTia.Server.DAL.Domain.Router;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterConfig
    {
        public bool Enabled { get; set; }
        public int ActivityLogInterval { get; set; }
        public int KeepAliveInterval { get; set; }
        public int StatisticsInterval { get; set; }

        /// <summary>
        /// Converts the stored flag character, where only '1' enables the router. The intervals are
        /// copied as given, with no range checks.
        /// </summary>
        internal void Init(char enabled, int activityInterval, int keepAliveInterval, int statisticsInterval)
        {
            this.Enabled = enabled == '1';
            this.ActivityLogInterval = activityInterval;
            this.KeepAliveInterval = keepAliveInterval;
            this.StatisticsInterval = statisticsInterval;
        }
    }
}
