/*
 * Carries per-request output settings: time and date formats, time zone, file name, output format
 * and number separators.
 */
using System;
using System.Linq;

namespace BravaTia.Shared.VO
{
    public class RequestHeader
    {
        private string _timeFormat;
        private string _dateFormat;
        private string _timezoneStd;

        private TimeZoneInfo _tz;

        public string TimeFormat
        {
            get
            {
                return _timeFormat;
            }
            // Rewrites lower-case month and 12-hour tokens into .NET patterns and takes everything
            // before the first space as DateFormat; for example "dd/mm/yyyy hh:mm" becomes
            // "dd/MM/yyyy HH:mm" with DateFormat "dd/MM/yyyy". A null value throws.
            set
            {
                _timeFormat = value;
                _timeFormat = _timeFormat.Replace("mm/", "MM/");
                _timeFormat = _timeFormat.Replace("-mm", "-MM");
                _timeFormat = _timeFormat.Replace("hh", "HH");
                _dateFormat = _timeFormat.Split(' ').First();
            }
        }

        public string DateFormat
        {
            get
            {
                return _dateFormat;
            }
        }

        public string DateFormatFilename
        {
            get
            {
                return "yyyy_MM_dd";
            }
        }

        public string FileName
        {
            get;
            set;
        }
        public string XslFormat
        {
            get;
            set;
        }

        public string TimezoneStandardName
        {
            get
            {
                return _timezoneStd;
            }
            // TimeFormat must be set first, since its value is trimmed here. The zone is looked up
            // only when TimeFormat is non-blank; an unknown id leaves TimeZoneData null, and a
            // blank TimeFormat keeps the previous zone.
            set
            {
                _timezoneStd = value;
                if (_timeFormat.Trim() != "")
                {
                    try
                    {
                        _tz = TimeZoneInfo.FindSystemTimeZoneById(_timezoneStd);
                    }
                    catch
                    {
                        _tz = null;
                    }
                }
            }
        }

        public TimeZoneInfo TimeZoneData
        {
            get
            {
                return _tz;
            }
        }

        public string DecimalSeparator
        {
            get;
            set;
        }

        public string ThousandsSeparator
        {
            get;
            set;
        }

    }
}
