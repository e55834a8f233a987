/*
 * Parses the text report of the MathLM monitor tool into a license manager analysis. Analyze sorts
 * lines into header, usage-summary and in-use sections by their marker lines, then parses them in
 * a fixed order. The header supplies the request time and a single vendor, the summary creates one
 * feature per row, and each in-use row becomes a session of a feature already created. Session
 * start times come from subtracting the reported duration from the header's request time. Most bad
 * values are logged and left out.
 */
namespace BravaTia.LicenseManager.Plugin.MathLM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.IO;
    using System.Text.RegularExpressions;
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.LicenseManager.Plugin.Execute;
    using BravaTia.Shared.Public;
    using BravaTia.Shared.Public.Enums;
    using System.Globalization;

    public class MathLMAnalyzerLogic
    {
        private TimeZoneInfo _timeZone;
        private CommandExecutionEnvironment _executionEnvironment;

        public MathLMAnalyzerLogic(TimeZoneInfo timeZone, CommandExecutionEnvironment executionEnvironment)
        {
            _timeZone = timeZone;
            _executionEnvironment = executionEnvironment;
        }

        /// <summary>
        /// Scans forward to the first line containing "Date", stores its parsed time and returns
        /// true, leaving the reader just after that line. If no such line exists, it consumes the
        /// whole stream and returns false.
        /// </summary>
        public bool AnalyzeHeader(StreamReader sr, ILicenseManagerHeader header)
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Contains("Date"))
                {
                    header.RequestTimeUtc = this.GetServerDateFromLine( line);
                    return true;
                }
            }
            return false;
        }

        internal ILicenseManagerAnalysis Analyze(StreamReader sr)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();
            // Status starts as Up and drops to Unknown only when no feature is parsed.
            licenseManagerAnalysis.Header.Status = LicenseManagerStatus.Up;
            licenseManagerAnalysis.Header.StatusDescription = new OutputState();

            string line = null;

            var headerLines = new List<string>();
            var licenseUsageSummaryLines = new List<string>();
            var licensesInUseLines = new List<string>();

            // Lines before the summary marker count as header. Each marker line is stored at the
            // head of the section it opens, and both section parsers pass over it because they
            // start only after a dashed separator.
            var curList = headerLines;
            while ((line = sr.ReadLine()) != null)
            {
                {
                    if (line.Contains("License Usage Summary:"))
                    {
                        curList = licenseUsageSummaryLines;
                    }
                    else if (line.Contains("Licenses in Use:"))
                    {
                        curList = licensesInUseLines;
                    }
                    curList.Add(line);
                }
            }

            // Order matters: feature rows copy Vendors[0] and session rows read
            // RequestTimeUtc.Value, both set by the header. Sessions are matched only against
            // features already in the list, so the summary must be parsed before the in-use
            // section.
            this.AnalyzeHeader(headerLines, ref licenseManagerAnalysis);

            licenseManagerAnalysis.Features = new List<ILicenseManagerFeature>();
            this.AnalyzeUsageSummary(licenseUsageSummaryLines, ref licenseManagerAnalysis);
            this.AnalyzeLicensesInUse(licensesInUseLines, licenseManagerAnalysis);

            // A report without parsable summary rows leaves Features empty and marks the server
            // Unknown, while the header data is still returned.
            if (licenseManagerAnalysis.Features.Count == 0)
            {
                licenseManagerAnalysis.Header.Status = LicenseManagerStatus.Unknown;
                PluginLogger.Instance().Warn("Failed to find any license in the current output file, put Server Status to UNKNOWN");
            }

            return licenseManagerAnalysis;
        }

        /// <summary>
        /// Blank lines are ignored, and rows are taken only after the first line containing the
        /// dashed separator, so heading lines above it never reach the session parser.
        /// </summary>
        private void AnalyzeLicensesInUse(List<string> licensesInUseLines, ILicenseManagerAnalysis retval)
        {
            bool shouldStart = false;
            foreach (var line in licensesInUseLines)
            {
                if (line != null && line.Trim() != "")
                {
                    if (line.Contains("------------------------------------------------------"))
                    {
                        shouldStart = true;
                    }
                    else if (shouldStart)
                    {
                        AnalyzerSessionLine(line, ref retval);
                    }
                }
            }

        }

        private void AnalyzerSessionLine(string line, ref ILicenseManagerAnalysis retval)
        {
            ILicenseManagerFeature parentFeature = null;

            // Features are tried from longest name to shortest, and the first match wins, so the
            // longest matching prefix is chosen. For features "Math" and "Math Kernel", a "Math
            // Kernel" row therefore goes to "Math Kernel".
            retval.Features.OrderByDescending(feature => feature.Name.Length).ToList().ForEach((feature) =>
            {
                            if (parentFeature == null && line.Trim().StartsWith(feature.Name))
                {
                    parentFeature = feature;
                }
                            });

            if (parentFeature != null)
            {
                // Drops the first 21 characters of the untrimmed row, so the leading part that
                // holds the feature name is cut by position, not by the matched name's length.
                // SplitLine reads the rest as fixed-width columns.
                line = line.Substring(21);
                var splitedSessionLine = this.SplitLine(line);

                ILicenseInUse sessionLicense = new LicenseUsage();
                sessionLicense.LicenseType = parentFeature.LicenseType;
                sessionLicense.NumOfLicenses = 1;
                if (splitedSessionLine.Length == 5)
                {
                    // This call sits outside the try below and needs RequestTimeUtc to hold a
                    // value; HandleDuration catches its own parse errors.
                    this.HandleDuration(splitedSessionLine, sessionLicense, retval.Header.RequestTimeUtc.Value);

                    try
                    {
                        try
                        {
                            sessionLicense.LicenseUser = new User(splitedSessionLine[2]);
                        }
                        catch (Exception User_Exception)
                        {
                            sessionLicense.LicenseUser = new User("");
                            PluginLogger.Instance().Error(string.Format("Could not parse user from line {0}", line), User_Exception);
                        }

                                            try
                                            {
                            // IP is preset to an empty string so the finally block can lowercase
                            // it even when reading the column throws.
                            sessionLicense.IP = "";
                            sessionLicense.IP = splitedSessionLine[3].Trim();
                        }
                                            catch (Exception WorkstationName_Exception)
                                            {
                            PluginLogger.Instance().Error(string.Format("Could not parse Workstation\\IP from line {0}", line), WorkstationName_Exception);
                        }
                        finally
                        {
                            sessionLicense.WorkstationName = sessionLicense.IP.ToLower();
                        }

                        // The list is created on a feature's first session, and later rows for the
                        // same feature append to it.
                        if (parentFeature.ActiveLicenses == null)
                        {
                            parentFeature.ActiveLicenses = new List<ILicenseInUse>();
                        }

                        parentFeature.ActiveLicenses.Add(sessionLicense);
                    }
                    catch (Exception exr2)
                    {
                        PluginLogger.Instance().Error($"Error analyzing session line: [{line}]", exr2);
                    }
                }
                else
                {
                    PluginLogger.Instance().Error($"usage line: [{line}] is not in the expected format");
                    return;
                }
            }
            else
            {
                PluginLogger.Instance().ErrorFormat("Could not find feature name in session line: [{0}]", line);
            }
        }

        /// <summary>
        /// Cuts the row into five fixed-width fields of 8, 8 and 14 characters, then a workstation
        /// and a duration. Rows of at least 58 characters give a 20-character workstation and an
        /// 8-character duration at 50. Shorter rows get the default workstation and a duration from
        /// characters 32 to 39. Rows under 40 characters make Substring throw
        /// ArgumentOutOfRangeException to the caller.
        /// </summary>
        private string[] SplitLine(string line)
        {
            string[] retVal = new string[5];
            retVal[0] = line.Substring(0, 8);
            retVal[1] = line.Substring(8, 8);
            retVal[2] = line.Substring(16, 14);
            if (line.Length >= 58)
            {
                retVal[3] = line.Substring(30, 20);
                // A blank workstation column yields the shared default name instead of an empty
                // string.
                if (string.IsNullOrEmpty(retVal[3].Trim()))
                {
                    retVal[3] = Tools.DEFAULT_WORKSTATION_NAME;
                }
                retVal[4] = line.Substring(50, 8);
            }
            else
            {
                retVal[3] = Tools.DEFAULT_WORKSTATION_NAME;
                retVal[4] = line.Substring(32, 8);
            }
            return retVal;
        }

        /// <summary>
        /// Sets license.LmStartTime by subtracting the duration column from statusDateUTC. For
        /// example, "2d 5h" gives 2 days 5 hours earlier and sets StartTimeNotAccurate, "3d" gives
        /// 3 days earlier, "1:02:03" gives 1 h 2 min 3 s earlier, and "12:30" gives 12 min 30 s
        /// earlier. Hours without days, or any other format, leave the start time unset. Parse
        /// exceptions are logged, and the array is returned unchanged.
        /// </summary>
        private string[] HandleDuration(string[] splitedSessionLine, ILicenseInUse license, DateTime statusDateUTC)
        {
            int length = splitedSessionLine.Length;
            try
            {
                if (length == 5)
                {
                    String duration = splitedSessionLine[4];

                    if (duration.EndsWith("h"))
                    {
                        if (duration.Contains("d"))
                        {
                            license.StartTimeNotAccurate = true;

                            // Days must start with a non-zero digit and be followed by "d" and one
                            // or two spaces before the hours.
                            Regex rx = new Regex("([1-9].*)d {1,2}([0-9].*)h");
                            Match match = rx.Match(duration.Trim());
                            if (match.Success)
                            {
                                String daysString = match.Groups[1].Value;
                                String hoursString = match.Groups[2].Value;
                                license.LmStartTime = statusDateUTC.AddDays(-int.Parse(daysString)).AddHours(-int.Parse(hoursString));
                            }
                        }
                    }
                    else if (duration.EndsWith("d"))
                    {
                        string durationWithoutD = duration.TrimEnd(new[] { 'd' });
                        license.LmStartTime = statusDateUTC.AddDays(-int.Parse(durationWithoutD));
                    }
                    else if (duration.Contains(":"))
                    {
                        var durationArr = duration.Split(new[] { ':' });
                        var durationPartsCount = durationArr.Length;
                        // Three parts are read as hours:minutes:seconds and two as
                        // minutes:seconds; any other count leaves the start time unset.
                        if (durationPartsCount == 3)
                        {
                            license.LmStartTime = statusDateUTC.AddHours(-int.Parse(durationArr[0])).AddMinutes(-int.Parse(durationArr[1])).AddSeconds(-int.Parse(durationArr[2]));
                        }
                        else if (durationPartsCount == 2)
                        {
                            license.LmStartTime = statusDateUTC.AddMinutes(-int.Parse(durationArr[0])).AddSeconds(-int.Parse(durationArr[1]));
                        }
                    }
                }

            }
            catch (Exception exr)
            {
                PluginLogger.Instance().Error("Error parse duration", exr);
            }

            return splitedSessionLine;
        }

        /// <summary>
        /// Rows are taken only after the first dashed separator line. Blank rows pass through but
        /// are ignored, because they split into zero tokens.
        /// </summary>
        private void AnalyzeUsageSummary(List<string> licenseUsageSummaryLines, ref ILicenseManagerAnalysis retval)
        {
            bool shouldStart = false;
            foreach (var line in licenseUsageSummaryLines)
            {
                if (line != null)
                {
                    if (line.Contains("-------------------------------------------------"))
                    {
                        shouldStart = true;
                    }
                    else if (shouldStart)
                    {
                        AnalyzerFeatureLine(line, ref retval);
                    }
                }
            }

        }

        /// <summary>
        /// Splits on tabs and spaces, dropping empty pieces. Four tokens give name, key, in-use
        /// count and total; with five, the first two form a two-word name joined by one space. For
        /// example, "Math Kernel A 3 10" gives name "Math Kernel", key "A", 3 in use of 10. Rows
        /// with other token counts, such as three-word names, are skipped without a log, and a bad
        /// number is logged and the row dropped.
        /// </summary>
        private void AnalyzerFeatureLine(string line, ref ILicenseManagerAnalysis retval)
        {
            var tokens = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 4)
            {
                try
                {
                    ILicenseManagerFeature feature = new LicenseManagerFeature();
                    feature.Name = tokens[0];
                    feature.AdditionalKey = tokens[1];
                    feature.NumberOfLicensesInUse = int.Parse(tokens[2]);
                    feature.Quantity = int.Parse(tokens[3]);
                    feature.Vendor = retval.Vendors[0].Name;
                    feature.ExpirationDates = new List<IExpirationDate>();
                    feature.ExpirationDates.Add(new FeatureExpirationDate { ExpirationDate = null, Quantity = feature.Quantity });
                    retval.Features.Add(feature);
                }
                catch (Exception exr)
                {
                    PluginLogger.Instance().Error(exr);
                }
            }
            else if (tokens.Length == 5)
            {
                try
                {
                    ILicenseManagerFeature feature = new LicenseManagerFeature();
                    feature.Name = $"{tokens[0]} {tokens[1]}";
                    feature.AdditionalKey = tokens[2];
                    feature.NumberOfLicensesInUse = int.Parse(tokens[3]);
                    feature.Vendor = retval.Vendors[0].Name;
                    feature.Quantity = int.Parse(tokens[4]);
                    feature.ExpirationDates = new List<IExpirationDate>();
                    feature.ExpirationDates.Add(new FeatureExpirationDate { ExpirationDate = null, Quantity = feature.Quantity });
                    retval.Features.Add(feature);
                }
                catch (Exception exr)
                {
                    PluginLogger.Instance().Error(exr);
                }
            }
        }

        /// <summary>
        /// A line containing "Version" is never read as a date. When several lines contain "Date",
        /// the last one wins.
        /// </summary>
        private void AnalyzeHeader(List<string> headerLines, ref ILicenseManagerAnalysis retval)
        {
            foreach (var line in headerLines)
            {
                if (line != null)
                {
                    if (line.Contains("Version"))
                    {
                        retval.Header.Version = this.ExtractVersionFromLine(line);
                    }
                    else if (line.Contains("Date"))
                    {
                        retval.Header.RequestTimeUtc = GetServerDateFromLine( line);
                    }
                }
            }
            // The vendor list is replaced, not appended to, so it holds exactly one vendor and
            // feature rows can read Vendors[0].
            retval.Vendors = new List<IVendorDetails>();
            IVendorDetails vendor = new VendorDetails();

            vendor.Name = "Wolfram Mathematica";

            retval.Vendors.Add(vendor);
        }


        /// <summary>
        /// Skips the first six characters (the length of "Date :"), trims, and parses the rest with
        /// the invariant culture. The expected form is weekday, month name, one- or two-digit day,
        /// four-digit year and 24-hour time with a one- or two-digit hour. The result is converted
        /// from the configured zone to UTC only when the tool ran outside the license server. On
        /// failure the error is logged and the current UTC time is returned.
        /// </summary>
        public DateTime GetServerDateFromLine(string line)
        {
            DateTime ret = DateTime.UtcNow;

            try
            {
                var headerLen = "Date :".Length;
                var date = line.Substring(headerLen).Trim();
                var provider = CultureInfo.InvariantCulture;
                var formats = new[] { "dddd, MMMM dd yyyy HH:mm:ss"
                                    , "dddd, MMMM d yyyy HH:mm:ss"
                                    , "dddd, MMMM dd yyyy H:mm:ss"
                                    , "dddd, MMMM d yyyy H:mm:ss"};
                ret = DateTime.ParseExact(date, formats, provider, DateTimeStyles.None);

                if (this._executionEnvironment == CommandExecutionEnvironment.OutsideLicenseManagerServer)
                {
                    ret = TimeZoneInfo.ConvertTimeToUtc(ret, this._timeZone);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Failed to parse MathLM server date line:[" + line + "]", e);
            }

            return ret;
        }

        /// <summary>
        /// Splits on single spaces and parses the third part only when there are exactly three, so
        /// "Server Version 12.3" gives 12.3. Extra spaces create empty parts and yield null. A part
        /// without a dot makes Version throw, which is logged and also yields null.
        /// </summary>
        private System.Version ExtractVersionFromLine(string line)
        {
            Version ret = null;
            string[] arr = line.Split(' ');
            if (arr.Length == 3)
            {
                try
                {
                    ret = new Version(arr[2]);
                }
                catch (Exception e)
                {
                    PluginLogger.Instance().Error(string.Format("Can't extract version from line: {0}", line), e);
                }
            }

            return ret;
        }
    }
}
