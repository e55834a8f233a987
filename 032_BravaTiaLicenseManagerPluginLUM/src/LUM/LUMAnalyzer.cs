/*
 * Parses a license server's text status report, read from a StreamReader, into an analysis of
 * features with their active users and their expiration entries. Analyze walks the stream line by
 * line and passes the same reader to GetFeature, which passes it on to GetUsers, so each helper
 * consumes the lines of its own block and hands control back at the block's end. A product-list
 * header makes ReadLicenseInformation consume the rest of the stream, and its issued licenses are
 * then joined by name and version to the features already collected. FixQuantitiesByExpirations
 * finally lowers feature totals by expired quantities, and all number parsing shares one static
 * culture with LUMEvent.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using System.IO;
using System.Text.RegularExpressions;
namespace BravaTia.LicenseManager.Plugin.LUM.LUM
{
    /// <summary>
    /// Instances keep the time zone used for date conversion and for "today", plus the regex
    /// objects for user and node lines; the culture used for numbers is static and so is shared by
    /// every caller.
    /// </summary>
    public class LUMAnalyzer
    {
        /// <summary>
        /// Culture tried first by ConvertNumberTo_Int. Because it is static, the constructor and
        /// any successful fallback parse both replace it for every analyzer and for LUMEvent, and
        /// the latest value is used by all later calls.
        /// </summary>
        private static CultureInfo _provider = CultureInfo.InvariantCulture;
        private TimeZoneInfo _timezone;

        /// <summary>
        /// Group 1 takes the text after "User:" with its two leading spaces, and group 2 takes the
        /// token just before " License(s)". For "User:  abc 1 License(s)" the groups are "  abc"
        /// (trimmed to "abc") and "1".
        /// </summary>
        private const string _userRegex = @"User:(  [\S+]?.*) (\S+) License\(s\)";
        /// <summary>
        /// Group 1 is the node name between "Node:" and " Serial Number: ", and group 2 is the
        /// serial. GetUsers reads only group 1.
        /// </summary>
        private const string _nodeSerialRegex = @"Node:(  [\S+]?.*) Serial Number: ([\S+]?.*)";
        Regex REG_USER_IN_USAGE = new Regex(_userRegex);
        Regex REG_NODE_SERIAL = new Regex(_nodeSerialRegex);
        private LUMTools _lumTools = new LUMTools();

        /// <summary>
        /// The provider is written to the static field, so constructing a second analyzer changes
        /// the culture that the first one uses.
        /// </summary>
        public LUMAnalyzer(CultureInfo provider, TimeZoneInfo timezone)
        {
            _timezone = timezone;
            _provider = provider;
        }

        /// <summary>
        /// Tries the shared culture, then CultureInfo.CurrentCulture, then each installed Win32
        /// culture in turn. The first culture that parses is stored as the shared culture, so later
        /// numbers in the same format parse on the first attempt. AllowDecimalPoint accepts "50.0"
        /// as 50 but rejects a non-zero fraction such as "50.5". When nothing parses, or an
        /// exception is thrown, the failure is logged and 0 is returned, so callers cannot tell a
        /// real 0 from unparsable text.
        /// </summary>
        internal static int ConvertNumberTo_Int(string num)
        {
            var retValue = 0;
            try
            {
                int toRetValue;
                if (Int32.TryParse(num, NumberStyles.AllowDecimalPoint, _provider, out toRetValue))
                {
                    retValue = toRetValue;
                }
                else if (Int32.TryParse(num, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out toRetValue))
                {
                    _provider = CultureInfo.CurrentCulture;
                    retValue = toRetValue;
                }
                else
                {
                    bool found = false;
                    PluginLogger.Instance().Info(string.Format("Can't parse number: {0}. Trying to locate another culture info", num));
                    var start = DateTime.Now;
                    // Only this fallback scan trims the input; the two earlier attempts use the
                    // string as given. The scan can take a while, which is why its duration is
                    // logged below.
                    foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures))
                    {
                        if (Int32.TryParse(num.Trim(), NumberStyles.AllowDecimalPoint, cultureInfo, out toRetValue))
                        {
                            _provider = cultureInfo;
                            retValue = toRetValue;
                            PluginLogger.Instance().Info(string.Format("Found matching CultureInfo {0} for num: {1}. Result int is: {2}", cultureInfo.Name, num, toRetValue.ToString()));
                            found = true;
                            break;
                        }
                    }
                    var duration = DateTime.Now.Subtract(start);
                    PluginLogger.Instance().Debug(string.Format("Total CultureInfo check time: {0}", duration.ToString()));
                    if (!found)
                    {
                        PluginLogger.Instance().Error(string.Format("Can't convert String: {0} to integer", num));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Can't convert String: {0} to Int", num), ex);
            }
            return retValue;
        }

        public ILicenseManagerAnalysis Analyze(StreamReader sr)
        {
            // The header starts as Ok and is downgraded to Unknown only by an explicit no-servers
            // line or by finding no features.
            ILicenseManagerAnalysis output = new LicenseManagerAnalysis { Features = new List<ILicenseManagerFeature>() };
            output.Header = new LicenseManagerHeader
            {
                RequestTimeUtc = null,
                Status = LicenseManagerStatus.Ok,
                StatusDescription = new Execute.OutputState { Key = OutputStateKey.ok }
            };
            for (var line = sr.ReadLine(); line != null; line = sr.ReadLine())
            {
                // GetFeature reads further lines from the same reader, so after it returns this
                // loop continues from the line that follows that feature's block.
                if (line.Contains("Vendor Name:"))
                {
                    try
                    {
                        var feature = GetFeature(sr, line);
                        // Features with the same name and version are merged instead of added
                        // twice, so SingleOrDefault sees at most one match. Their user lists are
                        // concatenated, and every other value read from the later block is
                        // dropped.
                        var existing =
                            output.Features.Cast<ILicenseManagerFeature>().Where(
                                f => f.Name == feature.Name && f.Version == feature.Version).SingleOrDefault();
                        if (existing == null)
                        {
                            output.Features.Add(feature);
                        }
                        else
                        {
                            //Merging license usage
                            if (feature.ActiveLicenses != null && feature.ActiveLicenses.Count > 0)
                            {
                                if (existing.ActiveLicenses == null)
                                {
                                    existing.ActiveLicenses = feature.ActiveLicenses;
                                }
                                else
                                {
                                    existing.ActiveLicenses = existing.ActiveLicenses.Concat(feature.ActiveLicenses).ToList();
                                }
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // A failing block is logged and skipped. The reader stays wherever the
                        // failure left it, and scanning resumes from there.
                        PluginLogger.Instance().Error(string.Format("Can't add the feature: {0}", line), ex);
                    }
                }
                else if (line.Contains("There are no active license servers"))
                {
                    output.Header.Status = LicenseManagerStatus.Unknown;
                    output.Header.StatusDescription.Key = OutputStateKey.unknown;
                    output.Header.StatusDescription.Message = line;
                    PluginLogger.Instance().Error(string.Format("Error reading LUM server. Error: {0}", line));
                }
                else if (line.Contains("P r o d u c t s"))
                {
                   // ReadLicenseInformation reads until the stream ends, so this branch is the
                   // last one taken. Only features collected before the product list receive
                   // expiration entries.
                   List<LUMLicense> licensesInfo = ReadLicenseInformation(sr);
                    foreach (var licOutputFeature in output.Features)
                    {
                        var issuedLicenses = licensesInfo.Where(l => l.FeatureName == licOutputFeature.Name && l.Version == licOutputFeature.Version).ToList();
                        if (issuedLicenses != null && issuedLicenses.Count > 0)
                        {
                            //update existing licenses 
                            if (licOutputFeature.ExpirationDates == null)
                            {
                                licOutputFeature.ExpirationDates = new List<IExpirationDate>();
                            }

                            foreach (var issuedLicense in issuedLicenses)
                            {
                                var newExp = new FeatureExpirationDate
                                {
                                    ExpirationDate = issuedLicense.ExpirationDate,
                                    Quantity = issuedLicense.Quantity,
                                    IssuingDate = issuedLicense.IssuingDate,
                                    VendorInfo = issuedLicense.VendorInfo
                                };

                                // Entries that the comparer judges equal are combined rather than
                                // listed twice. A quantity of -99 on either side is kept as -99;
                                // otherwise the quantities add, so 5 and 3 give 8.
                                var key = new FeatureExpirationKeyComparer();
                                //Expirations are sometimes repeated. This is the iflexlmutil problem in reporting feature lines (it repeats them)
                                if (licOutputFeature.ExpirationDates.Contains(newExp, key))
                                {
                                    var currentExp = licOutputFeature.ExpirationDates.Where(ex => key.Equals(ex, newExp)).Single();
                                    if (currentExp.Quantity == -99 || newExp.Quantity == -99)
                                    {
                                        currentExp.Quantity = -99;
                                    }
                                    else
                                    {
                                        currentExp.Quantity = currentExp.Quantity + newExp.Quantity;
                                    }
                                }
                                else
                                {
                                    licOutputFeature.ExpirationDates.Add(newExp);
                                }
                            }
                        }
                    }
                }
            }
            // A report that yields no feature and no explicit error is still reported as Unknown.
            if (output.Header.Status == LicenseManagerStatus.Ok && output.Features.Count == 0)
            {
                output.Header.Status = LicenseManagerStatus.Unknown;
                output.Header.StatusDescription.Key = OutputStateKey.unknown;
                output.Header.StatusDescription.Message = "No features found";
                PluginLogger.Instance().Error(string.Format("Error reading LUM server. No features found"));
            }

            // Runs after all expiration entries are merged, because it compares their sum with
            // each feature's total.
            FixQuantitiesByExpirations(output);

            return output;
        }

        /// <summary>
        /// Features are processed in parallel. Each iteration reads and writes only its own
        /// feature, and the time zone is only read.
        /// </summary>
        private void FixQuantitiesByExpirations(ILicenseManagerAnalysis analysis)
        {
            if (analysis != null && analysis.Features != null)
            {
                Parallel.ForEach(analysis.Features, feature =>
                {
                    if (feature.ExpirationDates != null)
                    {
                        // Totals are recalculated only when the expiration quantities add up
                        // exactly to the feature quantity. Example: quantity 10 with entries 6
                        // (expired yesterday) and 4 (no date) sums to 10, the unexpired sum is 4,
                        // and the quantity becomes 4. Entries that sum to 12 instead leave 10
                        // untouched and log a warning.
                        var sum = feature.ExpirationDates.Sum(exp => exp.Quantity);
                        //At this point expirations sometimes double. Windows workshop app. does contain repeated license info (block count)
                        if (sum == feature.Quantity)
                        {
                            // "Today" is the current date in the configured time zone, and an
                            // entry that expires on that date still counts.
                            var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timezone).Date;
                            // A null ExpirationDate never expires, so those quantities are
                            // kept in the new total.
                            sum = feature.ExpirationDates.Where(exp => exp.ExpirationDate == null || exp.ExpirationDate >= today).Sum(exp => exp.Quantity);
                            // The quantity is only ever lowered here, never raised.
                            if (sum < feature.Quantity)
                            {

                                PluginLogger.Instance().InfoFormat("Updating feature: {0} quantity. Original quantity is: {1} but some licenses expired. New quantity: {2}", feature.Name, feature.Quantity, sum);
                                feature.Quantity = sum;
                            }

                        }
                        else
                        {
                            PluginLogger.Instance().WarnFormat("Can't recalculate totals for feature: {0} since total expirations [{1}] don't match feature quantity [{2}]. Leaving quantity as is", feature.Name, sum, feature.Quantity);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Called right after the "--- User Information ---" line. Reads one usage record per
        /// "User:" line until the separator line of '=' characters or the end-of-report marker. If
        /// the stream ends first, the null line makes Contains throw, and the exception goes to the
        /// caller.
        /// </summary>
        private List<ILicenseInUse> GetUsers(StreamReader usersSR)
        {
            string usersline = usersSR.ReadLine();
            List<ILicenseInUse> licInUseList = new List<ILicenseInUse>();
            // The first line read is already checked here, so an empty user section yields an
            // empty list.
            while (usersline != "===========================================================================")
            {
                //new section starts
                if (usersline.Contains("=== End of Product Status Report ==="))
                {
                    break;
                }
                if (usersline.Contains(@"User:"))
                {
                    PluginLogger.Instance().Info(string.Format("LUM User: {0}", usersline));

                    ILicenseInUse licInUse = new LicenseUsage();
                    licInUse.Password = "";

                    // If the regex fails, the user and count stay unset and the record is still
                    // added to the list.
                    var userMatch = REG_USER_IN_USAGE.Match(usersline);
                    if (userMatch.Success)
                    {
                        licInUse.LicenseUser = new User(userMatch.Groups[1].Value.Trim());
                        try
                        {
                            // A count that does not parse becomes 0.
                            licInUse.NumOfLicenses = ConvertNumberTo_Int(userMatch.Groups[2].Value.Trim());
                        }
                        catch (Exception ex)
                        {
                            PluginLogger.Instance().Error("can't convert the string " +
                                                          userMatch.Groups[2].Value.Trim() + " to integer", ex);

                        }
                    }
                    else
                    {
                        PluginLogger.Instance().Warn(
                            string.Format(
                                "User regex: {0} could not match user line: {1}. user name will stay empty and numOfLicenses will be 0.",
                                _userRegex, usersline));
                    }


                    // Detail lines of one user are read until the next "User:" line or a
                    // terminator. That stopping line is not consumed, so the outer loop sees it
                    // next.
                    usersline = usersSR.ReadLine();

                    while (!usersline.Contains(@"User:") &&
                           !usersline.Contains("=== End of Product Status Report ===") &&
                           usersline != "===========================================================================")
                    {
                        if (usersline.Contains(@"In-Use Since:")) //LM Start Time
                        {
                            // Runs of spaces are collapsed before splitting on ':'. Parts 2 to 4
                            // are joined back together because the time text itself contains
                            // colons, and a line with fewer than five parts throws.
                            usersline = Regex.Replace(usersline, @"\s{2,}", " ");
                            usersline = usersline.Trim();
                            var parts = usersline.Split(':');
                            var startTimeStr = parts[2] + ":" + parts[3] + ":" + parts[4];
                            licInUse.LmStartTime = _lumTools.ConvertTimeTo_UTC(startTimeStr, _timezone);
                        }
                        else if (usersline.Contains(@"Node:"))
                        {
                            var match = REG_NODE_SERIAL.Match(usersline);
                            if (match.Success)
                            {
                                // The serial number in group 2 is not stored.
                                licInUse.WorkstationName = match.Groups[1].Value.Trim();
                            }
                            else
                            {
                                PluginLogger.Instance().Warn(
                                    string.Format(
                                        "Node\\Serial regex: {0} could not match node line: {1}. workstation and serial number will stay empty ",
                                        _nodeSerialRegex, usersline));
                                licInUse.WorkstationName = "";
                            }
                        }
                        else
                        {
                            // A reservation end marks the usage as borrowed and sets LingerTime to
                            // the seconds from LmStartTime to the reservation end. It therefore
                            // relies on the In-Use Since line having been read earlier in the same
                            // record.
                            var endReservationIndex = usersline.IndexOf("End Reservation:");
                            if (endReservationIndex > -1)
                            {
                                licInUse.Borrowed = 1;
                                var endTimeStr = usersline.Substring(endReservationIndex + "End Reservation:".Length).Trim();
                                var reservationEndTimeUTC = _lumTools.ConvertTimeTo_UTC(endTimeStr, _timezone);
                                licInUse.LingerTime = Convert.ToInt32(reservationEndTimeUTC.Subtract(licInUse.LmStartTime).TotalSeconds);
                            }
                        }
                        usersline = usersSR.ReadLine();
                    }

                    PluginLogger.Instance().Info(
                        string.Format("User: {0}  Num of Licenses: {1}  Start Date: {2}", licInUse.LicenseUser.UserName,
                            licInUse.NumOfLicenses, licInUse.LmStartTime.ToString("G")));
                    licInUseList.Add(licInUse);
                }
                else
                {
                    // Lines outside a user record are skipped.
                    usersline = usersSR.ReadLine();
                }
            }
            return licInUseList;
        }

        /// <summary>
        /// Starts on the "Vendor Name:" line already read by Analyze and reads the rest of one
        /// product block from the same reader. Reading stops after the user section, at the
        /// separator line, or on the line after the end-of-report marker.
        /// </summary>
        private ILicenseManagerFeature GetFeature(StreamReader featureSR, string vendorLine)
        {
            string featureLine = vendorLine;
            ILicenseManagerFeature lic = new LicenseManagerFeature();

            var featureArr = featureLine.Split(':');
            // Only the text between the first and second colon becomes the vendor.
            lic.Vendor = featureArr[1].Trim();

            while (featureLine != "===========================================================================")
            {
                if (featureLine.Contains("=== End of Product Status Report ==="))
                {
                    break;
                }

                featureLine = featureSR.ReadLine();

                if (featureLine.Contains("Product Name:"))
                {
                    string[] featNameArr = featureLine.Split(':');
                    lic.Name = featNameArr[1].Trim();
                }
                else if (featureLine.Contains("Product Version:"))
                {
                    string[] featVersionArr = featureLine.Split(':');
                    lic.Version = featVersionArr[1].Trim();
                }
                else if (featureLine.Contains("License Type:"))
                {
                    // Any "License Type:" line sets NORMAL, whatever its value.
                    lic.LicenseType = LicenseTypes.NORMAL;
                }
                else if (featureLine == "") //empty line - ignore
                {
                    continue;
                }
                else if (featureLine.Contains("--- User Information ---"))
                {
                    // Type and version are copied to each user record, so those lines must come
                    // before the user section. ToList builds a new list, but its elements are the
                    // same records, so the updates reach lic.ActiveLicenses.
                    lic.ActiveLicenses = GetUsers(featureSR);
                    if (lic.ActiveLicenses == null || lic.ActiveLicenses.Count <= 0)
                    {
                        break;
                    }
                    lic.ActiveLicenses.ToList().ForEach(u =>
                      {
                          u.LicenseType = lic.LicenseType;
                          u.LicenseVersion = lic.Version;
                      });
                    break;
                }
                else if (featureLine.Trim() != "")
                {
                    featureLine = Regex.Replace(featureLine, @"\s{2,}", " ");
                    featureLine = featureLine.Trim();

                    if (!featureLine.Contains("--------") && !featureLine.Contains("Concurrent Offline") &&
                        !featureLine.Contains("OffLine Concurrent") && !featureLine.Contains("Licenses In-Use") &&
                        !featureLine.Contains("==="))
                    {
                        var featDetails = featureLine.Split(' ');
                        try
                        {
                            if (featDetails.Length > 1)
                            {
                                lic.Quantity = ConvertNumberTo_Int(featDetails[0]);
                                // With exactly two tokens, index 2 throws after Quantity has
                                // already been set. The catch logs it, and the in-use count keeps
                                // its previous value.
                                lic.NumberOfLicensesInUse = ConvertNumberTo_Int(featDetails[1]) + ConvertNumberTo_Int(featDetails[2]);
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginLogger.Instance().Error("can't convert the string " + featDetails[0].Trim() + " and " + featDetails[1].Trim() + " to numbers", ex);
                        }
                    }
                }
            }
            PluginLogger.Instance().Info(string.Format("LUM Feature: {0}  Vendor: {1}   Total: {2}", lic.Name, lic.Vendor, lic.Quantity));

            return lic;
        }

        /// <summary>
        /// Reads to the end of the stream, collecting every license entry of every vendor block. A
        /// failing block is logged, and scanning resumes from the reader's current position.
        /// </summary>
        private List<LUMLicense> ReadLicenseInformation(StreamReader sr)
        {
            List<LUMLicense> licenses = new List<LUMLicense>();
            for (var line = sr.ReadLine(); line != null; line = sr.ReadLine())
            {
                if (line.Contains("Vendor Name:"))
                {
                    try
                    {
                        licenses.AddRange(GetFeatureInfo(sr, line));
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Instance().Error(string.Format("Can't read feature details: {0}", line), ex);
                    }
                }
            }
            return licenses;
        }

        /// <summary>
        /// Works as a small state machine over one vendor block. Product name and version are
        /// remembered until replaced, a "License Information" header starts a new license, and a
        /// "Start Date:" line completes it and adds it to the result. Several license headers yield
        /// one entry each, and a license with no "Start Date:" line is never added.
        /// </summary>
        private List<LUMLicense> GetFeatureInfo(StreamReader sr, string vendorLine)
        {
            List<LUMLicense> licenses = new List<LUMLicense>();
            string featureLine = vendorLine;
            var featureArr = featureLine.Split(':');
            string vendor = featureArr[1].Trim();
            string featName = null;
            string featVersion = null;
            LUMLicense newLicense = null;
            bool wasApproached = false;
            // Stops at the separator line or on the line after "=== End of Product List ===". If
            // the stream ends first, the null line throws and the caller logs it.
            while (featureLine != "===========================================================================")
            {
                if (featureLine.Contains("=== End of Product List ==="))
                {
                    break;
                }

                featureLine = sr.ReadLine();

                if (featureLine == "") //empty line - ignore
                {
                    continue;
                }

                if (featureLine.Contains("Product Name:"))
                {
                    string[] featNameArr = featureLine.Split(':');
                    featName = featNameArr[1].Trim();
                }
                else if (featureLine.Contains("Product Version:"))
                {
                    string[] featVersionArr = featureLine.Split(':');
                    featVersion = featVersionArr[1].Trim();
                }
                else if (featureLine.Contains("----------- License Information -----------"))
                {
                    // The flag makes the very next non-empty line the quantity row, whose first
                    // whitespace-separated token is read as the quantity.
                    wasApproached = true;
                    newLicense = new LUMLicense();
                    newLicense.FeatureName = featName;
                    newLicense.Vendor = vendor;
                    newLicense.Version = featVersion;
                }
                else if (wasApproached)
                {
                    // Convert.ToInt32 accepts only integer text; anything else throws, and the
                    // caller's catch drops the whole block.
                    newLicense.Quantity = Convert.ToInt32(featureLine.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0].Trim());
                    wasApproached = false;
                }
                else if (featureLine.Contains("Annotation:    "))
                {
                    var annotation = featureLine.Substring("Annotation:    ".Length);
                    newLicense.VendorInfo = annotation.Trim();
                }
                else if (featureLine.Contains(@"Start Date:"))
                {
                    // The start date is the text between "Start Date:" and "Exp. Date:", and the
                    // expiration date is everything after "Exp. Date:". Both markers must be on
                    // this line, in that order, or Substring throws.
                    var startDateIndexOf = featureLine.IndexOf("Start Date:") + "Start Date:".Length;
                    var expDateIndexOf = featureLine.IndexOf("Exp. Date:");
                    var substringStart = featureLine.Substring(startDateIndexOf, expDateIndexOf - startDateIndexOf).Trim();
                    var start = _lumTools.ConvertTimeTo_UTC(substringStart, _timezone);
                    // A conversion result equal to SqlDateTime.MinValue is stored as null.
                    // FixQuantitiesByExpirations treats a null expiration as never expiring.
                    if (start == SqlDateTime.MinValue)
                    {
                        newLicense.IssuingDate = null;
                    }
                    else
                    {
                        newLicense.IssuingDate = start;
                    }

                    expDateIndexOf += "Exp. Date:".Length;

                    var endStr = featureLine.Substring(expDateIndexOf).Trim();
                    var end = _lumTools.ConvertTimeTo_UTC(endStr, _timezone);
                    if (end == SqlDateTime.MinValue)
                    {
                        newLicense.ExpirationDate = null;
                    }
                    else
                    {
                        newLicense.ExpirationDate = end;
                    }

                    PluginLogger.Instance().Info(string.Format(
                        "LUM Feature Info: {0}  Vendor: {1}   Total: {2}   Issuing Date: {3}    Expiration Date: {4}",
                        newLicense.FeatureName, newLicense.Vendor, newLicense.Quantity,
                        newLicense.IssuingDate == null ? "" : newLicense.IssuingDate.Value.ToString("G"),
                        newLicense.ExpirationDate == null ? "" : newLicense.ExpirationDate.Value.ToString("G")));
                    licenses.Add(newLicense);
                }

            }
            return licenses;
        }
    }
}
