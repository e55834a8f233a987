using System;

namespace BravaTia.Shared.Public
{
    /// <summary>
    /// DateTime helpers called by 040 (DSLS denials) and the server's XmlAnalyzer (037).
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The same time with the milliseconds (and smaller) dropped, kind kept.
        /// </summary>
        public static DateTime ClearMilliseconds(this DateTime dateTime)
        {
            return new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, dateTime.Kind);
        }
    }
}
