/*
 * Asks for system alert messages from a UTC start time to an optional UTC end. The constructor
 * sets both, and the properties let callers change them later.
 */
using System;

namespace BravaTia.Server.VO
{
    public class AlertSystemMessagesRequest
    {
        private DateTime _startTimeUTC;
        /// <summary>
        /// May be null, and the constructor stores whatever it is given unchanged.
        /// </summary>
        private DateTime? _endTimeUTC;

        public AlertSystemMessagesRequest(DateTime startTimeUTC, DateTime? endTimeUTC)
        {
            _startTimeUTC = startTimeUTC;
            _endTimeUTC = endTimeUTC;
        }

        public DateTime StartTimeUTC
        {
            get { return _startTimeUTC; }
            set { _startTimeUTC = value; }
        }

        public DateTime? EndTimeUTC
        {
            get { return _endTimeUTC; }
            set { _endTimeUTC = value; }
        }
    }
}
