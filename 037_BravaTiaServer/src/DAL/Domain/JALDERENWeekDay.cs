/*
 * Describes one week day's working window as text: a day name, start and end times, and a work-day
 * flag. The methods turn these into DayOfWeek and TimeSpan values.
 */
using System;
using System.Data.Common;
using log4net;

namespace BravaTia.Server.DAL.Domain
{
    public class JALDERENWeekDay
    {
        #region Static Members

        private static readonly ILog _logger =
            LogManager.GetLogger(typeof(JALDERENWeekDay));

        #endregion Static Members

        #region Properties

        public virtual String DayName { get; set; }

        public virtual String FromHour { get; set; }

        public virtual String ToHour { get; set; }

        #region Time_info
        public virtual Char IsWorkDay { get; set; }

        #endregion Time_info

        #endregion Properties

        #region METHODS
        #region Public Methods

        public virtual DayOfWeek GetDayOfWeek()
        {
            // Parses without regard to case, so "monday" gives DayOfWeek.Monday. An unknown name
            // throws ArgumentException.
            return (DayOfWeek)Enum.Parse(typeof(DayOfWeek), this.DayName, true);
        }

        public virtual TimeSpan GetStartTime()
        {
            return TranslateTimeString(this.FromHour);
        }
        public virtual TimeSpan GetEndTime()
        {
            var toTimeSpan = TranslateTimeString(this.ToHour);
            // Identical start and end strings mean a full-day window. For example, "08:00" to
            // "08:00" gives a start of 08:00 and an end of 1.08:00, one day later.
            if (this.FromHour == ToHour)
            {
                toTimeSpan = toTimeSpan.Add(new TimeSpan(1, 0, 0, 0));
            }
            return toTimeSpan;
        }

        /// <param name="time">value format - hh:mm:ss or hh:mm</param>
        private TimeSpan TranslateTimeString(string time)
        {
            // Falls back to '.' when ':' gives one part, so "08.30" becomes 8 h 30 min. Input that
            // is still one part, such as "8", makes strs[1] throw IndexOutOfRangeException.
            string[] strs = time.Split(":".ToCharArray());
            if (strs.Length <= 1)
            {
                _logger.Debug(String.Format("Can't trnslate {0} - Trying another way", time));
                strs = time.Split(".".ToCharArray());
            }

            int hour = 0;
            int minute = 0;
            int second = 0;
            hour = System.Convert.ToInt32(strs[0]);
            minute = System.Convert.ToInt32(strs[1]);
            if (strs.Length == 3)
            {
                second = System.Convert.ToInt32(strs[2]);
            }
            return new TimeSpan(hour, minute, second);
        }

        #endregion Public Methods
        #endregion
    }
}
