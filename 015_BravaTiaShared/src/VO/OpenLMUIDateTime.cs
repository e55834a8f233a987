/*
 * Pairs an optional date with a request header and renders it as a string through the Date getter:
 * formatted text when the header asks for csv, otherwise a whole-second number from
 * Tools.Date2Num. A missing date or header, or any conversion error, yields an empty string, and
 * errors are logged.
 */
using System;
using log4net;
using BravaTia.Shared.Enums;

namespace BravaTia.Shared.VO
{
    public class OpenLMUIDateTime
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(OpenLMUIDateTime));
        private DateTime? _datetime;
        private RequestHeader _header;

        public OpenLMUIDateTime(DateTime? date, RequestHeader header)
        {
            _datetime = date;
            _header = header;
        }

        public OpenLMUIDateTime()
        {}

        public string Date
        {
            get { return ConvertDate(_datetime, _header, false); }
            set {  }
        }

        /// <summary>
        /// convertToUTC calls ToUniversalTime first; the Date getter passes false, so the stored
        /// value is used as given.
        /// </summary>
        private string ConvertDate(DateTime? dateObj, RequestHeader requestHeader, bool convertToUTC)
        {
            string result = "";
            if (requestHeader != null && dateObj != null)
            {
                DateTime date = dateObj.Value;

                if (convertToUTC)
                    date = date.ToUniversalTime();

                if (requestHeader.XslFormat == "csv")
                    return ConvertDateToDisplay(date, requestHeader);

                return ConvertDateToUnix(date, requestHeader);
            }

            return result;
        }

        /// <summary>
        /// The date is shifted from UTC only when the header has both a non-blank time zone name
        /// and a resolved TimeZoneInfo; ConvertTimeFromUtc throws for a Local-kind date. A blank
        /// TimeFormat falls back to Date2Num rounded up. A null TimezoneStandardName or TimeFormat
        /// throws inside the try and gives an empty result.
        /// </summary>
        private string ConvertDateToDisplay(DateTime date, RequestHeader requestHeader)
        {
            string result = "";
            try
            {
                if (requestHeader.TimezoneStandardName.Trim() != "" && requestHeader.TimeZoneData != null)
                {
                    date = TimeZoneInfo.ConvertTimeFromUtc(date, requestHeader.TimeZoneData);
                }
                if (requestHeader.TimeFormat.Trim() != "")
                {
                    result = date.ToString(requestHeader.TimeFormat);
                }
                else
                {
                    result = Convert.ToString(Math.Ceiling(Tools.Date2Num(date,true)));
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Error converting date: {0} to format: {1} in timezone: {2}",
                    (date.ToString("G")), requestHeader.TimeFormat, requestHeader.TimezoneStandardName), e);
            }

            return result;
        }

        /// <summary>
        /// Math.Ceiling rounds any fractional second up, so 10.2 becomes 11.
        /// </summary>
        private string ConvertDateToUnix(DateTime date, RequestHeader requestHeader)
        {
            string result = "";
            try
            {
                result = Convert.ToString(Math.Ceiling(Tools.Date2Num(date, true, TimeUnit.Seconds)));
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Error converting date: {0} in timezone: {1}",
                    (date.ToString("G")), requestHeader.TimezoneStandardName), e);
            }

            return result;
        }
    }
}
