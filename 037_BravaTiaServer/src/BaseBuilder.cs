using System;
using System.Globalization;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;
using log4net;

namespace BravaTia.Server
{
    /// <summary>
    /// What the XML and SOAP reply builders share: the element names of the UI protocol and the
    /// conversions of dates and numbers into the form the request header asks for.
    /// </summary>
    public abstract class BaseBuilder
    {
        protected static ILog _logger = LogManager.GetLogger(typeof(BaseBuilder));

        public const string ULM = "ULM";
        public const string MESSAGE = "MESSAGE";
        public const string UlmName = ULM;
        public const string MessageName = MESSAGE;
        public const string TypeAttribute = "type";
        public const string ParamName = "PARAM";
        public const string ParametersName = "PARAMETERS";
        public const string GroupName = "GROUP";
        public const string GroupsName = "GROUPS";
        public const string ProjectName = "PROJECT";
        public const string ProjectsName = "PROJECTS";
        public const string NOT_AVAILABLE = "N/A";

        /// <summary>
        /// Display text in the client's zone and format for csv exports, otherwise seconds since
        /// 1970 (UTC); "" for a missing date or header.
        /// </summary>
        protected static string ConvertDate(DateTime? date, RequestHeader display, bool convertToUTC)
        {
            return new OpenLMUIDateTime(convertToUTC ? date?.ToUniversalTime() : date, display).Date;
        }

        /// <summary>
        /// The UTC date in the client's zone and time format; without a format, milliseconds
        /// since 1970.
        /// </summary>
        protected static string ConvertDateToDisplay(DateTime date, RequestHeader display)
        {
            if (!string.IsNullOrWhiteSpace(display?.TimezoneStandardName) && display.TimeZoneData != null)
                date = TimeZoneInfo.ConvertTimeFromUtc(date, display.TimeZoneData);
            return !string.IsNullOrWhiteSpace(display?.TimeFormat)
                ? date.ToString(display.TimeFormat)
                : Convert.ToString(Math.Ceiling(Tools.Date2Num(date, true)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two decimals at most, with the client's decimal and thousands separators.
        /// </summary>
        public static string ConvertDouble(double value, RequestHeader display)
        {
            var format = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
            if (!string.IsNullOrEmpty(display?.DecimalSeparator))
                format.NumberDecimalSeparator = display.DecimalSeparator;
            if (!string.IsNullOrEmpty(display?.ThousandsSeparator))
                format.NumberGroupSeparator = display.ThousandsSeparator;
            return value.ToString("#,0.##", format);
        }

        protected static double RoundDouble(double value)
        {
            return Math.Round(value, 2);
        }

        /// <summary>
        /// Seconds as "hh:mm:ss" (hours may pass 24); with showDays a whole day is shown apart,
        /// as "1d 02:00:00".
        /// </summary>
        protected static string BuildDateFormatFromSeconds(double seconds, bool showDays = false)
        {
            TimeSpan time = TimeSpan.FromSeconds(Math.Round(seconds));
            long hours = showDays ? time.Hours : (long)time.TotalHours;
            string text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", hours, time.Minutes, time.Seconds);
            return showDays && time.Days > 0 ? $"{time.Days}d {text}" : text;
        }

        /// <summary>Text that is not a number of seconds is returned as it is.</summary>
        protected static string BuildDateFormatFromSeconds(string seconds, bool showDays = false)
        {
            return double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? BuildDateFormatFromSeconds(value, showDays)
                : seconds;
        }

        /// <summary>
        /// Echoes the request's paging as a PAGING item with the attributes the request used.
        /// </summary>
        protected static void AppendPaging(XmlUlmContext.XmlItem message, PagingData pagingData)
        {
            if (message == null || pagingData == null)
                return;

            var paging = message.AddItem("PAGING")
                .SetAttribute("start_record", pagingData.StartRecord)
                .SetAttribute("page_size", pagingData.NumOfRecord)
                .SetAttributeIfNotNull("dir", pagingData.Direction)
                .SetAttributeIfNotNull("search", pagingData.Search);
            if (pagingData.Sort != null)
                paging.SetAttribute("sort", string.Join("|", pagingData.Sort));
            if (pagingData.SearchColumns != null)
                paging.SetAttribute("search_columns", string.Join(",", pagingData.SearchColumns));
        }
    }
}
