/*
 * Moves dates that fall exactly on midnight to the last second of the same day, so 00:00:00
 * becomes 23:59:59. FixExpirationDate leaves Tools.PERMANENT_LICENSE_EXPIRATION_DATE untouched.
 * Only hours, minutes and seconds are checked, so milliseconds are ignored.
 */
using System;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class PluginTools
    {

        public static DateTime FixExpirationDate(DateTime rawExpDate)
        {
            if (rawExpDate == Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                return rawExpDate;
            if ((rawExpDate.Hour == 0) && (rawExpDate.Minute == 0) && (rawExpDate.Second == 0))
            {
                rawExpDate = rawExpDate.AddDays(1);
                rawExpDate = rawExpDate.AddSeconds(-1);
            }
            return rawExpDate;
        }

        public static DateTime FixDate(DateTime rawExpDate)
        {
            if ((rawExpDate.Hour == 0) && (rawExpDate.Minute == 0) && (rawExpDate.Second == 0))
            {
                rawExpDate = rawExpDate.AddDays(1);
                rawExpDate = rawExpDate.AddSeconds(-1);
            }
            return rawExpDate;
        }
    }
}
