using System;
using log4net;

namespace BravaTia.Shared.Public
{
    public static class Tools
    {
        /// <summary>
        /// Expiry date of a permanent license. It is never converted between time zones.
        /// </summary>
        public static readonly DateTime PERMANENT_LICENSE_EXPIRATION_DATE = new DateTime(9999, 1, 1);

        /// <summary>
        /// Start time given to sessions whose real start is unknown (e.g. reservations).
        /// </summary>
        public static readonly DateTime FIRST_EXECUTION_TIME = new DateTime(1900, 1, 1);

        /// <summary>
        /// User names of reserved licenses start with this prefix.
        /// </summary>
        public static readonly string ReservingUserNamePrefix = "RESERVED";

        public static readonly string DEFAULT_WORKSTATION_NAME = "N/A";

        private static readonly DateTime UnixStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// -1 (logged) when the text is no integer.
        /// </summary>
        public static int ConvertToInt(string value, ILog logger)
        {
            int result;
            if (int.TryParse(value, out result))
                return result;
            logger?.Error("Can't convert string value " + value + " to integer. Using default of (-1)");
            return -1;
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC to a date, in UTC or in this machine's local time.
        /// </summary>
        public static DateTime Num2Date(double value, bool utc = false)
        {
            var date = UnixStartTime.AddMilliseconds(value);
            return utc ? date : date.ToLocalTime();
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The first maxLength characters; shorter text and null are returned as they are.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
