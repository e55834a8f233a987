/*
 * Parses the text output of an RLM status command into a license analysis. Analyze reads the
 * stream line by line. A server status line sets the header status. A pool status section goes to
 * GetFeatures, which reads features up to a dashed line, and same-key features are then merged. A
 * usage status section goes to GetUsers, which reads the rest of the stream and attaches each user
 * line to a matching feature. All parsers share one StreamReader, so each one moves the caller's
 * position, and users can only be matched against pools already read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    public class RLMAnalyzerLogic
    {
        /// <summary>
        /// Time zone of the license server's clock. Analyze sets it and ConvertTimeToUTC reads it
        /// when user start times are parsed. If GetUsers is called without a prior Analyze it is
        /// null, the conversion fails, and the start time falls back to the minimum SQL date.
        /// </summary>
        private TimeZoneInfo _timezone;
        /// <summary>
        /// Returns a new analysis built from the whole stream. A usage section consumes everything
        /// after it, so only pools listed before it are present when users are matched.
        /// </summary>
        public ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timezone)
        {
            // The first line is read only to test for an empty stream. The loop reads again before
            // inspecting anything, so this first line is never parsed.
            string outputline = licenseOutput.OutputStream.ReadLine();
            _timezone = timezone;
            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            retval.Header.RequestTimeUtc = null; //Not available in RLM
            retval.Features = new List<ILicenseManagerFeature>();
            
            while (outputline != null)
            {
                outputline = licenseOutput.OutputStream.ReadLine();
                if (outputline == null)
                    break;

                // A status line may appear more than once, and each later one overwrites the
                // header status.
                if (outputline.Contains("rlm status on"))
                {
                    retval = GetServerNameAndPortNumber(retval, outputline);
                    retval.Header.Status = GetStatus(retval.Header.Status, outputline);
                }
                if (outputline.Contains("license pool status"))
                {
                    // GetFeatures moves the shared reader past the pool section, so the outer loop
                    // resumes after its dashed terminator. Grouping runs over the whole list,
                    // including features from any earlier pool section.
                    GetFeatures(licenseOutput.OutputStream, outputline, retval);
                    retval.Features = GroupFeaturesToPools(retval.Features);
                }

                if (outputline.Contains("license usage status"))
                {
                    // GetUsers reads to the end of the stream, so the next ReadLine here returns
                    // null and the loop ends.
                    retval = GetUsers(retval, licenseOutput);
                }
            }
            return retval;
        }

        /// <summary>
        /// Expects whitespace-separated lines of name, version, user@host(...) and used/total, with
        /// an "at MM/dd HH:mm" start time somewhere in the line. Blank lines are skipped, and lines
        /// matching no feature name and normalized version are dropped without logging.
        /// </summary>
        public ILicenseManagerAnalysis GetUsers(ILicenseManagerAnalysis retval, LicenseOutput licenseOutput)
        {
            ILicenseManagerAnalysis result = retval;
            string output = licenseOutput.OutputStream.ReadLine();
            while (output != null)
            {
                output = output.Trim();
                //get users
                if (output != "")
                {
                    //try add the user to feature
                    string[] outputline = Regex.Split(output.Trim(), @"\s+");
                    // The first feature whose name and version match receives the usage, and the
                    // search stops there. A failure is caught per feature and logged, and the
                    // search goes on with the next feature.
                    foreach (RLMFeatureInOutput f in result.Features)
                    {
                        try
                        {
                            // Strips a leading 'v' and a trailing ':' so the token compares equal
                            // to versions stored by GetFeatures, e.g. "v1.0" matches "1.0".
                            outputline[1] = NormalizeVersionNumber(outputline[1]);
                            if (f.Name == outputline[0] && f.Version == outputline[1])
                            {
                                // init user collection
                                if (f.ActiveLicenses == null)
                                {
                                    f.ActiveLicenses = new List<ILicenseInUse>();
                                }

                                // add the license
                                ILicenseInUse licenseInUse = new LicenseUsage();
                                // Type, version and host id come from the pool feature, not from
                                // the usage line.
                                licenseInUse.LicenseType = f.LicenseType;
                                licenseInUse.LicenseVersion = f.Version;
                                var usr = outputline[2].Split('@');
                                licenseInUse.LicenseUser = new User(usr[0].Trim());
                                licenseInUse.Password = "";
                                // The text after '@' up to the first '(' is the workstation, e.g.
                                // "user@ws1(info)" gives "ws1".
                                var lm_time = usr[1].Trim().Split('(');
                                licenseInUse.WorkstationName = lm_time[0];

                                licenseInUse.HostID = f.HostId;

                                //| Time is following current date - add current year
                                Match m = Regex.Match(output, @"\bat\b\s*\d\d/\d\d\s*\d\d:\d\d");
                                if (m.Success)
                                {
                                    // ParseExact gives a date in the current year, so FixYear
                                    // moves it back a year when it lands after the command ran,
                                    // e.g. a 12/30 start read in early January.
                                    DateTime startTime = (ConvertTimeToUTC(m.Value.Replace("at ", "").Trim()));
                                    FixYear(ref startTime, licenseOutput.ExecutionTime);
                                    licenseInUse.LmStartTime = startTime;
                                }
                                else
                                {
                                    PluginLogger.Instance().Error($"Can't locate start time in: {output}");
                                    // An unparsable start time is stored as the minimum SQL date
                                    // rather than left unset.
                                    licenseInUse.LmStartTime = SqlDateTime.MinValue.Value;
                                }

                                /// RLM License Count Appears twice when the current parameter is missing
                                /// TOKENS:1/1, TOKENS:0/0 - which one to take 1 or 0?
                                /// number of tokens used: eg:  1/142

                                
                                string licenseCount = outputline[3];

                                try
                                {
                                    // Takes the part before '/', e.g. "1/142" gives 1. A token
                                    // with no '/' is parsed whole, and non-numeric text falls to
                                    // the catch and counts as 1.
                                    string LicenseCount = licenseCount.Split("/".ToArray())[0];
                                    licenseInUse.NumOfLicenses = Convert.ToInt32(LicenseCount);

                                    // With reservations on the pool, a "0/1" token takes the
                                    // second part, so NumOfLicenses becomes 1. With no
                                    // reservations a leading 0 is kept.
                                    if(f!= null && f.NumberOfLicensesReserved > 0) // support for hostgroup
                                    {
                                        if (licenseInUse.NumOfLicenses == 0)
                                        {
                                            LicenseCount = licenseCount.Split("/".ToArray())[1];
                                            licenseInUse.NumOfLicenses = Convert.ToInt32(LicenseCount);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    PluginLogger.Instance().Error($"Can't parse number of tokens [{licenseCount}] in: {output}. Using default of 1", ex);
                                    licenseInUse.NumOfLicenses = 1;
                                }
                                
                                f.ActiveLicenses.Add(licenseInUse);
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginLogger.Instance().Error("can't add the user for License " + f.Name, ex);
                        }
                    }
                }
                output = licenseOutput.OutputStream.ReadLine();
            }
            return result;
        }

        /// <summary>
        /// Reads pool entries from sr until a line containing a row of dashes, or the end of the
        /// stream. The vendor is the first word of the section header passed as vendorString. Each
        /// entry is a header line (name, version, optional "hostid: id") followed by a count or
        /// UNCOUNTED line. Only that second line adds the feature, so a header without one is not
        /// kept, and "obsolete:" lines are ignored.
        /// </summary>
        public void GetFeatures(StreamReader sr, string vendorString, ILicenseManagerAnalysis result)
        {
            if (result.Features == null)
                result.Features = new List<ILicenseManagerFeature>();
            string[] outputline = vendorString.Trim().Split(' ');
            string output = sr.ReadLine();
            RLMFeatureInOutput feature = null;
            for (; output != null && !output.Contains("------------------------"); output = sr.ReadLine())
            {
                try
                {
                    if (string.IsNullOrEmpty(output))
                        continue;
                    // Any line without these markers starts a new feature, replacing the one in
                    // progress.
                    if (!output.Contains("count:") && !output.Contains("obsolete:") && output != "" && !output.Contains("UNCOUNTED"))
                    {
                        feature = new RLMFeatureInOutput();
                        string[] fields = output.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        feature.Name = fields[0].Trim();
                        feature.Vendor = outputline[0].Trim();
                        try
                        {
                            // A header with a single word leaves Version unassigned, and the
                            // exception is logged at debug level only.
                            feature.Version = NormalizeVersionNumber(fields[1]);
                        }
                        catch (Exception)
                        {
                            PluginLogger.Instance().Debug($"version does not exist for feature, output line =[{output}]");
                        }

                        // Marks the feature node-locked when the third word is exactly "hostid:",
                        // and takes the fourth word as the host id.
                        if (fields.Length > 2 && fields[2].Equals("hostid:"))
                        {
                            // this is an hostlocked license
                            feature.LicenseType = LicenseTypes.Node;
                            feature.HostId = fields[3];
                        }
                    }
                    else if (output.Contains("UNCOUNTED"))
                    {
                        string[] fields= output.Trim().Split(',');
                        
                        // Quantity -99 marks an uncounted pool. In-use comes from the value after
                        // ':' in the second comma field, and the expiration is the shared
                        // permanent date.
                        feature.Quantity = -99;
                        string[] temp2 = fields[1].Trim().Split(':');
                        feature.LicenseType = LicenseTypes.Node;
                        feature.NumberOfLicensesInUse = GetLicenseInUse(temp2[1]);
                        feature.ExpirationDates = new List<IExpirationDate>() { new FeatureExpirationDate() { ExpirationDate = Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE, Quantity = feature.Quantity } };
                        result.Features.Add(feature);
                    }
                    else if (output.Contains("count:"))
                    {
                        // Example: "count: 5, # reservations: 2, inuse: 3, exp: permanent" gives
                        // reserved 2, in use 3, and Quantity 5 + 2 = 7.
                        string[] fields = output.Trim().Split(',');
                        /// count: 1, # reservations: 0, inuse: 1, exp: permanent(no expiration date)
                        string[] countline = fields[0].Split(' ');
                        string[] inuseline = fields[2].Trim().Split(':');
                        string[] reservedline = fields[1].Trim().Split(':');
                        feature.Quantity = GetQuantity(countline[1]);
                        feature.NumberOfLicensesInUse = GetLicenseInUse(inuseline[1]);
                        feature.NumberOfLicensesReserved = GetLicenseInUse(reservedline[1]);
                        feature.Quantity += feature.NumberOfLicensesReserved;

                        feature.ExpirationDates = new List<IExpirationDate>();
                        try
                        {
                            DateTime? expirationDate = null;

                            // Fewer than four comma fields means there is no exp part, and the
                            // pool still gets one entry with a null date.
                            if (fields.Length < 4)
                            {
                                //No expiration date exists
                                expirationDate = null;
                            }
                            else
                            {
                                string[] tempUnsplit = fields[3].Trim().Split(':');
                                // Takes the text after "exp:". An unparsable date comes back as
                                // DateTime.MaxValue, not null.
                                expirationDate = ParseExpirationDate(tempUnsplit[1]);

                                if (expirationDate != null)
                                    expirationDate = PluginTools.FixExpirationDate(expirationDate.Value);
                            }

                            feature.ExpirationDates.Add(new FeatureExpirationDate() { ExpirationDate = expirationDate, Quantity = feature.Quantity });
                        }
                        catch (Exception ex)
                        {
                            PluginLogger.Instance().Error($"failed to analyze expiration date, output line = [{output}]", ex);
                        }
                        // The feature is added even when the expiration step failed, with an empty
                        // date list.
                        result.Features.Add(feature);
                    }
                }
                catch (Exception ex)
                {
                    PluginLogger.Instance().Error("can't add the feature " + feature.Name, ex);
                }
            }
        }

        /// <summary>
        /// Collapses features sharing name, vendor, version and license type into the first one
        /// seen, passing the rest to its Merge. Groups keep the order in which their keys first
        /// appear.
        /// </summary>
        private IList<ILicenseManagerFeature> GroupFeaturesToPools(IList<ILicenseManagerFeature> features)
        {
            IList<ILicenseManagerFeature> retval = new List<ILicenseManagerFeature>();
            foreach (var group in features.GroupBy(f => RLMKeySelector(f)))
            {
                var feature = group.First();
                if (group.Count() > 1)
                {
                    PluginLogger.Instance().InfoFormat("Merging {0} features with the same key {1}.", group.Count(), feature.GetKeyString());
                    foreach (var otherFeature in group.Skip(1))
                    {
                        feature.Merge(otherFeature);
                    }
                }
                retval.Add(feature);
            }
            return retval;
        }

        private RLMFeatureKey RLMKeySelector(ILicenseManagerFeature feature)
        {
            // The duplicate group and the numeric argument are fixed, so only name, vendor,
            // version and license type tell pools apart.
            return new RLMFeatureKey(feature.Name, feature.Vendor, feature.Version, FLEXlmDupGroup.None, 0, feature.LicenseType);
        }

        /// <summary>
        /// int.TryParse sets the result to 0 for null or non-numeric text, so such input yields 0
        /// without reaching the catch. Surrounding spaces, as in " 3", are accepted.
        /// </summary>
        private int GetQuantity(string quantity)
        {
            int retval = 0;
            try
            {
                int.TryParse(quantity, out retval);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("can't convert the string " + quantity + " to integer", e);
            }
            return retval;
        }

        /// <summary>
        /// Parses the same way as GetQuantity: non-numeric or null text gives 0.
        /// </summary>
        private int GetLicenseInUse(string licensesInUse)
        {
            int retval = 0;
            try
            {
                int.TryParse(licensesInUse, out retval);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("can't convert the string " + licensesInUse + " to integer", e);
            }
            return retval;
        }

        /// <summary>
        /// Parses "MM/dd HH:mm" in the invariant culture with the current year supplied by the
        /// parser, then treats the result as local to _timezone. Any failure is logged and gives
        /// the minimum SQL date, including a day that does not exist in the current year or a time
        /// skipped by a clock change.
        /// </summary>
        private DateTime ConvertTimeToUTC(string time)
        {
            DateTime retVal = SqlDateTime.MinValue.Value;
            CultureInfo culture = CultureInfo.InvariantCulture;

            try
            {
                retVal = DateTime.ParseExact(time.Trim(), @"MM/dd HH:mm", culture);
                retVal = TimeZoneInfo.ConvertTimeToUtc(retVal, _timezone);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("can't convert the string " + time.Trim() + " to DateTime", e);
            }

            return retVal;
        }
        /// <summary>
        /// "permanent", in any letter case, maps to the shared permanent date. Other text must
        /// match one of the day-month-year patterns; anything else is logged and returns
        /// DateTime.MaxValue.
        /// </summary>
        internal static DateTime ParseExpirationDate(string dateStr)
        {
            DateTime retVal = DateTime.MaxValue;
            CultureInfo culture = CultureInfo.InvariantCulture;

            try
            {
                if (dateStr.Trim().Equals("permanent", StringComparison.OrdinalIgnoreCase))
                {
                    retVal = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                }
                else
                {
                    // 01-jun-19 (1 Jun 2019)
                    string[] formats = {"dd-MMM-yyyy", "d-MMM-yyyy", "d-MMM-yy"};
                    retVal = DateTime.ParseExact(dateStr.Trim(), formats, culture, DateTimeStyles.None);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error when try parsing expiration date - can't convert the string " + dateStr.Trim() + " to DateTime", e);
            }

            return retVal;
        }

        private ILicenseManagerAnalysis GetServerNameAndPortNumber(ILicenseManagerAnalysis retval, string serverNameAndPortNum)
        {
            ILicenseManagerAnalysis result = retval;
            try
            {
                serverNameAndPortNum.Trim().Split(' ');
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error($"Can't add server name or port number. Line: {serverNameAndPortNum}", e);
            }
            return result;
        }

        /// <summary>
        /// Parses the text before the first ')', e.g. "123)" gives 123. Non-numeric text gives 0.
        /// </summary>
        private int GetPortNum(string portNum)
        {
            string[] splited = portNum.Split(')');
            int retval = 0;
            try
            {
                int.TryParse(splited[0].Trim(), out retval);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("can't convert the string " + splited[0] + " to integer", e);
            }
            return retval;
        }

        /// <summary>
        /// Reports the status from the last "rlm status on" line, or Unknown if none appears. As in
        /// Analyze, the first line is skipped.
        /// </summary>
        internal LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            LicenseManagerStatus retval = LicenseManagerStatus.Unknown;
            StreamReader outputReader = statusOutput.OutputStream;
            string outputline = outputReader.ReadLine();

            while (outputline != null)
            {
                outputline = outputReader.ReadLine();
                if (outputline == null)
                    break;

                if (outputline.Contains("rlm status on"))
                    retval = GetStatus(retval, outputline);
            }
            return retval;
        }

        /// <summary>
        /// Takes the seventh space-separated word, and because Split(' ') keeps empty entries,
        /// doubled spaces shift that position. Any word other than "up" means down. A line with
        /// fewer than seven words keeps the status passed in.
        /// </summary>
        internal LicenseManagerStatus GetStatus(LicenseManagerStatus retval, string output)
        {
            try
            {
                if (output.Trim().Split(' ')[6] == "up")
                    retval = LicenseManagerStatus.LmStatusOk;
                else
                    retval = LicenseManagerStatus.LmStatusDown;
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error($"Can't read server status. Line: {output}", e);
            }
            return retval;
        }

        /// <summary>
        /// Removes one leading 'v' and one trailing ':', e.g. "v2.1:" becomes "2.1". Empty input,
        /// or a lone "v", throws on the index check, and callers catch it.
        /// </summary>
        private string NormalizeVersionNumber(string origVersionNumber)
        {
            StringBuilder versionNumber = new StringBuilder(origVersionNumber.Trim());

            if (versionNumber[0] == 'v')
            {
                versionNumber.Remove(0, 1);
            }

            int noDotAtTheEnd = versionNumber.Length - 1;
            if (versionNumber[noDotAtTheEnd] == ':')
            {
                versionNumber.Remove(noDotAtTheEnd, 1);
            }

            return versionNumber.ToString();
        }

        /// <summary>
        /// Only moves the date back; a date at or before the execution time is left as it is.
        /// </summary>
        private void FixYear(ref DateTime datetime, DateTime execTime)
        {
            if (datetime > execTime)
            {
                datetime = datetime.AddYears(-1);
            }
        }
    }
}
