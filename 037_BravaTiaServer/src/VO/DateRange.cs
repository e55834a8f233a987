using System;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// A user friendly class that presents a date range.
    /// </summary>
    public class DateRange
    {
        /// <summary>
        /// Gets or sets the start time of the range.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time of the range.
        /// </summary>        
        public DateTime EndTime { get; set; }
    }
}
