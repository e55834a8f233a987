/*
 * Turns the text output of an RMS license server into license features with expiration entries and
 * active usages, and also reads server status output and log lines. Analyze reads the report line
 * by line. A version line picks the marker strings that end the feature and user blocks. Each
 * "Feature name" line hands the same reader to GetFeature, which reads properties and may pass the
 * reader on to GetUsersList. As a result, the helpers consume lines that Analyze never sees. Usage
 * lists are checked against the reported in-use count by grouping and de-duplicating sessions. The
 * time zone, vendor and marker fields are set per call and read by the helpers, so the version
 * line must come before the first feature line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.RMS.RMS;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public class RMSAnalyzerLogic
    {
        /// <summary>
        /// Captures everything after "Server status: "; AnalyzeStatus reads only this captured
        /// part.
        /// </summary>
        private static Regex REG_STATUS = new Regex("Server status: (?<status>.*)");
        /// <summary>
        /// Sessions that started less than 35 seconds before the sampling time may be missing from
        /// the server's in-use count, and VerifyFeatureAndUsageQuantities adds them back.
        /// </summary>
        private readonly TimeSpan GRACE_INTERVAL = new TimeSpan(0, 0, 35);
        /// <summary>
        /// The spacing inside the pattern must match the report exactly; the named group holds the
        /// count of other users sharing the token.
        /// </summary>
        private static Regex REG_SHARE_BY = new Regex(@"Token shared by                : (?<shared>\d*) other user");
        /// <summary>
        /// Set from config by Analyze and AnalyzeLogActions; GetDate treats every parsed date as
        /// local to this zone before converting to UTC.
        /// </summary>
        private TimeZoneInfo _timeZone;
        /// <summary>
        /// Marker that ends a feature's property block in GetFeature; its value depends on the
        /// detected server version.
        /// </summary>
        private string _licenseTypeInGetFeature;
        /// <summary>
        /// Marker that, inside a feature block, starts the user list handed to GetUsersList.
        /// </summary>
        private string _users;
        /// <summary>
        /// Marker that ends the user list in GetUsersList.
        /// </summary>
        private string _licenseTypeInGetUsers;
        private string _vendorName;

        /// <summary>
        /// Builds one analysis per report stream. The header always starts as Up with message "ok"
        /// and no request time, and each feature block found is appended in stream order.
        /// </summary>
        internal ILicenseManagerAnalysis Analyze(StreamReader sr, ILicenseManagerConfig config, DateTime executionTime)
        {
            var line = sr.ReadLine();
            _timeZone = config.Timezone;
            // A null or empty vendor in config is replaced by "Unknown" for every feature produced
            // by this call.
            _vendorName = string.IsNullOrEmpty(config.BaseServer.VendorName) ? "Unknown" : config.BaseServer.VendorName;
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis
            {
                Header =
                {
                    RequestTimeUtc = null,
                    Status = LicenseManagerStatus.Up,
                    StatusDescription = new OutputState { Message = "ok"},
                },
                Features = new List<ILicenseManagerFeature>()
            };
            
            while (line != null)
            {
                // The version on this line selects which marker strings later blocks are split on;
                // the markers stay unset until such a line is read.
                if (line.Contains("Application Monitor"))
                {
                    Version ver = null;
                    // Takes the first dotted number on the line; for example, "8.5.1.2000" becomes
                    // Version 8.5.1.2000.
                    Regex regex = new Regex(@"(?<Major>\d*)\.(?<Minor>\d*)(\.(?<Build>\d*)(\.(?<Revision>\d*))?)?");
                    Match match = regex.Match(line);
                    if (match.Success)
                    {
                        ver = new Version(match.Value);
                    }
                    // Version comparison treats missing parts as lower, so "8.2" or "8.2.0" counts
                    // as older than 8.2.0.800. A line with no number also falls back to the older
                    // markers.
                    if (ver != null && ver.CompareTo(new Version(8, 2, 0, 800)) >= 0)
                    {
                        _licenseTypeInGetFeature = "Feature Information";
                        _users = "Client Information";
                        _licenseTypeInGetUsers = "Feature Information";
                    }
                    else
                    {
                        _licenseTypeInGetFeature = "License type";
                        _users = "Users:";
                        _licenseTypeInGetUsers = "License type";
                    }
                }
                if (line.Contains("Feature name"))
                {
                    ILicenseManagerFeature feature = new LicenseManagerFeature();
                    // GetFeature advances the shared reader, so the next ReadLine here continues
                    // after the last line GetFeature or GetUsersList consumed.
                    feature = GetFeature(sr, line, executionTime);
                    analysis.Features.Add(feature);
                }
                line = sr.ReadLine();
            }
            
            return analysis;
        }

        /// <summary>
        /// Reads one feature's properties until the license-type marker, the user-list marker or
        /// the end of the stream. Expiration entries are collected per certificate, and the
        /// feature's usage is checked before it is returned.
        /// </summary>
        private ILicenseManagerFeature GetFeature(StreamReader sr, string feature, DateTime executionTime)
        {
            RMSFeature currentFeature = new RMSFeature();
            currentFeature.Vendor = _vendorName;

            string[] featureNameArr = feature.Split(':');
            // Keeps only the text between the first and second colon, with quotes turned into
            // spaces and trimmed; for example, `Feature name : "cad"` gives "cad".
            currentFeature.Name = featureNameArr[1].Replace('"', ' ').Trim();
            var newLine = sr.ReadLine(); //Will move after the first feature property
            // Becomes true once a "License Information" line appears. After that, dates and
            // quantities are gathered per certificate instead of being written to the feature
            // directly.
            bool isPermanent = false;
            Nullable<DateTime> issuingDate = null;
            bool isFeatureActive = true;
            Nullable<DateTime> startDate = null;
            Nullable<DateTime> expDate = null;
            Nullable<DateTime> currentExpDate = null;
            // A value of -99 stands for an unlimited quantity, both here and in
            // NumberOfLicensesInUse.
            int expQuantity = 0;
            currentFeature.ExpirationDates = new List<IExpirationDate>();

            while (newLine != null && !newLine.Contains(_licenseTypeInGetFeature))
            {
                if (newLine.Contains("License Information"))
                {
                    isPermanent = true;
                }
                else if (newLine.IndexOf("License status", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Once a feature is marked inactive, it stays so for the rest of the block,
                    // and no further certificate entries are added.
                    if (newLine.Split(':')[1].Trim() == "Inactive") // the feature is on inactive status
                    {
                        isFeatureActive = false;
                    }
                }
                else if (newLine.IndexOf("concurrent user(s)", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string[] lineForQuantity = newLine.Split(':');
                    // "Unlimited.", "Unlimited" and "99999" all map to the -99 sentinel.
                    if (lineForQuantity[1].Trim() == "Unlimited." || lineForQuantity[1].Trim() == "Unlimited" || lineForQuantity[1].Trim() == "99999")
                    {
                        expQuantity = -99;
                    }
                    else
                    {
                        expQuantity = Tools.ConvertToInt(lineForQuantity[1].Trim(), PluginLogger.Instance());
                    }
                    // In permanent mode, the quantity belongs to the current certificate only and
                    // is not copied to the feature total.
                    if (!isPermanent) //We have set the quatity in the Another case in permenent
                    {
                        currentFeature.Quantity = expQuantity;
                    }
                }
                else if (newLine.IndexOf("Feature version", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string[] lineForVersion = newLine.Split(':');
                    if (lineForVersion[1].Replace('"', ' ').Trim() != "")
                    {
                        currentFeature.Version = lineForVersion[1].Replace('"', ' ').Trim();
                    }
                }
                else if (newLine.IndexOf("reserved tokens in use", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Once usage is unlimited, later reserved-token lines are ignored, so the
                    // sentinel is never added to.
                    if (currentFeature.NumberOfLicensesInUse == -99)
                    {
                        newLine = sr.ReadLine();
                        continue;
                    }
                    string[] lineForUsedQuantity = newLine.Split(':');
                    if (lineForUsedQuantity[1].Trim() == "Unlimited." || lineForUsedQuantity[1].Trim() == "99999")
                    {
                        currentFeature.NumberOfLicensesInUse = -99;
                    }
                    else
                    {
                        // Counts from several reserved-token lines add up; for example, lines with
                        // 3 and 2 give 5.
                        currentFeature.NumberOfLicensesInUse += Tools.ConvertToInt(lineForUsedQuantity[1].Trim(), PluginLogger.Instance());
                    }
                }
                else if (newLine.IndexOf("License start date", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (newLine.IndexOf("No License start date", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // The time part contains colons, so pieces 1 to 3 are joined again. " Thu
                        // Nov 26 17", "01" and "29 2015" rebuild " Thu Nov 26 17:01:29 2015".
                        string[] lineForBrokenDate = newLine.Split(':');
                        string date = lineForBrokenDate[1] + ":" + lineForBrokenDate[2] + ":" + lineForBrokenDate[3];
                        // In permanent mode, the start date is the certificate's issuing date;
                        // otherwise it is the feature-level start date used by the fallback entry.
                        if (isPermanent)
                        {
                            issuingDate = GetDate(date.Trim());
                        }
                        else
                        {
                            startDate = GetDate(date.Trim());
                        }
                    }
                }
                else if (newLine.IndexOf("Expiration date", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (newLine.IndexOf("License has no expiration", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        string[] lineForBrokenDate = newLine.Split(':');
                        string date = lineForBrokenDate[1] + ":" + lineForBrokenDate[2] + ":" + lineForBrokenDate[3];
                        if (isPermanent)
                        {
                            currentExpDate = GetDate(date.Trim());
                        }
                        else
                        {
                            expDate = GetDate(date.Trim());
                        }
                    }
                    else
                    {
                        // "No expiration" maps to the shared permanent date, which the logging
                        // below checks for.
                        if (isPermanent)
                        {
                            currentExpDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                        }
                        else
                        {
                            expDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                        }
                    }
                }
                else if (newLine.IndexOf("Sharing criterion", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only host-name sharing changes the policy; any other criterion leaves the
                    // feature's existing policy in place.
                    if (newLine.IndexOf("Client host name based sharing", StringComparison.OrdinalIgnoreCase) >= 0)
                        currentFeature.CheckoutPolicy = CheckoutPolicy.Host;
                }
                else if (newLine.IndexOf("Sharing limit", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string[] sharingLimitSplitted = newLine.Split(':');
                    int sharingLimit = 0;

                    // The limit is set only when the line has exactly one colon and the value
                    // parses as an integer, with surrounding spaces allowed.
                    if (sharingLimitSplitted.Length == 2 &&
                        int.TryParse(sharingLimitSplitted[1], out sharingLimit))
                    {
                        currentFeature.SharingLimit = sharingLimit;
                    }
                }
                else if (newLine.Contains(_users))
                {
                    currentFeature.ActiveLicenses = GetUsersList(sr, currentFeature, executionTime);
                    break;
                }

                // checking if we have all the info about the certificate and we can add it to the result
                if (isFeatureActive && currentExpDate != null && issuingDate != null && expQuantity > 0)
                {
                    currentFeature.ExpirationDates.Add(new FeatureExpirationDate
                    {
                        ExpirationDate = currentExpDate,
                        Quantity = expQuantity,
                        IssuingDate = issuingDate
                    });
                    currentExpDate = null;
                    issuingDate = null;
                    expQuantity = 0;
                }
                newLine = sr.ReadLine();
            }

            // With no complete certificate, one entry is built from the non-permanent start and
            // expiration dates and the last quantity seen, any of which may be null or zero.
            if (currentFeature.ExpirationDates.Count == 0)
            {
                currentFeature.ExpirationDates.Add(new FeatureExpirationDate
                {
                    ExpirationDate = expDate,
                    Quantity = expQuantity,
                    IssuingDate = startDate
                });

                PluginLogger.Instance().Info($"Feature name: {currentFeature.Name} version: {currentFeature.Version} is missing the issuing or expiration date. Feature used licenses: {currentFeature.NumberOfLicensesInUse.ToString()} Feature total licenses: {currentFeature.Quantity.ToString()} Feature Vendor: {currentFeature.Vendor}");
            }
            else if (currentFeature.ExpirationDates.Any(o=>o.ExpirationDate == Tools.PERMANENT_LICENSE_EXPIRATION_DATE))
            {
                PluginLogger.Instance().Info($"Feature name: {currentFeature.Name} version: {currentFeature.Version} does not expire (permanent). Feature used licenses: {currentFeature.NumberOfLicensesInUse.ToString()} Feature total licenses: {currentFeature.Quantity.ToString()} Feature Vendor: {currentFeature.Vendor}");
            }
            else
            {
                foreach (var expirationDate in currentFeature.ExpirationDates)
                {
                    PluginLogger.Instance().Info($"Feature name: {currentFeature.Name} version: {currentFeature.Version} Feature expiration: {expirationDate} Feature used licenses: {currentFeature.NumberOfLicensesInUse.ToString()} Feature total licenses: {currentFeature.Quantity.ToString()} Feature Vendor: {currentFeature.Vendor}");
                }
            }

            VerifyFeatureAndUsageQuantities(currentFeature, executionTime);
            return currentFeature;
        }

        /// <summary>
        /// Compares the reported in-use count with the sum of tokens over the parsed sessions and
        /// logs a warning when they differ. Repairs are attempted only when the reported count is
        /// lower; a higher reported count is just warned about.
        /// </summary>
        private void VerifyFeatureAndUsageQuantities(ILicenseManagerFeature feature, DateTime executionTime)
        {
            if (feature != null && feature.ActiveLicenses != null)
            {
                int sumOfUsagesInSingleFeature = feature.ActiveLicenses.Sum(al => al.NumOfLicenses);
                if (feature.NumberOfLicensesInUse != sumOfUsagesInSingleFeature)
                {
                    PluginLogger.Instance().WarnFormat("RMS Feature: [{0}] version: [{3}] reports usage of {1} licenses but this list of usages sums up to: {2}",
                        feature.Name, feature.NumberOfLicensesInUse, sumOfUsagesInSingleFeature, feature.Version);

                    if (feature.NumberOfLicensesInUse < sumOfUsagesInSingleFeature)
                    {
                        // if there are "left over" sessions it can be due to rms bug, in this case we will try resolving the error below
                        var refinedSessions = feature.ActiveLicenses
                            .GroupBy(u => new { u.LicenseUser.UserName, u.WorkstationName, u.LmStartTime })
                            .ToDictionary(g => g.Key, g => g.First()).Select(i => i.Value).ToList();

                        var refinedSum = refinedSessions.Sum(al => al.NumOfLicenses);
                        if (refinedSum == feature.NumberOfLicensesInUse)
                        {
                            feature.ActiveLicenses = refinedSessions;
                            PluginLogger.Instance().Info("Difference was solved when sessions grouped by {UserName, Workstation and StartTime}");
                            return;
                        }

                        // if the difference is due to short grace interval, we will add the difference to the license count in use
                        var nearlyMissedLicenseCount = feature.ActiveLicenses
                            .Where(al => (executionTime.Subtract(al.LmStartTime) < GRACE_INTERVAL))
                            .Sum(al => al.NumOfLicenses);

                        if (feature.NumberOfLicensesInUse + nearlyMissedLicenseCount == sumOfUsagesInSingleFeature)
                        {
                            PluginLogger.Instance().InfoFormat("Difference of {0} licenses in use is due to short period between usage start time and sampling time (RMS BUG) updating...", nearlyMissedLicenseCount);
                            feature.NumberOfLicensesInUse += nearlyMissedLicenseCount;
                        }
                        else
                        {
                            // When neither grouping nor the grace interval explains the gap, the
                            // counts and the session list are left unchanged.
                            PluginLogger.Instance().ErrorFormat("RMS Feature: [{0}] version: [{3}] reports usage of {1} licenses but this list of usages sums up to: {2}. Can't resolve!",
                                feature.Name, feature.NumberOfLicensesInUse, sumOfUsagesInSingleFeature, feature.Version);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each "User name" line starts a new usage record, and the following property lines fill
        /// the most recent record until the users-end marker. The reported in-use count must
        /// already be parsed, because it decides whether the records are grouped.
        /// </summary>
        private List<ILicenseInUse> GetUsersList(StreamReader sr, RMSFeature feature, DateTime executionDate)
        {
            bool isTokenSharedWithID = false;
            List<ILicenseInUse> users = new List<ILicenseInUse>();
            List<RMSUsage> usageList = new List<RMSUsage>();
            string line = sr.ReadLine();
            RMSUsage currentUsage = null;
            while (line != null && !line.Contains(_licenseTypeInGetUsers))
            {
                if (line.Contains("User name"))
                {
                    currentUsage = new RMSUsage();
                    string[] lineForUserName = line.Split(':');
                    usageList.Add(currentUsage);
                    currentUsage.UserName = lineForUserName[1].Trim();
                    // One token is assumed unless a "Number of tokens used" line follows.
                    currentUsage.NumOfLicenses = 1;
                    // The grouping key follows the checkout policy: user name, host or X display
                    // name. An "ID for token sharing" line overrides any of these.
                    if (feature.CheckoutPolicy == CheckoutPolicy.User)
                        currentUsage.GroupByValue = lineForUserName[1].Trim();
                }
                else if (line.Contains("Host name"))
                {
                    string[] lineForMachineName = line.Split(':');
                    currentUsage.WorkstationName = lineForMachineName[1].Trim();
                    if (feature.CheckoutPolicy == CheckoutPolicy.Host)
                        currentUsage.GroupByValue = currentUsage.WorkstationName;
                }
                else if (line.Contains("Status"))
                {
                    // Example: "Status : Running since Thu Nov 26 17:01:29 2015" splits on colons;
                    // the words of part 1 are Running, since, Thu, Nov, 26, 17. Words 2 to 5 plus
                    // parts 2 and 3 rebuild "Thu Nov 26 17:01:29 2015".
                    string[] lineForBrokenDate = line.Split(':');

                    // checking if this license is held, if so, set it in RMSUsage 
                    if (lineForBrokenDate[1].Contains("being held"))
                    {
                        // A held license has no start time of its own, so the sampling time is
                        // used.
                        currentUsage.IsHeld = true;
                        currentUsage.StartTime = executionDate;
                    }
                    else
                    {
                        string[] date = lineForBrokenDate[1].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (lineForBrokenDate.Length < 4 || date.Length < 6)
                        {
                            // A usage with no start time is dropped whenever GroupRMSUsage is
                            // used.
                            currentUsage.StartTime = null;
                            PluginLogger.Instance().ErrorFormat("Parsing line failed because of invalid date string, will ignore information of usage for line: {0}", line);
                        }
                        else
                        {
                            string dateToGet = date[2] + " " + date[3] + " " + date[4] + " " + date[5] + ":" + lineForBrokenDate[2] + ":" + lineForBrokenDate[3];
                            currentUsage.StartTime = GetDate(dateToGet);
                        }
                    }
                }
                else if (line.Contains("Number of tokens used"))
                {
                    string[] lineForUsedQuantity = line.Split(':');
                    currentUsage.NumOfLicenses = Convert.ToInt32(lineForUsedQuantity[1].Trim());
                }
                else if (line.Contains("X display name"))
                {
                    string[] lineForPassword = line.Split(':');
                    // The X display name is stored in the Password field, which is also the
                    // grouping key under the Workstation policy.
                    currentUsage.Password = lineForPassword[1].Trim();
                    if (feature.CheckoutPolicy == CheckoutPolicy.Workstation)
                        currentUsage.GroupByValue = currentUsage.Password;
                }
                else if (line.Contains("Token shared by"))
                {
                    Match result = REG_SHARE_BY.Match(line.Trim());

                    if (result.Success)
                    {
                        string shareBy = result.Groups["shared"].Value;
                        currentUsage.TokenSharedBy = int.Parse(shareBy);
                    }
                }
                else if (line.IndexOf("ID for token sharing", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // Any sharing-ID line switches grouping for the whole feature's list to the
                    // sharing-ID mode.
                    isTokenSharedWithID = true;
                    string[] lineForSharing = line.Split(':');
                    currentUsage.GroupByValue = lineForSharing[1].Trim();
                }
                else if (line.IndexOf("Is commuter token", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    string[] lineIsCommutterInfoChunks = line.Split(':');

                    if(lineIsCommutterInfoChunks.Length == 2 && lineIsCommutterInfoChunks[1].Trim().Equals("YES", StringComparison.OrdinalIgnoreCase))
                    {
                        currentUsage.Borrowed = 1;
                    }
                }
                else if (line.IndexOf("Commuter checkout days", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    string[] lineChunks = line.Split(':');

                    if(lineChunks.Length == 2)
                    {
                        // The first word is a day count converted to seconds; for example, "5
                        // days" gives 432000.
                        string[] daysLingetimeSplitted = lineChunks[1].Trim().Split(' ');

                        if(daysLingetimeSplitted.Length >= 1)
                        {
                            try
                            {
                                string daysStr = daysLingetimeSplitted[0].Trim();

                                if(!string.IsNullOrEmpty(daysStr))
                                {
                                    int days = int.Parse(daysStr);
                                    TimeSpan ts = new TimeSpan(days, 0, 0, 0, 0);
                                    currentUsage.LingerTime = (int)ts.TotalSeconds;
                                }
                            }
                            catch(Exception ex)
                            {
                                // A day count that fails to parse is logged, and the linger time
                                // is left unchanged.
                                PluginLogger.Instance().Error($"Failed to read the linger time for output line: [{line}]", ex);
                            }
                        }
                    }
                }

                line = sr.ReadLine();
            }

            // Validate sum(data.NumOfLicenses) == NumberOfLicensesInUse
            if (feature.NumberOfLicensesInUse == usageList.Sum(u => u.NumOfLicenses))
            {
                users = usageList.Select(u => u.ToLicenseInUse()).ToList();
            }
            else
            {
                users = GroupRMSUsage(feature, usageList, isTokenSharedWithID).Select(u => u.ToLicenseInUse()).ToList();
            }

            // Every usage copies the feature's license type and version as they stand once the
            // user list is read.
            users.ForEach(inUse =>
            {
                inUse.LicenseType = feature.LicenseType;
                inUse.LicenseVersion = feature.Version;
            });

            return users;
        }

        /// <summary>
        /// Reduces duplicate session records. Records without a start time are always dropped, and
        /// records with a start time but no grouping key are appended unchanged. On an exception
        /// the error is logged and whatever was collected so far is returned.
        /// </summary>
        private List<RMSUsage> GroupRMSUsage(RMSFeature feature, List<RMSUsage> usageList, bool sharedWithID)
        {
            List<RMSUsage> finalUsageList = new List<RMSUsage>();
            try
            {
                // Group the usages by GroupByValue and get distinct sessions for each group
                if (sharedWithID)
                {
                    // Each sharing ID forms its own group, which GetDistinctSessionsForSharing
                    // reduces to the sessions that hold real tokens.
                    var grouped = usageList
                        .Where(u => u.StartTime != null && u.GroupByValue != null)
                        .GroupBy(u => u.GroupByValue);
                    if (grouped != null)
                    {
                        foreach (var g in grouped)
                        {
                            List<RMSUsage> distinctSessions = GetDistinctSessionsForSharing(g.ToList());
                            finalUsageList = finalUsageList.Concat(distinctSessions).ToList();
                        }
                    }
                }
                else // Group the usages by GroupByValue(username, host, display) and StartTime
                {
                    // Records that agree on key, start time and token count collapse to one; for
                    // example, two one-token records of the same user started at the same second
                    // leave one.
                    var grouped = usageList
                        .Where(u => u.StartTime != null && u.GroupByValue != null)
                        .GroupBy(u => new { u.GroupByValue, u.StartTime, u.NumOfLicenses });
                    if (grouped != null)
                    {
                        var data = grouped
                            .ToDictionary(g => g.Key, g => g.OrderBy(u => u.StartTime).Take(1));

                        finalUsageList = finalUsageList.Concat(data.SelectMany(d => d.Value)).ToList();
                    }
                }

                // Add to finalUsageList the usages with a start time and GroupByValue of null
                finalUsageList = finalUsageList.Concat(usageList.Where(u => u.StartTime != null && u.GroupByValue == null)).ToList();
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(ex.Message);
            }
            return finalUsageList;
        }

        /// <summary>
        /// Repeatedly keeps the session with the lowest TokenSharedBy, taking the earliest start on
        /// ties. It then drops that session plus TokenSharedBy further ones. For example, five
        /// sessions each shared by 2 keep one, leave two, and keep one more. The input must be
        /// non-empty, which groups from GroupBy always are.
        /// </summary>
        private List<RMSUsage> GetDistinctSessionsForSharing(List<RMSUsage> usagesWithSameTokenSharing)
        {
            List<RMSUsage> distinctSessions = new List<RMSUsage>();
            do
            {
                // Order the sessions by TokenSharedBy and then by StartTime to get the session with the lowest TokenSharedBy
                var orderedSameSessions = usagesWithSameTokenSharing
                    .OrderBy(u => u.TokenSharedBy)
                    .ThenBy(u => u.StartTime).ToList();
                var firstSession = orderedSameSessions.First();
                distinctSessions.Add(firstSession);
                usagesWithSameTokenSharing = orderedSameSessions.Skip(firstSession.TokenSharedBy + 1).ToList();
            } while (usagesWithSameTokenSharing.Count > 0);
            return distinctSessions;
        }

        /// <summary>
        /// Convert a date string to DateTime
        /// </summary>
        /// <param name="startDate">String of the date e.g.: Thu Nov 26 17:01:29 2015</param>
        /// <returns>return date as DateTime</returns>
        private DateTime GetDate(string startDate)
        {
            // TryParseExact overwrites this value through its out parameter in both branches, so a
            // failed parse leaves DateTime.MinValue before the conversion.
            DateTime result = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

            // RMS might format date value using an unexpected format
            // e.g: multiple sequential empty chars instead of a single space char
            // Splitting and joining gets rid of extra empty chars
            startDate = string.Join(" ", startDate.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            
            // The third word is the day of the month. One digit, as in "Thu Nov 5", needs the "d"
            // format; two digits need "dd".
            string day = startDate.Trim().Split(' ')[2].Trim();

            // The invariant culture supplies the English day and month abbreviations the report
            // uses.
            CultureInfo enUS = CultureInfo.InvariantCulture;

            try
            {
                if (day.Length > 1)
                {
                    DateTime.TryParseExact(startDate.Trim(), "ddd MMM dd HH:mm:ss yyyy", enUS, DateTimeStyles.None, out result);
                }
                else
                {
                    DateTime.TryParseExact(startDate.Trim(), "ddd MMM d HH:mm:ss yyyy", enUS, DateTimeStyles.None, out result);
                }

                // The parsed value has no kind, so it is taken as time in the configured zone and
                // shifted to UTC.
                result = TimeZoneInfo.ConvertTimeToUtc(result, _timeZone);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("can't convert the string" + startDate.Trim() + "to DateTime", ex);
            }
            return result;
        }

        /// <summary>
        /// Starts as Down and is decided by the first line matching the status pattern: Up if the
        /// text contains "running" in any case, otherwise Warning. Because the read happens before
        /// the flag is checked, one more line is consumed after the match.
        /// </summary>
        internal LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            var result = LicenseManagerStatus.Down;
            var isStatusAnalyzed = false;

            if (statusOutput.OutputStream != null)
            {
                string line;
                while ((line = statusOutput.OutputStream.ReadLine()) != null && isStatusAnalyzed == false)
                {
                    var match = REG_STATUS.Match(line.Trim());

                    if (match.Success)
                    {
                        PluginLogger.Instance().DebugFormat("Found status line: {0}", line);

                        if (match.Groups["status"].Value.IndexOf("running", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            result = LicenseManagerStatus.Up;
                        }
                        else //status got returned but didn't contain 'running'
                        {
                            result = LicenseManagerStatus.Warning;
                        }
                        isStatusAnalyzed = true;
                    }
                }
            }
            else
            {
                // A null stream leaves the result as Down and only logs the server and port.
                PluginLogger.Instance().ErrorFormat("Empty status output for RMS host: {0} port: {1}", lmNode.ServerName, lmNode.Port);
            }

            return result;
        }

        /// <summary>
        /// Stores the time zone and vendor for this call and hands each non-empty log line, split
        /// on runs of whitespace, to one RMSLogAnalyzer.
        /// </summary>
        internal IList<ILogAction> AnalyzeLogActions(string[] logActionData, ILicenseManagerConfig config)
        {
            IList<ILogAction> result = new List<ILogAction>();

            _timeZone = config.Timezone;
            _vendorName = string.IsNullOrEmpty(config.BaseServer.VendorName) ? "Unknown" : config.BaseServer.VendorName;


            RMSLogAnalyzer analyzer = new RMSLogAnalyzer(_timeZone, _vendorName);

            PluginLogger.Instance().DebugFormat("Start parsing log data. there are {0} lines in data ", logActionData.Count());

            foreach (var line in logActionData)
            {
                if (line != string.Empty)
                {
                    string[] splittedLine = Regex.Split(line, @"\s+");
                    // Only lines with more than 10 tokens are analyzed. Leading whitespace yields
                    // an empty first token, which counts toward this limit.
                    if (splittedLine.Length > 10)
                    {
                        PluginLogger.Instance().DebugFormat("A new log line has been detected, parsing line {0}", line);

                        ILogAction currentAction = analyzer.Analyze(splittedLine);
                        result.Add(currentAction);
                    }
                    else
                    {
                        PluginLogger.Instance().DebugFormat("Log line is shorter then axpected. {0}", line);
                    }
                }
            }

            return result;
        }
    }
}
