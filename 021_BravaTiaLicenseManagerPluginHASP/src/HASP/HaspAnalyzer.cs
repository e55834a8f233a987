/*
 * Turns a HASP license server status response into a license-manager analysis. Analyze
 * deserializes the stream into device, product, feature and session parts and keeps only devices
 * whose hostname matches the queried server. For each matching device, HandleFeatures selects that
 * key's usable features and derives names, counts and expiration dates. It then calls
 * HandleSessions, which merges a synthetic borrowed entry from HandleBorrow with the parsed
 * sessions and keeps one entry per group, chosen by the feature's counting mode.
 * GroupToLicensePools then merges features that share name, vendor, key and license type. Analyze
 * stores the LicenseOutput in an instance field that HandleBorrow later reads, so concurrent
 * Analyze calls on one instance share that field.
 */
using log4net.Core;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Feature = BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities.Feature;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP
{
    public class HaspAnalyzer
    {
        /// <summary>
        /// Formats tried for a session's login time, in variants with and without a trailing year;
        /// the year-bearing ones are what the fallback parse in HandleSessions relies on.
        /// </summary>
        internal static readonly string[] DateFormats = new string[]
        {
                                                "ddd MMM d, HH:mm:ss",
                                                "ddd MMM dd, HH:mm:ss",
                                                "ddd MMM d, HH:mm:ss yyyy",
                                                "ddd MMM dd, HH:mm:ss yyyy"};
        /// <summary>
        /// Seconds in one day (86400), multiplied by the max detach days to give LingerTime in
        /// seconds, e.g. 7 days gives 604800.
        /// </summary>
        private static int Sec2Days = 60 * 60 * 24;
        /// <summary>
        /// Set at the start of each Analyze call; HandleBorrow reads its ExecutionTime as the start
        /// time of borrowed entries.
        /// </summary>
        LicenseOutput _licenseOutput;

        /// <summary>
        /// Any exception is logged and the analysis built so far is returned, so the header keeps
        /// whatever status was set before the failure, or its default if none was.
        /// </summary>
        internal ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timeZone, string serverHost)
        {

            PluginLogger.Instance().Info($"Analyze HASP message from server {serverHost}");
            ILicenseManagerAnalysis lma = new LicenseManagerAnalysis();

            try
            {
                // Must be assigned before HandleFeatures runs, because HandleBorrow reads
                // ExecutionTime from this field.
                _licenseOutput = licenseOutput;
                StreamReader outputStream = licenseOutput.OutputStream;

                StatusResponseMessage statusResponseMessage = new JSON.ResponseMessages.StatusResponseMessage();
                statusResponseMessage.Deserialize(outputStream);

                DeviceResponseMessage deviceResponse = statusResponseMessage.DeviceResponse;
                ProductResponseMessage productResponse = statusResponseMessage.ProductResponse;
                FeatureResponseMessage featureResponse = statusResponseMessage.FeatureResponse;
                SessionResponseMessage sessionResponse = statusResponseMessage.SessionResponse;
                lma.Header.RequestTimeUtc = null;
                // Starts empty so that the pools of each matching device can be appended in turn.
                lma.Features = new List<ILicenseManagerFeature>();
                // A missing device section or a missing devices list both lead to the Error status
                // below.
                if (deviceResponse != null && deviceResponse.devices != null)
                {
                    PluginLogger.Instance().InfoFormat("Got response from HASP server [{0}]", serverHost);
                    bool deviceFound = false;
                    foreach (Device device in deviceResponse.devices)
                    {
                        // A response may list keys attached to several hosts; only devices
                        // belonging to the queried server are analyzed.
                        if (!VerifyDeviceHostname(device.hostnam, serverHost))
                        {
                            continue;
                        }

                        deviceFound = true;
                        if (featureResponse != null && featureResponse.features != null)
                        {
                            var handledLicensePools = HandleFeatures(timeZone, serverHost, featureResponse, sessionResponse, device, productResponse);

                            // Grouping runs only over the current device's features, and the
                            // result is appended to the pools collected from earlier matching
                            // devices.
                            lma.Features = lma.Features.Concat(GroupToLicensePools(handledLicensePools)).ToList(); //to add licensePools that are already in
                            if (handledLicensePools.Count == 0)
                            {
                                PluginLogger.Instance().Info($"Features were not found for Hasp key [{device.haspid}] on server [{serverHost}]");
                            }

                        }
                        else
                        {
                            PluginLogger.Instance().Info($"Feature response is null or no features at all for Hasp key [{device.haspid}] on server [{serverHost}]");
                        }

                        // Set for every matching device, even one that yielded no features, so one
                        // matching device is enough for an Ok status.
                        lma.Header.Status = LicenseManagerStatus.Ok;
                        lma.Header.StatusDescription = new OutputState
                        {
                            Key = OutputStateKey.OK,
                            Message = "ok"
                        };
                    }

                    // Reached only when no device matched; the message lists every reported
                    // hostname, e.g. "[hostA,hostB]".
                    if (!deviceFound)
                    {
                        string currentDevices = string.Format("[{0}]", string.Join(",",deviceResponse.devices.Select(d => d.hostnam).ToList()));
                        string statusMessageFormat = string.Format("Hasp Device with hostname [{{0}}] is not found. Check BravaTia server configuration. available devices are:{{1}}",serverHost);
                        string statusMessage = string.Format(statusMessageFormat,serverHost,currentDevices);

                        lma.Header.Status = LicenseManagerStatus.Error;
                        lma.Header.StatusDescription = new OutputState
                        {
                            Key = OutputStateKey.OK,
                            Message = statusMessage
                        };
                        PluginLogger.Instance().Error(statusMessage);
                    }
                }
                else
                {
                    string statusMessageFormat = string.Format("Response from HASP Server [{0}] is empty or no keys attached. ", serverHost);
                    lma.Header.Status = LicenseManagerStatus.Error;
                    PluginLogger.Instance().Info($"Response from HASP Server [{serverHost}] is null or no keys attached. ");
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error($"Error analyzing HASP , server {serverHost}", ex);
            }

            return lma;
        }

        /// <summary>
        /// Matches when the names are equal ignoring case, or when the server host starts with the
        /// device hostname plus a dot, so device "lic01" matches "lic01.corp.local" but not
        /// "lic012". A null device hostname never matches.
        /// </summary>
        private bool VerifyDeviceHostname(string deviceHostname, string serverHost)
        {
            if (deviceHostname == null)
            {
                PluginLogger.Instance().Error("device.hostnam is null");
                return false;
            }
            // Hosts prefixed with "jalderen_test_" have the prefix removed before the comparison.
            if (serverHost.StartsWith("jalderen_test_", StringComparison.OrdinalIgnoreCase))
            {
                serverHost = serverHost.Substring("jalderen_test_".Length);
                PluginLogger.Instance().DebugFormat("jalderen_test file. Server name will be: [{0}]", serverHost);
            }

            PluginLogger.Instance().DebugFormat("Checking device: [{0}]", deviceHostname);
            bool currentDeviceFound = serverHost.StartsWith(deviceHostname + ".", StringComparison.OrdinalIgnoreCase) ||
                                      deviceHostname.Equals(serverHost, StringComparison.OrdinalIgnoreCase);
            PluginLogger.Instance().DebugFormat("device.hostnam: [{0}]          serverHost: [{1}]       validation result): [{2}]", deviceHostname, serverHost, currentDeviceFound);
            return currentDeviceFound;
        }
        /// <summary>
        /// Builds the in-use entries for one feature: an optional borrowed entry plus one entry per
        /// matching session, reduced to one entry per group. borrowCnt returns the number of
        /// detached licenses so the caller can add it to the in-use count.
        /// </summary>
        private IList<ILicenseInUse> HandleSessions(Feature feature, LicenseTypes licenseType, string version, SessionResponseMessage sessionResponse, TimeZoneInfo timeZone, string serverHost, ProductResponseMessage productResponse, out int borrowCnt)
        {
            IList<ILicenseInUse> activeLicenses = new List<ILicenseInUse>();
            ILicenseInUse haspBorrowed = HandleBorrow(feature, licenseType, version, productResponse);
            borrowCnt = 0;
            // Work is done when either sessions exist or the feature has detached licenses;
            // otherwise an empty list is returned.
            if ((sessionResponse != null && sessionResponse.sessions != null) || haspBorrowed != null)
            {
                bool featureFound = false;
                List<ILicenseInUse> licensesInUse = new List<ILicenseInUse>();
                if (haspBorrowed != null)
                {
                    // The borrowed entry goes into the same list as the sessions, so it takes part
                    // in the grouping below.
                    licensesInUse.Add(haspBorrowed);
                    borrowCnt = haspBorrowed.NumOfLicenses;
                }
                if (sessionResponse != null && sessionResponse.sessions != null)
                {
                    // A session belongs to this feature when key id and feature id match; a
                    // session with a null product id matches every product of that feature.
                    foreach (var session in sessionResponse.sessions.Where(sess => sess.haspid == feature.haspid && sess.fid == feature.fid && (sess.prid == null || sess.prid == feature.prid)))
                    {
                        PluginLogger.Instance().Info($"Found session id:[{session.sid}] for feature id [{feature.fid}], Hasp key [{feature.haspid}]");
                        featureFound = true;
                        var sessionUsage = new LicenseUsage();
                        sessionUsage.GroupByValue = session.pid;
                        sessionUsage.LicenseType = licenseType;
                        sessionUsage.LicenseVersion = version;
                        // The session id is read as hexadecimal, e.g. "1A" gives 26. This line is
                        // outside the try below, so a non-hex id ends this call and the exception
                        // reaches the catch in Analyze.
                        sessionUsage.Handle = Convert.ToInt32(session.sid, 16);
                        sessionUsage.Password = ""; //remove password for GDPR compliance
                        sessionUsage.LicenseUser = new User(session.usr);
                        sessionUsage.WorkstationName = session.mch;
                        sessionUsage.NumOfLicenses = 1;
                        try
                        {
                            DateTime now = DateTime.UtcNow;
                            DateTime licstartTimeDateTimeAdjusted;

                            // Treat date adjustment
                            if (DateTime.TryParseExact(session.lt, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out licstartTimeDateTimeAdjusted))
                            {
                                // The parsed time is in the server's time zone and is converted to
                                // UTC after this branch.
                                sessionUsage.LmStartTime = licstartTimeDateTimeAdjusted;
                                now = sessionUsage.LmStartTime;
                            }
                            else
                            {
                                // The first exact parse failed, so a second attempt appends a year
                                // before parsing again.
                                PluginLogger.Instance().WarnFormat("Problem with date format: {0}. Full line: {1}", session.lt, sessionUsage);

                                //Sentinel HASP2 keys will adjust this case, and don't print the year at all.
                                PluginLogger.Instance().Info($"Checking if there was a year before");

                                // Appends the year before the current one and parses with the same
                                // formats, where the year-bearing variants can match. If this
                                // parse also fails, ParseExact throws and the catch below logs it,
                                // leaving LmStartTime unset by this block.
                                string prevYear = Convert.ToString((DateTime.Now.Year - 1));
                                now = DateTime.ParseExact(string.Format("{0} {1}", session.lt, prevYear), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                sessionUsage.LmStartTime = now;
                            }

                            // Now, let's treat timezone and add it to output
                            sessionUsage.LmStartTime = TimeZoneInfo.ConvertTimeToUtc(sessionUsage.LmStartTime, timeZone);
                        }
                        catch (Exception ex)
                        {
                            // The session is still added below even when its start time could not
                            // be parsed or converted.
                            PluginLogger.Instance().Error(ex);
                        }

                        licensesInUse.Add(sessionUsage);
                    }
                }

                IEnumerable<IGrouping<object, ILicenseInUse>> groupByResult = null; // grouping
                // The feature's counting mode decides what counts as one license: a user, a
                // station, a process, or each entry.
                switch (feature.cnt.ToLower())
                {
                    case "login":
                        // One entry per user name, however many sessions that user has.
                        groupByResult = licensesInUse.GroupBy(lic => lic.LicenseUser);
                        break;

                    case "station":
                        // Anonymous types compare by their field values, so sessions with the same
                        // workstation name fall into one group.
                        groupByResult = licensesInUse.GroupBy(l => new { l.WorkstationName });
                        // When there are fewer distinct stations than the logged-in count in logc,
                        // regrouping by station and process id keeps one entry per process. For
                        // example, logc 3 with two stations and three processes yields three
                        // entries instead of two.
                        if (groupByResult.Count() < int.Parse(feature.logc))
                        {// handle process grouped by station
                            groupByResult = licensesInUse.GroupBy(l => new { l.WorkstationName, l.GroupByValue });
                        }
                        break;

                    case "process":
                        // Groups by session handle; a borrowed entry always has handle 0.
                        groupByResult = licensesInUse.GroupBy(l => new { l.Handle });
                        break;
                    default:
                        // Each entry is grouped by the entry object itself.
                        groupByResult = licensesInUse.GroupBy(l => (object)l);
                        break;
                }

                foreach (var group in groupByResult)
                {
                    // Keeps the earliest-started entry of each group as the group's
                    // representative.
                    ILicenseInUse licInUse = group.OrderBy(lic => lic.LmStartTime).ToList() //order by time took it
                                                   .Take(1).SingleOrDefault();  //became from this group
                    if (licInUse != null)
                    {
                        activeLicenses.Add(licInUse);
                    }
                }
                if (!featureFound)
                {
                    PluginLogger.Instance().Info($"Sessions were not found for feature [{feature.fid}] Hasp key [{feature.haspid}] on server [{serverHost}]");
                }
            }
            else
            {
                PluginLogger.Instance().Info($"Sessions response is null or no sessions at all for feature [{feature.fid}]  Hasp key [{feature.haspid}] on server [{serverHost}]");
            }
            return activeLicenses;
        }

        /// <summary>
        /// Returns null when detc is not a number or is zero. Otherwise it returns one entry
        /// standing for all detached licenses, with a placeholder user and workstation and a start
        /// time marked inaccurate and taken from the execution time.
        /// </summary>
        private ILicenseInUse HandleBorrow(Feature feature, LicenseTypes licenseType, string version, ProductResponseMessage productResponse)
        {
            int numOfDetachedLicenses;
            if (!Int32.TryParse(feature.detc, out numOfDetachedLicenses) || (numOfDetachedLicenses == 0))
            {
                return null;
            }

            ILicenseInUse borrowLic = new LicenseUsage();
            borrowLic.LicenseType = licenseType;
            borrowLic.LicenseVersion = version;
            borrowLic.Handle = 0;
            borrowLic.Password = "";  //remove password for GDPR compliance
            borrowLic.LicenseUser = new User(HASPLicenseManagerAnalyzer.UserName);
            borrowLic.WorkstationName = Tools.DEFAULT_WORKSTATION_NAME;
            borrowLic.NumOfLicenses = numOfDetachedLicenses;
            borrowLic.StartTimeNotAccurate = true;
            borrowLic.LmStartTime = _licenseOutput.ExecutionTime;
            borrowLic.Borrowed = 1;

            // The product is looked up by index, vendor and key; when none is found, LingerTime is
            // 0.
            Product currentProduct = productResponse.GetProduct(feature.ndx, feature.ven, feature.haspid);
            if (currentProduct != null)
            {
                // Takes the digits between "Max.detach days: <b>" and "</b>" in the product
                // details. An empty digit group fails TryParse, giving a LingerTime of 0.
                Regex ltNum = new Regex(@"Max.detach days: <b>(?<num_of_days>\d*)</b>", RegexOptions.Singleline);
                Match m = null;
                m = ltNum.Match(currentProduct.details);
                if (m.Success)
                {
                    int numOfDays;
                    if (Int32.TryParse(m.Groups["num_of_days"].Value, out numOfDays))
                    {
                        borrowLic.LingerTime = numOfDays * Sec2Days;
                    }
                    else
                    {
                        borrowLic.LingerTime = 0;
                    }
                }
                else
                {
                    borrowLic.LingerTime = 0;
                }
            }
            else
            {
                borrowLic.LingerTime = 0;
            }
            
            return borrowLic;
        }

        /// <summary>
        /// Builds one feature per usable entry of this device's key, reading name, counts and
        /// expiration from the server's fields. Only features that are not disabled in a VM are
        /// returned.
        /// </summary>
        private List<ILicenseManagerFeature> HandleFeatures(TimeZoneInfo timeZone, string serverHost, FeatureResponseMessage featureResponse, SessionResponseMessage sessionResponse, Device device, ProductResponseMessage productResponse)
        {
            List<ILicenseManagerFeature> lmfList = new List<ILicenseManagerFeature>();
            // Keeps features marked usable (unusable "0" or absent) that belong to this device's
            // key id and vendor.
            foreach (
                Feature feature in
                    featureResponse.features.Where(f => (f.unusable == "0" || f.unusable == null) && f.haspid == device.haspid && f.ven == device.ven))
            {
                PluginLogger.Instance().Info($"Found feature name:[{feature.fn}] for Hasp key [{device.haspid}]");
                ILicenseManagerFeature lmf = new LicenseManagerFeature();
                lmf.Vendor = feature.ven;
                int vendorId;
                // A non-numeric vendor leaves vendorId at 0 for the vendor-name lookup.
                int.TryParse(feature.ven, out vendorId);
                lmf.VendorString = HASPVendorDetailsDictionary.GetVendorString(vendorId);
                lmf.AdditionalKey = feature.haspid;
                lmf.Name = feature.fn;
                lmf.ActiveLicenses = new List<ILicenseInUse>();
                // If fn is empty, the name becomes prname plus "_feature_" plus fid, e.g. "Suite"
                // and "5" give "Suite_feature_5", and with no prname "_feature_5". Otherwise a
                // present prname is appended as "fn-prname".
                if (string.IsNullOrEmpty(lmf.Name))
                {//handle issue of empty name in license file
                    if (!string.IsNullOrEmpty(feature.prname))
                    {
                        lmf.Name = feature.prname;
                    }
                    lmf.Name = lmf.Name + "_feature_" + feature.fid;
                }
                else if (!string.IsNullOrEmpty(feature.prname))
                {
                    lmf.Name = string.Format("{0}-{1}", lmf.Name, feature.prname);
                }

                // logc is the in-use count and logl the limit; a non-numeric value throws, and the
                // exception reaches the catch in Analyze.
                lmf.NumberOfLicensesInUse = int.Parse(feature.logc);
                lmf.Quantity = int.Parse(feature.logl);
                // The server reports unlimited as -1; it is mapped to -99, which
                // GroupToLicensePools treats as absorbing when summing quantities.
                if (lmf.Quantity == -1)
                {
                    lmf.Quantity = -99; //LM_UNLIMITED;
                }
                DateTime? licenseExpirationDate = null;
                DateTime? licenseIssuingDate = null;
                //asp.HASP calculates feature expiration based on number of detach days:
                // lic:"     Time Period&nbsp;End:&nbsp;Jan 1, 11:59 pm 3222<br/>&nbsp;&nbsp;6 days left<br/>"

                //asp.HASP calculates feature expiration based on number of attach days:
                // "     Time Period End: Dec 8, 12:00 am 2008<br>&nbsp;&nbsp;Not&nbsp;started<br>";

                bool isExpDate = feature.lic.StartsWith("Expiration Date");
                // The lic text takes one of four shapes: "Perpetual", an expiration date, a time
                // period, or anything else, which leaves both dates null.
                bool isTimePeriod = feature.lic.StartsWith("<nobr>Time Period");
                var isFeatureDisabled = false;
                if (feature.lic == "Perpetual")
                {
                    licenseExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                }
                else if (isExpDate)
                {
                    licenseExpirationDate = AnalyzeExpDate(feature);
                }
                else if (isTimePeriod)
                {
                    string notstartedText = "Not&nbsp;started";
                    string disabledVmText = "Disabled in VM";
                    string start = "End:";
                    // The text after "End:" is split on spaces. Element 2 is the month name,
                    // element 3 the day with a trailing comma ("8," gives 8) and element 4 the
                    // year. When element 1 reads "period", no date is read and the expiration
                    // stays null.
                    string analyzedString = feature.lic.Substring(feature.lic.IndexOf(start) + start.Length);
                    bool isNotStarted = feature.lic.Contains(notstartedText);
                    bool isInVm = feature.lic.Contains(disabledVmText);
                    isFeatureDisabled = isInVm; // features in VM treated as disabled
                    var components = analyzedString.Split(' ');
                    if (components[1].ToLower() != "period")
                    {
                        string monthCheck = components[2];
                        int dayCheck = Convert.ToInt32(components[3].Substring(0, components[3].Length - 1));
                        // The month name is turned into a number by parsing it with a fixed day
                        // and year, so "Dec" gives 12.
                        int monthCheckFormat = DateTime.Parse(string.Format("{0} 1, 2000", monthCheck)).Month;
                        int yearCheck = Convert.ToInt32(components[4]);
                        licenseExpirationDate = new DateTime(yearCheck, monthCheckFormat, dayCheck);
                    }
                    // A feature disabled in a VM gets the SQL minimum date and is left out of the
                    // result further down.
                    if (isInVm)
                    {
                        var sqlMinDate = System.Data.SqlTypes.SqlDateTime.MinValue;
                        licenseExpirationDate = sqlMinDate.Value;
                    }
                    // A period that has not started counts as permanent, with its issuing date one
                    // day before the permanent expiration date.
                    if (isNotStarted)
                    {
                            licenseExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                            licenseIssuingDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE.AddDays(-1);
                    }
                }
                lmf.ExpirationDates = new List<IExpirationDate>();
                lmf.ExpirationDates.Add(new FeatureExpirationDate { IssuingDate = licenseIssuingDate, ExpirationDate = licenseExpirationDate, Quantity = lmf.Quantity });
                // Disabled features are only logged and are not added to the list.
                if (!isFeatureDisabled)
                {
                    int borrowCnt;
                    // This method sets neither LicenseType nor Version on the new feature, so
                    // whatever values the object already holds are passed on.
                    lmf.ActiveLicenses = HandleSessions(feature, lmf.LicenseType, lmf.Version, sessionResponse, timeZone, serverHost, productResponse, out borrowCnt);
                    // Adds the detached licenses to the logc count; the session entries themselves
                    // are only collected in ActiveLicenses.
                    lmf.NumberOfLicensesInUse += borrowCnt; // calculation hadled in HandleSessions per grouping
                    lmfList.Add(lmf);
                }
                else
                {
                    PluginLogger.Instance().Info($"Feature:{lmf.Name} is not active - disabled or time period notstarted)");
                }
            }
            return lmfList;
        }

        /// <summary>
        /// The first feature seen for a key becomes the pool and is changed in place. Later
        /// features with the same key add their quantity, in-use count, expiration dates and active
        /// licenses to it. For example, quantities 5 and 3 give 8, while 5 and -99 give -99.
        /// </summary>
        public IList<ILicenseManagerFeature> GroupToLicensePools(List<ILicenseManagerFeature> features)
        {
            System.Collections.Generic.Dictionary<HaspFeatureKey, ILicenseManagerFeature> featureByvendorDictionary = new System.Collections.Generic.Dictionary<HaspFeatureKey, ILicenseManagerFeature>();
            HaspSessionComparer sessionComparer = new HaspSessionComparer();
            foreach (var currentItem in features)
            {
                // The key is built from name, vendor, hasp id and license type, so features that
                // differ only in any of these stay separate.
                HaspFeatureKey key = new HaspFeatureKey(currentItem.Name, currentItem.Vendor, currentItem.AdditionalKey, currentItem.LicenseType);
                if (!featureByvendorDictionary.ContainsKey(key))
                {
                    featureByvendorDictionary.Add(key, currentItem);
                }
                else
                {
                    if (featureByvendorDictionary[key].Quantity == -99 || currentItem.Quantity == -99)
                    {
                        featureByvendorDictionary[key].Quantity = -99;
                    }
                    else
                    {
                        featureByvendorDictionary[key].Quantity = featureByvendorDictionary[key].Quantity + currentItem.Quantity;
                    }
                    // In-use counts are always summed, including those of unlimited pools.
                    featureByvendorDictionary[key].NumberOfLicensesInUse = featureByvendorDictionary[key].NumberOfLicensesInUse + currentItem.NumberOfLicensesInUse;
                    if (currentItem.ExpirationDates != null && currentItem.ExpirationDates.Count > 0)
                    {
                        if (featureByvendorDictionary[key].ExpirationDates == null)
                        {
                            featureByvendorDictionary[key].ExpirationDates = new List<IExpirationDate>();
                        }
                        ((List<IExpirationDate>)featureByvendorDictionary[key].ExpirationDates).AddRange(currentItem.ExpirationDates);
                    }
                    // Active licenses are merged and then deduplicated by handle with
                    // HaspSessionComparer, keeping the first entry for each handle.
                    if (currentItem.ActiveLicenses != null)
                    {
                        if (featureByvendorDictionary[key].ActiveLicenses == null)
                        {
                            featureByvendorDictionary[key].ActiveLicenses = new List<ILicenseInUse>();
                        }
                        ((List<ILicenseInUse>)featureByvendorDictionary[key].ActiveLicenses).AddRange(currentItem.ActiveLicenses);
                        // Because every borrowed entry has handle 0, at most one borrowed entry,
                        // or one session with handle 0, survives in a pool.
                        featureByvendorDictionary[key].ActiveLicenses =
                            featureByvendorDictionary[key].ActiveLicenses.Distinct(sessionComparer).ToList();
                    }
                }
            }

            return featureByvendorDictionary.Values.ToList();
        }

        /// <summary>
        /// Reads the text between "&lt;nobr&gt;&amp;nbsp;" and the following "&lt;/nobr&gt;" and
        /// splits it on spaces. Element 1 is the month, element 2 the day with a trailing comma,
        /// element 3 the year and element 4 the time. For example "Dec", "8,", and "23:59" give
        /// month 12, day 8, hour 23 and minute 59. Missing markers or too few elements throw, and
        /// the exception reaches the catch in Analyze.
        /// </summary>
        private static DateTime AnalyzeExpDate(Feature feature)
        {
            string start = "<nobr>&nbsp;";
            string end = "</nobr>";
            string analyzedString = feature.lic.Substring(feature.lic.IndexOf(start) + start.Length);
            analyzedString = analyzedString.Substring(0, analyzedString.IndexOf(end));
            var components = analyzedString.Split(' ');
            var time = components[4].Split(':');
            int day = Convert.ToInt32(components[2].Substring(0, components[2].Length - 1));
            string monthText = components[1];
            int year = Convert.ToInt32(components[3]);
            int month = DateTime.Parse(string.Format("{0} 1, 2000", monthText)).Month;
            int hour = time.Length == 0 ? 0 : Convert.ToInt32(time[0]);
            // A time without a colon yields minute 0.
            int minute = time.Length > 1 ? Convert.ToInt32(time[1]) : 0;
            return new DateTime(year, month, day, hour, minute, 0);
        }
    }

    /// <summary>
    /// Two in-use entries are equal when their handles are equal, and the hash is the handle
    /// itself, which keeps equal entries in the same hash bucket.
    /// </summary>
    class HaspSessionComparer : IEqualityComparer<ILicenseInUse>
    {

        public bool Equals(ILicenseInUse x, ILicenseInUse y)
        {
            return x.Handle == y.Handle;
        }

        public int GetHashCode(ILicenseInUse obj)
        {
            return obj.Handle;
        }
    }
}
