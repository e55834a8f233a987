/*
 * Static helpers for the FLEXlm plugin. CalculateDate turns an expiration string into a DateTime
 * and returns Tools.PERMANENT_LICENSE_EXPIRATION_DATE for entries of permanentValues and for
 * strings that match none of its formats. IsPermanentDate checks whether a UTC value, shifted into
 * a time zone, equals one of a fixed set of sentinel dates. GetFirstPart cuts text at the first
 * separator, which the Rational classes use to strip '#' suffixes, and
 * GetVendorsWithVendorStringPooling reads a comma-separated vendor list from the application
 * config; the methods that parse or read config log failures and return a default instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    internal class FLEXlmTools
    {
        /// <summary>
        /// Keyed by vendor name with the default case-sensitive string comparer, so lookups must
        /// use the same upper-case spelling; it holds a single ARCGIS entry.
        /// </summary>
        public static Dictionary<string, FLEXlmDupGroup> FLEXlmVendorsWithKnownDup = new Dictionary<string, FLEXlmDupGroup>()
        {
            ["ARCGIS"] = FLEXlmDupGroup.REPRISE,
        };

        /// <summary>
        /// Compared as whole strings ignoring case and with no trimming, so a value with extra
        /// spaces falls through to date parsing.
        /// </summary>
        private static string[] permanentValues =
        {
            "permanent(no expiration date)",
            "permanent",
            "01-jan-0000",
            "1-jan-0",
            "01-jan-9999",
            "01-jan-00",
            "25-dec-0000",
            "01-jan-2000",
            "1-jan-0000",
            "28-nov-0",
            "01-jan-0",
            "1 - jan - 0000",
            "1-Jan-0000",
            "1-jan-00",
            "30-APR-0"
        };

        public static DateTime CalculateDate(string strDate, log4net.ILog logger)
        {
            DateTime expirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
            try
            {
                if (permanentValues.Contains(strDate, StringComparer.OrdinalIgnoreCase))
                {
                    PluginLogger.Instance().Debug(string.Format("{0} - this is a permanent license", strDate));
                    expirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                }
                else
                {
                    DateTimeFormatInfo provider = new DateTimeFormatInfo();
                    provider.FullDateTimePattern = "d-MMM-yyyy";
                    // Formats are tried from four-digit year, to two-digit year, to the shortest
                    // year form; a failed attempt leaves expirationDate at DateTime.MinValue,
                    // which the next attempt overwrites.
                    if (!DateTime.TryParseExact(strDate, "d-MMM-yyyy", provider, DateTimeStyles.None, out expirationDate))
                    {
                        if (!DateTime.TryParseExact(strDate, "d-MMM-yy", provider, DateTimeStyles.None, out expirationDate))
                        {
                            if (!DateTime.TryParseExact(strDate, "d-MMM-y", provider, DateTimeStyles.None, out expirationDate))
                            {
                                // An unreadable date is returned as the permanent sentinel, so
                                // callers treat it as non-expiring.
                                PluginLogger.Instance().Info(string.Format("Error parsing date: {0} . Setting value to null", strDate));
                                expirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                            }
                        }
                    }
                    PluginLogger.Instance().Debug(string.Format("Date: {0}", expirationDate.ToString("G")));
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; whatever expirationDate holds at that
                // point is returned.
                PluginLogger.Instance().Error(string.Format("can't calculate date: {0}", strDate), ex);
            }
            return expirationDate;
        }

        /// <summary>
        /// Throws if timezoneInfo is null or date.Kind is Local, as ConvertTimeFromUtc does; the
        /// converted value must equal a sentinel to the tick, so any time-of-day part makes it
        /// non-permanent.
        /// </summary>
        public static bool IsPermanentDate(DateTime date, TimeZoneInfo timezoneInfo)
        {
            DateTime localDate = TimeZoneInfo.ConvertTimeFromUtc(date, timezoneInfo);
            List<DateTime> permanentDates = new List<DateTime>()
            {
                new DateTime(),
                new DateTime(2000, 1,1),
                new DateTime(9999,1,1),
                new DateTime(1,12,25),
            };
            return permanentDates.Contains(localDate);
        }

        /// <summary>
        /// Returns the first part of a string, divided by the given separator
        /// </summary>
        internal static string GetFirstPart(string text, char separator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Only the first separator counts, so "name#a#b" gives "name"; text starting with the
            // separator gives an empty string, which the Rational callers test for.
            int indexOfSep = text.IndexOf(separator);
            if (indexOfSep == -1)
            {
                return text;
            }
            else
            {
                return text.Substring(0, indexOfSep);
            }
        }


        /// <summary>
        /// Returns an empty array when the section or setting is missing or reading fails; items
        /// are split on commas without trimming, so spaces around commas stay in the names.
        /// </summary>
        internal static string[] GetVendorsWithVendorStringPooling()
        {
            string[] vendorsList = new string[] { };
            try
            {
                ClientSettingsSection appSettings =
                    (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/BravaTia.Public.Settings");
                if (appSettings != null)
                {
                    var setting = appSettings.Settings.Get("VendorsWithVendorStringAsPoolingComponent");
                    if (setting != null)
                    {
                        string setVendorList = setting.Value.ValueXml.InnerText;
                        PluginLogger.Instance().InfoFormat("Vendors who use Vendor String for pooling (from config): [{0}]", setVendorList);
                        vendorsList = setVendorList.Split(",".ToCharArray());
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error extracting vendor list from config file", ex);
            }
            return vendorsList;
        }

    }
}
