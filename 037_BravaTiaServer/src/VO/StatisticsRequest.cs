/*
 * Holds the start and end of a statistics time range. Neither the constructors nor the setters
 * check that the start precedes the end or that the values are UTC.
 */
namespace BravaTia.Server.VO
{
    using System;

    public class StatisticsRequest
    {
        private DateTime _startTimeUTC;
        private DateTime _endTimeUTC;

        /// <summary>
        /// Leaves both times at DateTime.MinValue until the properties are set.
        /// </summary>
        public StatisticsRequest()
        {
            // do nothing default constructor.
        }

        public StatisticsRequest(DateTime startTimeUTC, DateTime endTimeUTC)
        {
            this._startTimeUTC = startTimeUTC;
            this._endTimeUTC = endTimeUTC;
        }

        public DateTime EndTimeUTC
        {
            get
            {
                return this._endTimeUTC;
            }

            set
            {
                this._endTimeUTC = value;
            }
        }

        public DateTime StartTimeUTC
        {
            get
            {
                return this._startTimeUTC;
            }

            set
            {
                this._startTimeUTC = value;
            }
        }
    }
}
