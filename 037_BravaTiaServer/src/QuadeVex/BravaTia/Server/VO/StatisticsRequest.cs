/*
 * Describes a statistics time range with nullable start and end. Either bound can be set at
 * construction or later through the setters.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO {
    public class StatisticsRequest {
        private DateTime? _startTime, _endTime;

        public StatisticsRequest(DateTime startTime, DateTime endTime) {
            _startTime = startTime;
            _endTime = endTime;
        }

        /// <summary>
        /// Leaves both bounds null, meaning no range until the setters are used.
        /// </summary>
        public StatisticsRequest() {            
        }

        public DateTime? EndTime {
            get { return _endTime; }
            set { _endTime = value; }
        }

        public DateTime? StartTime {
            get { return _startTime; }
            set { _startTime = value; }
        }
    }
}
