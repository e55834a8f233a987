/*
 * Parses a month-name time string such as "Jul 29 2002 3:05:07 PM" and converts it from the given
 * time zone to UTC. It tries the culture that last succeeded, then the current culture, then every
 * installed Win32 culture. A successful culture is kept for later calls on the same instance. When
 * nothing parses, the SQL minimum date is returned.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
namespace BravaTia.LicenseManager.Plugin.LUM.LUM
{
    internal class LUMTools
    {
        private CultureInfo _cultureInfo = CultureInfo.InvariantCulture;
        public DateTime ConvertTimeTo_UTC(String time, TimeZoneInfo timezone)
        {
            // This value is returned unchanged when no culture parses the string or when an
            // exception is caught.
            DateTime dt = (DateTime) SqlDateTime.MinValue;

            try
            {

                // These formats cover a 12-hour clock with an AM/PM designator, a 24-hour clock
                // with a two-digit hour, and a 24-hour clock with a one-digit hour.
                var formats = new[] { "MMM dd yyyy h:mm:ss tt", "MMM dd yyyy HH:mm:ss", "MMM dd yyyy H:mm:ss" };

                // The parsed value has an unspecified kind, so ConvertTimeToUtc treats it as a
                // time in the given zone.
                if (DateTime.TryParseExact(time.Trim(), formats, _cultureInfo, DateTimeStyles.None, out var time1))
                    dt = TimeZoneInfo.ConvertTimeToUtc(time1, timezone);
                else
                {
                    if (DateTime.TryParseExact(time.Trim(), formats, CultureInfo.CurrentCulture, DateTimeStyles.None,
                        out var time2))
                    {
                        // Storing the culture makes later calls try it first, so they skip the
                        // costly scan below.
                        _cultureInfo = CultureInfo.CurrentCulture;
                        PluginLogger.Instance()
                            .InfoFormat("Changing culture info to: {0}", _cultureInfo.Name);

                        dt = TimeZoneInfo.ConvertTimeToUtc(time2, timezone);
                    }
                    else
                    {
                        var couldParse = false;
                        PluginLogger.Instance()
                            .InfoFormat("Can't parse date: {0}. Trying to locate another culture info",
                                time);
                        // The start time is recorded only to log how long the culture scan takes.
                        var searchStart = DateTime.Now;
                        foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures))
                        {
                            DateTime time3;
                            if (DateTime.TryParseExact(time.Trim(), formats, cultureInfo, DateTimeStyles.None,
                                out time3))
                            {
                                // The first culture that matches wins and ends the scan.
                                _cultureInfo = cultureInfo;
                                dt = TimeZoneInfo.ConvertTimeToUtc(time3, timezone);
                                PluginLogger.Instance()
                                    .InfoFormat("Found matching CultureInfo {0} for date: {1}. Result date is: {2}",
                                        cultureInfo.Name, time,
                                        time3.ToString("G"));
                                couldParse = true;
                                break;
                            }
                        }

                        var diff = DateTime.Now.Subtract(searchStart);
                        PluginLogger.Instance().DebugFormat("Total CultureInfo check time: {0}", diff);

                        if (!couldParse)
                            PluginLogger.Instance().ErrorFormat("Can't convert String: {0} to DateTime", time);
                    }
                }
            }
            catch (Exception exception)
            {
                // This catches a null string and a time that is invalid in the zone, such as one
                // skipped by a daylight-saving change.
                PluginLogger.Instance().Error($"Can't convert String: {time} to DateTime", exception);
            }

            

            return dt;

        }

    }
    //enums
    public enum LumEventType
    {
        UnknownEventType = 0,
        NoLicenseAvailable = 1,
        NoSuchProduct = 2,
        NoSuchVendor = 3,
        LicenseNoLongerGrantedToUser = 4
    }

}
