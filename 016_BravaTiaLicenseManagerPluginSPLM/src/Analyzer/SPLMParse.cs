/*
 * Turns text report output from the SPLM license tool into license feature objects. Static regexes
 * pull the expiry date, the install date and the per-tag seat counts from labelled lines. Features
 * reads the tag block after a seat line and sets quantities. ParseInUse reads usage rows and
 * attaches one usage per row to a matching feature, creating the feature if none exists. Both
 * readers continue from wherever the caller left the shared StreamReader and change the caller's
 * list in place. Dates that cannot be parsed become SqlDateTime.MinValue and are logged rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.SPLM.Analyzer
{
    internal class SPLMParse
    {
        /// <summary>
        /// The label is followed by literal spaces rather than \s*, so the spacing in the report
        /// must match exactly; group 1 captures a date such as 12-JAN-2025.
        /// </summary>
        private static Regex REG_SEQUENCE = new Regex(@"Expires After             -> (\d+-[A-Z]*-\d{4})");
        private static Regex REG_START_DATE = new Regex(@"Install Date              -> (?<date>\d+-[A-Z]*-\d{4})");
        private static List<Regex> REG_Sum_FEATURES = new List<Regex>
                                                        {
                                                        new Regex(@"No. Of Concurrent Seats\s*->\s*([0-9]+)"),
                                                        new Regex(@"No. Of Seats\s*->\s*([0-9]+)")
                                                        }; 
        /// <summary>
        /// Group 1 is the tag name, group 2 the seats and group 3 the daily seats; "-&gt; Tag: ABC
        /// Seats: 5 Daily Seats: 2" yields ABC, 5 and 2.
        /// </summary>
        private static Regex REG_FEATURES = new Regex(@"->\s*Tag:\s*(\w*)\s*Seats:\s*([0-9]+)\s*Daily Seats:\s*([0-9]+)\s*");
        private static Regex REG_NUM_OF_FEATURES = new Regex(@"There are\s*([0-9]+)\s*tags on this key.");

        /// <summary>
        /// ParseExact accepts whichever of these formats fits. The first format serves in-use rows,
        /// where the date and time tokens are joined with a space; the last two cover two-digit and
        /// one-digit days with a four-digit year.
        /// </summary>
        private static string[] formats = { "dd-MMM-yy HH:mm", "dd-MMM-yyyy", "d-MMM-yyyy" };

        /// <summary>
        /// If the line does not match, Groups[1].Value is empty, so StringToDate logs an error and
        /// MinValue is what reaches FixExpirationDate.
        /// </summary>
        internal static DateTime ParseExpirationDate(string stringRow)
        {
            PluginLogger.Instance().DebugFormat(@"Find expiration date. Starting to parse line {0} ", stringRow);
            return PluginTools.FixExpirationDate(StringToDate(REG_SEQUENCE.Match(stringRow).Groups[1].Value.Trim()));
        }

        internal static DateTime ParseStartDate(string stringRow, TimeZoneInfo timeZone)
        {
            PluginLogger.Instance().DebugFormat(@"Find start date. Starting to parse line {0} ", stringRow);
            // A line without the install label gives an empty string, which comes back as
            // SqlDateTime.MinValue.
            return StringToUTCDate(REG_START_DATE.Match(stringRow).Groups["date"].Value.Trim(), timeZone);
        }

        /// <summary>
        /// Reads rows until end of stream or the first empty line. Each row is split on whitespace
        /// after trimming its leading spaces. Token 1 is the date, token 2 the time, and the
        /// feature name is token 3 or token 5 depending on the row's width.
        /// </summary>
        internal static void ParseInUse(StreamReader sr, IList<ILicenseManagerFeature> featuresList, TimeZoneInfo timeZone)
        {
            var isRemoteDisplay = false;
            for (var curLine = sr.ReadLine(); !string.IsNullOrEmpty(curLine); curLine = sr.ReadLine())
            {
                PluginLogger.Instance().DebugFormat("Parsing in use line: {0} started.", curLine);
                var splitArray = Regex.Split(curLine.TrimStart(), @"\s+");
                // A row of exactly 9 tokens has no client name, so the feature sits at index 3 and
                // the workstation at index 8; wider rows shift these fields right.
                if (splitArray.Length == 9)
                {
                    // The flag is cleared again once the row is built, so it applies only to the
                    // current row.
                    isRemoteDisplay = true;
                    PluginLogger.Instance().DebugFormat("Feature name: {0} in use for workstation {1} does not have client name.", splitArray[3], splitArray[8]);

                }
                var filteredFeatures = isRemoteDisplay ? featuresList.Where(l => l.Name == splitArray[3]).ToList() : featuresList.Where(l => l.Name == splitArray[5]).ToList();
                // Date and time are joined to fit "dd-MMM-yy HH:mm" and converted from the given
                // zone to UTC.
                var startDate = StringToUTCDate(splitArray[1] + " " + splitArray[2], timeZone);

                SplmInUse inUse;
                if (isRemoteDisplay)
                {
                    inUse = new SplmInUse(string.Empty, splitArray[8], splitArray[7], splitArray[3], startDate);
                    isRemoteDisplay = false;
                }
                else
                {
                    inUse = new SplmInUse(splitArray[7], splitArray[9], splitArray[8], splitArray[5], startDate);
                }
                PluginLogger.Instance().DebugFormat("New Active user : User name{0} , Workstation name{1} ,Feature name {2},Start time {3}", inUse.UserName, inUse.Workstation, inUse.FeatureName, inUse.StartTime);
                // Only the first feature with the same name receives the usage. Its ActiveLicenses
                // list is created on first use, because a feature built by Features has none yet.
                if (filteredFeatures.Count == 0)
                {
                    PluginLogger.Instance().DebugFormat(@"New feature found: {0} .", inUse.FeatureName);
                    var newFeature = CreateNewFeature(inUse.FeatureName);
                    newFeature.ActiveLicenses = new List<ILicenseInUse>();
                    newFeature.ActiveLicenses.Add(CreateNewUsage(inUse, newFeature.LicenseType));
                    featuresList.Add(newFeature);
                }
                else if (filteredFeatures[0].ActiveLicenses != null)
                {
                    filteredFeatures[0].ActiveLicenses.Add(CreateNewUsage(inUse, filteredFeatures[0].LicenseType));
                }
                else
                {
                    filteredFeatures[0].ActiveLicenses = new List<ILicenseInUse>();
                    filteredFeatures[0].ActiveLicenses.Add(CreateNewUsage(inUse, filteredFeatures[0].LicenseType));
                }
            }
        }

        /// <summary>
        /// Each usage row counts as one license and takes its license type from the owning feature.
        /// </summary>
        private static ILicenseInUse CreateNewUsage(SplmInUse inUse, LicenseTypes licenseType)
        {
            var licenseInUse = new LicenseUsage
                                   {
                                       LicenseUser = new User(inUse.UserName),
                                       IP = inUse.Ip,
                                       WorkstationName = inUse.Workstation,
                                       LmStartTime = inUse.StartTime,
                                       NumOfLicenses = 1,
                                       LicenseType = licenseType
                                   };

            PluginLogger.Instance().DebugFormat(string.Format("User named {0} created for feature {1}", inUse.UserName, inUse.FeatureName));

            return licenseInUse;
        }

        private static ILicenseManagerFeature CreateNewFeature(string featureName)
        {
            // Every feature created here starts with one license in use, whether it came from a
            // usage row or a tag line.
            var newFeature = new LicenseManagerFeature { Name = featureName, Vendor = Analyzer._splmVendor.Name, NumberOfLicensesInUse = 1 };
            PluginLogger.Instance().DebugFormat(string.Format("New feature named {0} created ", featureName));
            return newFeature;
        }

        private static DateTime StringToUTCDate(string date, TimeZoneInfo time)
        {
            PluginLogger.Instance().DebugFormat(string.Format("Trying to parse date {0}:", date));
            // MinValue is the fallback returned when parsing fails.
            DateTime formattedDate = (DateTime)SqlDateTime.MinValue;
            try
            {
                formattedDate = DateTime.ParseExact(date, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                // The parse result is DateTimeKind.Unspecified, so ConvertTimeToUtc reads it as a
                // time in the given zone. If the conversion throws, the already parsed value is
                // returned unconverted.
                formattedDate = TimeZoneInfo.ConvertTimeToUtc(formattedDate, time);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Try parse current usage start time failed. date time:{0}  This usage will be ignored.", date), e);
            }

            PluginLogger.Instance().DebugFormat(string.Format("Date {0} has been formatted to {1}", date, formattedDate.ToString()));
            return formattedDate;
        }

        /// <summary>
        /// Same parsing as StringToUTCDate, but without time zone conversion; the result keeps
        /// DateTimeKind.Unspecified.
        /// </summary>
        private static DateTime StringToDate(string date)
        {
            PluginLogger.Instance().DebugFormat(string.Format("Trying to parse date {0}:", date));
            DateTime formattedDate = (DateTime)SqlDateTime.MinValue;
            try
            {
                formattedDate = DateTime.ParseExact(date, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);

            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Try parse time failed. date time:{0}", date), e);
            }

            PluginLogger.Instance().DebugFormat(string.Format("Date {0} has been formatted to {1}", date, formattedDate.ToString()));
            return formattedDate;
        }

        /// <summary>
        /// The passed line is the seat line the caller already read; it is only logged before being
        /// replaced by the next line.
        /// </summary>
        internal static void Features(StreamReader sr, string lineOutput, IList<ILicenseManagerFeature> iList)
        {
            PluginLogger.Instance().DebugFormat(@"Found feature line:No. Of Seats,parsing the line {0}", lineOutput);
            lineOutput = sr.ReadLine();
            if (lineOutput == null)
            {
                return;
            }
            var match = REG_NUM_OF_FEATURES.Match(lineOutput);
            // The optional "There are N tags" line is consumed here, but its count is only logged
            // and does not limit the loop.
            if (match.Success)
            {
                var numOfFeatures = match.Groups[1].Value.Trim();
                PluginLogger.Instance().DebugFormat(@"There should be {0} tags in line: [{1}]", numOfFeatures, lineOutput);
                lineOutput = sr.ReadLine();
            }

            // The tag block ends at end of stream, at an empty or single-space line, or at the
            // "Option Words" section.
            while (!string.IsNullOrEmpty(lineOutput) && !lineOutput.Equals(" ") && lineOutput.TrimStart().StartsWith("Option Words") == false)
            {
                PluginLogger.Instance().DebugFormat("Parsing feature line: {0}", lineOutput);
                var checkOut = 0;
                var daily = 0;
                var featureMatch = REG_FEATURES.Match(lineOutput);
                if (featureMatch.Success)
                {
                    //Parse the feature name
                    var featureName = featureMatch.Groups[1].Value.Trim();
                    PluginLogger.Instance().DebugFormat("Parsing quantity for feature name {0}", featureName);
                    //look in list of features for this feature
                    var license = iList.Where(l => l.Name == featureName || (featureName.Length > 3 && featureName.StartsWith(l.Name))).SingleOrDefault();
                    //found a license
                    if (license != null)
                    {
                        PluginLogger.Instance().DebugFormat("Found existing feature with name {0},update quantity...", featureName);
                        FeatureCountQuantity(lineOutput, out checkOut, out daily);
                        // Quantity replaces any earlier value rather than adding to it; 5 seats
                        // plus 2 daily seats gives 7.
                        license.Quantity = checkOut + daily;
                        // A feature found by prefix takes the longer tag name, so later lookups by
                        // the full tag match exactly.
                        if(featureName.Length > 3)
                        {
                            license.Name = featureName;
                        }
                        PluginLogger.Instance().DebugFormat("Quantity for feature name {0} is {1}", featureName, license.Quantity);
                    }
                    //we dont have this license in the list we have to create a new one with name and quantity
                    else
                    {
                        // Tags not seen in the list become new features with the same seat
                        // arithmetic.
                        license = CreateNewFeature(featureName);
                        FeatureCountQuantity(lineOutput, out checkOut, out daily);
                        license.Quantity = checkOut + daily;
                        iList.Add(license);
                        PluginLogger.Instance().DebugFormat("Quantity for feature name {0} is {1}", featureName, license.Quantity);
                    }
                }
                else
                {
                    // Lines that do not fit the tag pattern are logged and skipped, and reading
                    // continues.
                    PluginLogger.Instance().ErrorFormat("Can't parse feature line: {0}", lineOutput);
                }
                lineOutput = sr.ReadLine();
            }
        }
        /// <summary>
        /// Runs the tag regex again to read groups 2 and 3. Both outputs start at 0. The groups
        /// hold only digits, so a failure here comes from a value too large for Int32. If seats
        /// parse and daily seats overflow, checkOut keeps its value and Daily stays 0.
        /// </summary>
        private static void FeatureCountQuantity(string lineOutput, out int checkOut, out int Daily)
        {
            PluginLogger.Instance().DebugFormat("Parsing line: {0}", lineOutput);
            checkOut = 0;
            Daily = 0;
            try
            {
                checkOut = Convert.ToInt32(REG_FEATURES.Match(lineOutput).Groups[2].Value.Trim());
                Daily = Convert.ToInt32(REG_FEATURES.Match(lineOutput).Groups[3].Value.Trim());
                PluginLogger.Instance().DebugFormat("Parsing feature quantity succeeded. Seats {0}, Daily seats {1}", checkOut, Daily);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Failed parsing feature amount {0} and daily {1} in line {2}",
                                                            REG_FEATURES.Match(lineOutput).Groups[2].Value.Trim(),
                                                            REG_FEATURES.Match(lineOutput).Groups[3].Value.Trim(), lineOutput), ex);
            }
        }

    }
}
