/*
 * Stores a date and time as six integer fields plus a preformatted string, for data-contract
 * serialization in a fixed member order. Instances come from components, from a nullable DateTime
 * or from a comma-separated string, and the DateTime properties rebuild a DateTime from the fields
 * on each read. All-zero fields mean no value, and the DateTime getters throw in that state
 * because a year, month and day of zero are out of range.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using log4net;
using BravaTia.Shared.Public;

namespace BravaTia.Shared.VO
{
    /// <summary>
    /// simple value object used to serialize datetime structure from csharp to as<X>
    /// because of a bug in datetime serialization form csharp to actionscript.
    /// 
    /// </summary>
    [DataContract]
    public class SlimDateTime
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SlimDateTime));

        [DataMember(Order = 0)]
        public int Year { get; set; }
        [DataMember(Order = 1)]
        public int Month { get; set; }
        [DataMember(Order = 2)]
        public int Day { get; set; }
        [DataMember(Order = 3)]
        public int Hour { get; set; }
        [DataMember(Order = 4)]
        public int Minute { get; set; }
        [DataMember(Order = 5)]
        public int Second { get; set; }
        [DataMember(Order = 6)]
        public string StringFormatted { get; set; }

        public SlimDateTime(int year, int month, int day, int hour,
                            int minute, int second, string timeFormat)
        {
            Year = year;
            Month = month;
            Day = day;
            Hour = hour;
            Minute = minute;
            Second = second;

            EvaluateStringFormatted(timeFormat);
        }

        /// <summary>
        /// Evaluate StringFormatted according to timeFormat
        /// </summary>
        /// <param name="timeFormat"></param>
        /// <returns></returns>
        public string EvaluateStringFormatted(string timeFormat)
        {
            // Leaves StringFormatted untouched for an all-zero instance; otherwise formats with
            // timeFormat, or the current culture's universal sortable pattern when it is empty,
            // always with the invariant culture. Unlike the other two constructors, this path has
            // no Permanent case.
            if (IsInitialized)
            {
                StringFormatted =
                    DateTime.ToString(!string.IsNullOrEmpty(timeFormat) ? timeFormat : DateTimeFormatInfo.CurrentInfo.UniversalSortableDateTimePattern, CultureInfo.InvariantCulture);
            }
            return StringFormatted;
        }

        /// <summary>
        /// A null dateTime leaves every field zero and StringFormatted null. A value equal to
        /// Tools.PERMANENT_LICENSE_EXPIRATION_DATE, compared by ticks regardless of Kind, is
        /// labelled Permanent instead of being formatted; the components keep their numbers either
        /// way.
        /// </summary>
        public SlimDateTime(DateTime? dateTime, string timeFormat)
        {
            if (dateTime != null)
            {
                Year = dateTime.Value.Year;
                Month = dateTime.Value.Month;
                Day = dateTime.Value.Day;
                Hour = dateTime.Value.Hour;
                Minute = dateTime.Value.Minute;
                Second = dateTime.Value.Second;
                if (dateTime.Value == Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                {
                    StringFormatted = "Permanent";
                }
                else
                {
                    StringFormatted =
                        dateTime.Value.ToString(!string.IsNullOrEmpty(timeFormat) ? timeFormat : DateTimeFormatInfo.CurrentInfo.UniversalSortableDateTimePattern, CultureInfo.InvariantCulture);
                }
            }
        }

        public SlimDateTime(string dtString) : this(dtString, null)
        {
        }

        /// <summary>
        /// Expects six comma-separated integers in year, month, day, hour, minute, second order,
        /// the shape ToShortFormat produces. Any other count logs an error and leaves the fields
        /// zero; a non-numeric part throws from Int32.Parse, and out-of-range values throw when
        /// DateTime is built.
        /// </summary>
        public SlimDateTime(string dtString, string timeFormat)
        {
            if (dtString != null)
            {
                var dateStrArr = dtString.Split(',');

                if (dateStrArr.Length == 6)
                {
                    Year = Int32.Parse(dateStrArr[0]);
                    Month = Int32.Parse(dateStrArr[1]);
                    Day = Int32.Parse(dateStrArr[2]);
                    Hour = Int32.Parse(dateStrArr[3]);
                    Minute = Int32.Parse(dateStrArr[4]);
                    Second = Int32.Parse(dateStrArr[5]);
                    var dt = DateTime;
                    if (dt == Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                    {
                        StringFormatted = "Permanent";
                    }
                    else
                    {
                        StringFormatted = dt.ToString(!string.IsNullOrEmpty(timeFormat) ? timeFormat : DateTimeFormatInfo.CurrentInfo.UniversalSortableDateTimePattern, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    _logger.ErrorFormat(
                        "Wrong date format: {0}, the expected format is: yyyy,MM,dd,hh,mm,ss ",
                        dtString);
                }
            }
        }


        public DateTime DateTime
        {
            get { return new DateTime(Year, Month, Day, Hour, Minute, Second); }
        }

        public DateTime StartOfDayDateTime
        {
            get { return new DateTime(Year, Month, Day, 0, 0, 0); }
        }

        /// <summary>
        /// Last whole second of the day; times with a fractional part after 23:59:59 fall outside
        /// it.
        /// </summary>
        public DateTime EndOfDayDateTime
        {
            get { return new DateTime(Year, Month, Day, 23, 59, 59); }
        }

        /// <summary>
        /// True when the six fields do not add up to zero; an instance built from a null DateTime
        /// is false.
        /// </summary>
        public bool IsInitialized
        {
            get { return (Year + Month + Day + Hour + Minute + Second) != 0; }
        }

        /// <summary>
        /// The inner Format joins the fields with commas and no padding, so hour 7 and minute 5
        /// appear as 7 and 5; the outer Format finds no placeholders and returns that text
        /// unchanged.
        /// </summary>
        public string ToShortFormat()
        {
            return string.Format(
              string.Format("{0},{1},{2},{3},{4},{5}"
                          , Year
                          , Month
                          , Day
                          , Hour
                          , Minute
                          , Second), Year
                          , Month
                          , Day
                          , Hour
                          , Minute
                          , Second);
        }
    }
}
