namespace BravaTia.Server.VO.Licensing
{
    using System;

    /// <summary>
    /// VO object that represents information about users in a specified time period.
    /// </summary>
    public class PeriodCounter
    {
        /// <summary>
        /// Gets or sets count of users in a given time period.
        /// </summary>
        /// <value>
        /// count of users in a given time period.
        /// </value>
        public int Count
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets start time of a period.
        /// </summary>
        /// <value>
        /// start time of a period.
        /// </value>
        public DateTime StartTime
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets end time of a period.
        /// </summary>
        /// <value>
        /// end time of a period.
        /// </value>
        public DateTime EndTime
        {
            get; set;
        }
    }
}
