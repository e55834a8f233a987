/*
 * Parses the text output of a FLEXlm status report, line by line, into feature objects that carry
 * their active usages and reservations. Analyze classifies each line with GetFlexLMLineType and
 * passes it to a matching parser. A "Users of" line starts a new feature, and the version,
 * host-id, usage and reservation lines after it are attached to that most recent feature. Values
 * parsed from a product line travel through instance fields, so lines must be fed in output order
 * and an instance keeps that state between calls. After the loop, each feature's collected
 * reservations become synthetic usage entries, and usage start dates that lack a year are resolved
 * against the request year and converted to UTC.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.Schlumberger;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class FLEXlmLicenseAnalyzer
    {
        /// <summary>
        /// Captures an optional count, the word RESERVATION or RESERVATIONs, an optional
        /// parenthesised group, "for", a restriction keyword, a name and a trailing "(host/port)".
        /// HOST_GROUP is listed before HOST so the alternation does not stop at the shorter
        /// keyword. Example: "2 RESERVATIONs for USER buildsvc (srv1/27000)" gives quant "2",
        /// restrictionType "USER", name "buildsvc", host "srv1" and port "27000".
        /// </summary>
        private static Regex
            REG_RESERVATIONS =
                new
                    Regex(
                        @"(?<quant>[0-9]*)\s?RESERVATIONs?\s(?<dup>\(.*\))?\s*for\s*(?<restrictionType>USER|HOST_GROUP|HOST|GROUP|DISPLAY|INTERNET|PROJECT|PACKAGE)\s*(?<name>.*?)\s*\((?<host>.*)\/(?<port>.*)\)");

        /// <summary>
        /// Set from the product line when it is unsupported, cannot be read or fails to parse, and
        /// then copied onto the feature.
        /// </summary>
        private string _errMessage;
        private string _featureName;
        /// <summary>
        /// In-use count from the second "Total of" on the product line, copied onto the feature.
        /// </summary>
        private int _numOfLicensesInUse;
        /// <summary>
        /// Set by a product line and overwritten by later floating or node-locked marker lines,
        /// then stamped on every usage and reservation that follows until the next change.
        /// </summary>
        private LicenseTypes _licenseType;
        /// <summary>
        /// False after an error on the last product line and true after a successful parse; it is
        /// exposed through Valid.
        /// </summary>
        private bool _valid;
        /// <summary>
        /// Starts at -1 before any product line has been parsed; -99 marks an uncounted total.
        /// </summary>
        private int _totalNumberOfLicenses = -1;
        private FeatureErrorType _errorType;


        /// <summary>
        /// Walks the lines once, creating one feature per "Users of" line and filling it from the
        /// lines that follow. recentVersion, recentFLEXlmVendor, hostId and vendorString hold
        /// context between lines; only recentVersion is reset when a new product starts, so the
        /// vendor, host id and vendor string carry over into later features until another line
        /// replaces them. recentLicenseVendor selects the feature class and dup group, and
        /// requestDateYear is used to complete start dates that have no year.
        /// </summary>
        public List<ILicenseManagerFeature> Analyze(List<string> licenseLines, LicenseOutput licenseOutput, TimeZoneInfo timeZone, bool readingLicenseFile, string recentLicenseVendor, int requestDateYear)
        {
            List<ILicenseManagerFeature> result = new List<ILicenseManagerFeature>();
            // Stays null until the first product line; usage and reservation lines before it are
            // parsed but then dropped.
            ILicenseManagerFeature currentFeature = null;
            string recentVersion = null;
            string recentFLEXlmVendor = null;
            string hostId = null;
            var vendorString = string.Empty;

            // A null list yields an empty result, but licenseOutput is still dereferenced after
            // the loop, so it must not be null.
            if (null != licenseLines)
            {

                for (int i = 0; i < licenseLines.Count; ++i)
                {

                    // The classification depends on the order of checks in GetFlexLMLineType,
                    // because one line can contain more than one marker.
                    var licenseLineType = GetFlexLMLineType(licenseLines[i]);

                    switch (licenseLineType)
                    {
                        // These line types carry nothing to keep, and lines classified as Other
                        // have no case, so they are ignored as well.
                        case FlexLMLineType.StatusDate:
                        case FlexLMLineType.VendorDaemonStatus:
                        case FlexLMLineType.HeaderEnd:
                        case FlexLMLineType.LMgrdStopped:
                            break;
                        case FlexLMLineType.LicensedProduct:
                            {
                                //If switch to new license, save version etc. for the current license
                                recentVersion = null;
                                // The parser writes its results into the instance fields, and the
                                // lines below copy them onto the new feature. Fields that are not
                                // reassigned on an error path keep their values from the previous
                                // product line.
                                AnalyzeLicensedProduct(licenseLines[i]);
                                // Analyze never passes an existing feature, so each product line
                                // gets a new object whose class depends on the vendor.
                                currentFeature = CreateOrUpdateLicenseManagerFeature(recentLicenseVendor);
                                currentFeature.LicenseType = _licenseType;
                                currentFeature.Name = _featureName;
                                currentFeature.Quantity = _totalNumberOfLicenses;
                                currentFeature.NumberOfLicensesInUse = _numOfLicensesInUse;
                                currentFeature.ErrorMessage = _errMessage;
                                currentFeature.ErrorType = _errorType;
                                // A fresh list, so usages of the previous feature are never mixed
                                // in.
                                currentFeature.ActiveLicenses = new List<ILicenseInUse>();
                                result.Add(currentFeature);
                                break;
                            }
                        case FlexLMLineType.VendorString:
                            // Strips the prefix and keeps the remainder for every usage line that
                            // follows, across feature boundaries, until another vendor_string line
                            // appears.
                            vendorString = licenseLines[i].Replace("vendor_string:", "").Trim();
                            break;
                        case FlexLMLineType.VersionInUse:
                            (recentVersion, recentFLEXlmVendor) = AnalyzeVendorAndVersionInUse(licenseLines[i]);
                            break;
                        case FlexLMLineType.LicenseInUse:
                            // Returns null when the line cannot be parsed or its start date cannot
                            // be resolved; that case is handled in the else branch below.
                            ILicenseInUse licInUse = AnalyzeProductInUse(licenseLines[i],
                            licenseOutput.ExecutionEnvironment,
                            timeZone,
                            requestDateYear, vendorString);

                            if (null != licInUse)
                            {
                                // Takes the license type from the latest product line or floating
                                // or node-locked marker.
                                licInUse.LicenseType = _licenseType;

                                if (null != hostId)
                                {
                                    // Set only after a node-locked marker line; a floating marker
                                    // clears it again.
                                    licInUse.HostID = hostId;
                                }

                                if (null != recentVersion)
                                {
                                    licInUse.LicenseVersion = recentVersion;
                                }

                                // Falls back to the feature's vendor when no version line has
                                // supplied a vendor.
                                licInUse.LicenseVendor = recentFLEXlmVendor ?? currentFeature?.Vendor;

                                if (null != currentFeature)
                                {
                                    // Virtual, so a derived analyzer can place the usage
                                    // elsewhere; the base class appends it to the current feature.
                                    HandleLicenseInUseResult(result, licInUse, currentFeature);
                                }
                            }
                            else
                            {
                                //Failed analyzing license usages
                                //This boolean prevents null reference pointers on null current feature
                                if (null != currentFeature)
                                {
                                    // Overwrites any error set by the product line with a message
                                    // naming the feature and the usage line that failed.
                                    currentFeature.ErrorMessage =
                                        $"Error analyzing usage for feature:{currentFeature.Name}, usage line:{licenseLines[i]}";
                                    currentFeature.ErrorType = FeatureErrorType.NormalError;
                                    PluginLogger.Instance().Error(currentFeature.ErrorMessage);
                                }
                            }

                            break;
                        case FlexLMLineType.FloatingInUse:
                            // Later usages are typed Floating, and clearing hostId stops them from
                            // inheriting a host id from an earlier node-locked block.
                            _licenseType = LicenseTypes.Floating;
                            //Support Floating
                            hostId = null;
                            break;
                        case FlexLMLineType.NodeLockedInUse:
                            _licenseType = LicenseTypes.NodeLocked;
                            // Null when the line holds neither "(hostid=ANY)" nor a quoted value,
                            // which leaves usages without a host id.
                            hostId = AnalyzeHostIDForNodeLockedInUse(licenseLines[i]);
                            //added to LicenseInUse instead of current feature
                            break;
                        case FlexLMLineType.Reservation:
                            // Returns null when the line fails the regex or a field fails to
                            // convert; such lines are skipped.
                            IReservedLicense reservation = AnalyzeReservationLine(licenseLines[i]);
                            if (null != reservation)
                            {
                                // The reservation gets the same type, host id and version context
                                // that a usage line at this position would get.
                                reservation.LicenseType = _licenseType;

                                if (null != hostId)
                                {
                                    reservation.HostID = hostId;
                                }

                                if (null != recentVersion)
                                {
                                    reservation.LicenseVersion = recentVersion;
                                }

                                if (null != currentFeature)
                                {
                                    // Reservations are only collected here; they become usage
                                    // entries after the loop.
                                    HandleReservedLicenseResult(result, reservation, currentFeature);
                                }
                            }

                            break;
                    }
                }
            }

            //== at the end of the cycle, all the reservation doesnt have active users
            //   so we create an active licenses with a reserved username
            AddReservedToActiveLicenses(licenseOutput.ExecutionTime, result);

            return result;
        }

        /// <summary>
        /// Trims the line, matches it against REG_RESERVATIONS and builds a ReservedLicense from
        /// the named groups. Any exception from parsing the enum or the port is logged and turns
        /// into a null return, the same as a failed match.
        /// </summary>
        protected IReservedLicense AnalyzeReservationLine(string outputLine)
        {
            IReservedLicense reservation = null;
            try
            {
                var matchRes = REG_RESERVATIONS.Match(outputLine.Trim());
                if (matchRes.Success)
                {
                    //default value if regex won't match for quantity
                    var quantityValue = 0;

                    // When the count is left out, it means a single reservation; for example
                    // "RESERVATION for HOST ws1 (srv/27000)" gives quantity 1.
                    if (string.IsNullOrEmpty(matchRes.Groups["quant"].Value))
                    {
                        quantityValue = 1;
                    }
                    else
                    {
                        quantityValue =
                            Convert.ToInt32(matchRes.Groups["quant"].Value);
                    }
                    // The regex limits the group to eight keywords; Enum.Parse throws if one of
                    // them is not a LicenseRestrictionType name, and the catch below handles it.
                    var typeRes =
                        (LicenseRestrictionType)
                        Enum.Parse(typeof(LicenseRestrictionType), matchRes.Groups["restrictionType"].Value);
                    var name = matchRes.Groups["name"].Value;
                    var host = matchRes.Groups["host"].Value;
                    // A non-numeric port throws here, and the method returns null.
                    var port = Convert.ToInt32(matchRes.Groups["port"].Value);

                    reservation = new ReservedLicense
                    {
                        Quantity = quantityValue,
                        Name = name,
                        Type = typeRes,
                        Server = host,
                        Port = port
                    };

                    PluginLogger.Instance().InfoFormat(
                        "Reservation - quantity: {0}, type: {1}, name: {2}, server: {3}, port: {4}", quantityValue,
                        typeRes, name, host, port);
                }
                else
                {
                    PluginLogger.Instance().ErrorFormat("Error matching reservation line: [{0}]", outputLine);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error($"Error analyzing reservation line: [{outputLine}]", ex);
            }

            return reservation;
        }

        /// <summary>
        /// Picks or upgrades the feature class from the vendor name. A vendor starting with the
        /// Schlumberger prefix gets a LicenseManagerSchlumbergerFeature: a new one, one built from
        /// tempFeature if tempFeature is another type, or tempFeature itself if it already has that
        /// type. Any other vendor reuses tempFeature or creates a plain LicenseManagerFeature. A
        /// null vendor takes the plain path and gets no dup group.
        /// </summary>
        public static ILicenseManagerFeature CreateOrUpdateLicenseManagerFeature(
            string recentLicenseVendor, ILicenseManagerFeature tempFeature = null)
        {
            ILicenseManagerFeature feature;
			//If vendor was recognized as from Schlumberger create a feature of type Schlumberger
            if (recentLicenseVendor != null && recentLicenseVendor.StartsWith(LicenseManagerSchlumbergerFeature.VendorPrefix))
            {
            	if (null == tempFeature)
            	{
            		feature = new LicenseManagerSchlumbergerFeature();
            	}
                else if (!(tempFeature is LicenseManagerSchlumbergerFeature))
            	{
            		// Builds a new Schlumberger feature from the existing one, so the caller must
            		// use the returned object instead of tempFeature.
            		feature = new LicenseManagerSchlumbergerFeature(tempFeature as ILicenseManagerFeature);
                }
            	else
            	{
            		feature = tempFeature;
            	}
            }
			else
            {  
				if (null == tempFeature)
				{
					feature = new LicenseManagerFeature();
				}
				else
				{
					feature = tempFeature;
				}
			}

            // Vendors in the known table get their dup group set; the others keep whatever
            // DupGroup the feature already had.
            if (recentLicenseVendor != null && FLEXlmTools.FLEXlmVendorsWithKnownDup.ContainsKey(recentLicenseVendor))
            {
                feature.DupGroup = FLEXlmTools.FLEXlmVendorsWithKnownDup[recentLicenseVendor];
            }

            return feature;
        }

        /// <summary>
        /// Merges each feature's reservations into usage entries. The anonymous-type key compares
        /// by value, so reservations with the same host, type, version, name, port, server and
        /// restriction type fall into one group. For example, two USER reservations for "buildsvc"
        /// on srv/27000 with quantities 1 and 2 become one usage with NumOfLicenses 3.
        /// </summary>
        private void AddReservedToActiveLicenses(DateTime executionTime,
            List<ILicenseManagerFeature> result)
        {
            foreach (var feature in result)
            {
                if (feature.CurrentlyReservedLicenses != null &&
                    feature.CurrentlyReservedLicenses.Count() > 0)
                {
                    //ordering to make sure that the reserved for a license appear one after each other
                    var bulkOfReservesByLicense =
                        feature.CurrentlyReservedLicenses
                            .GroupBy(
                                crl =>
                                    new
                                    {
                                        Host = crl.HostID,
                                        LicenseType = crl.LicenseType,
                                        VersionString = crl.LicenseVersion,
                                        Product = crl.Name,
                                        Port = crl.Port,
                                        Server = crl.Server,
                                        Type = crl.Type
                                    });

                    foreach (var bulk in bulkOfReservesByLicense)
                    {
                        // Reservations have no real session, so the entry gets placeholder start
                        // time and workstation, zero borrowed, and a user name built from the
                        // reserving prefix, the restriction type abbreviation and the reserved
                        // name.
                        ILicenseInUse toBePlaced = new LicenseUsage();
                        toBePlaced.Borrowed = 0;
                        toBePlaced.LicenseVersion = bulk.Key.VersionString;
                        toBePlaced.LicenseType = bulk.Key.LicenseType;
                        toBePlaced.HostID = bulk.Key.Host;
                        toBePlaced.NumOfLicenses = bulk.Sum(reservation => reservation.Quantity);
                        toBePlaced.LmStartTime = Tools.FIRST_EXECUTION_TIME;
                        // The abbreviation comes from the first reservation in the group; all
                        // reservations in a group share Type, so any of them gives the same
                        // result.
                        toBePlaced.LicenseUser = new User($"{Tools.ReservingUserNamePrefix}_{bulk.First().GetTypeAbbreviation()}_{bulk.Key.Product}");
                        toBePlaced.WorkstationName = Tools.DEFAULT_WORKSTATION_NAME;
                        toBePlaced.ServerName = bulk.Key.Server;
                        toBePlaced.ServerPort = bulk.Key.Port;

                        // Goes through the same virtual hook as real usages, so a derived analyzer
                        // places both kinds of entry the same way.
                        HandleLicenseInUseResult(result, toBePlaced, feature);
                    }

                    // Clearing the list stops the reservations from being converted twice if the
                    // same features are processed again.
                    feature.CurrentlyReservedLicenses.Clear();
                }
            }
        }

        /// <summary>
        /// This should be an emptied list everytime we have a license line
        /// </summary>
        protected virtual void HandleReservedLicenseResult(List<ILicenseManagerFeature> result,
            IReservedLicense reservation,
            ILicenseManagerFeature currentFeature)
        {
            // The feature must already have a non-null CurrentlyReservedLicenses list; otherwise
            // Add throws.
            currentFeature.CurrentlyReservedLicenses.Add(reservation);
        }

        protected virtual void HandleLicenseInUseResult(List<ILicenseManagerFeature> result, ILicenseInUse licInUse,
            ILicenseManagerFeature currentFeature)
        {
            // The base implementation ignores result and appends to the feature's ActiveLicenses,
            // which Analyze creates for each product line.
            currentFeature.ActiveLicenses.Add(licInUse);
        }

        /// <summary>
        /// Checks markers in a fixed priority order and returns the first match, or Other.
        /// RESERVATION comes first so that a reservation line containing other markers is still
        /// treated as one. "Users of features served by" must be tested before the general "Users
        /// of" so that this summary header does not become a product.
        /// </summary>
        private FlexLMLineType GetFlexLMLineType(string outputLine)
        {
            FlexLMLineType type = FlexLMLineType.Other;
            //RESERVATION
            if (outputLine.IndexOf("RESERVATION") > -1)
            {
                type = FlexLMLineType.Reservation;
            }
            //IndexOf("Users of server_feature... Total of ")
            else if (outputLine.StartsWith("Users of features served by"))
            {
                type = FlexLMLineType.Other;
            }
            else if (outputLine.StartsWith("Users of"))
            {
                type = FlexLMLineType.LicensedProduct;
            }
            // indexOf(", vendor:")
            else if (outputLine.IndexOf(", vendor:") > -1)
            {
                // Tested before the usage markers, so a line holding both ", vendor:" and ", start
                // " counts as a version line.
                type = FlexLMLineType.VersionInUse;
            }
            //indexOf(", start ")
            else if (outputLine.IndexOf(", start ") > -1 || outputLine.IndexOf(",start ") > -1)
            {
                // Both spellings are accepted, with and without a space after the comma.
                type = FlexLMLineType.LicenseInUse;
            }
            //node-Locked
            else if (outputLine.IndexOf("nodelocked license, locked to") > -1 ||
                     outputLine.IndexOf("nodelocked license locked to") > -1 ||
                     outputLine.IndexOf("uncounted nodelocked license locked to") > -1 ||
                     outputLine.IndexOf("nodelocked licenselocked to") > -1)
            {
                type = FlexLMLineType.NodeLockedInUse;
            }
            //Floating
            else if (outputLine.IndexOf("floating license") > -1)
            {
                type = FlexLMLineType.FloatingInUse;
            }
            //vendor_string
            else if (outputLine.Trim().StartsWith("vendor_string:"))
            {
	            // The line is trimmed only for this test, so an indented vendor_string line is
	            // still recognised.
	            type = FlexLMLineType.VendorString;
            }
            return type;
        }

        /// <summary>
        /// The first alternative needs a comma after the vendor and stops at the last comma; the
        /// second takes the vendor up to the end of the line. Example: "f1" v2.0, vendor: vd1,
        /// expiry: permanent gives version "2.0" and vendor "vd1". With no match, both values come
        /// back null.
        /// </summary>
        public (string version, string flexlmVendor) AnalyzeVendorAndVersionInUse(string outputLine)
        {
            string pattern = @".* v(?<version>.*), vendor: (?<vendor>.*),|.* v(?<version>.*), vendor: (?<vendor>.*)";
            string version = null;
            string flexlmVendor = null;
            Regex r = new Regex(pattern);
            if (r.IsMatch(outputLine))
            {
                Match m = r.Match(outputLine);
                version = m.Groups["version"].Value;
                flexlmVendor = m.Groups["vendor"].Value;
                PluginLogger.Instance().Debug($"Line: {outputLine} has version: {version}, vendor:{flexlmVendor}");
            }

            return (version, flexlmVendor);
        }

        /// <summary>
        /// Returns "ANY" for an "(hostid=ANY)" marker that is not at the very start of the line.
        /// Otherwise it returns the text between the first two double quotes, so a line ending in
        /// locked to "abc123" gives abc123. With fewer than two quotes it returns null.
        /// </summary>
        private string AnalyzeHostIDForNodeLockedInUse(string outputLine)
        {
            var hostID = (string) null;

            if (outputLine.IndexOf("(hostid=ANY)") > 0)
            {
                hostID = "ANY";
            }
            else
            {
                int indexOfMarkFirst = outputLine.IndexOf("\"");
                if (indexOfMarkFirst > -1)
                {
                    int indexOfMarkSecond = outputLine.IndexOf("\"", indexOfMarkFirst + 1);
                    if (indexOfMarkSecond > -1)
                    {
                        hostID = outputLine.Substring(indexOfMarkFirst + 1, indexOfMarkSecond - indexOfMarkFirst - 1);

                        PluginLogger.Instance().Debug($"Line: {outputLine} hast host id: {hostID}");
                    }
                }
            }

            return hostID;
        }

        /// <summary>
        /// Reads a "Users of" line into the instance fields. The feature name is the text between
        /// "Users of " and the first colon. Example: "Users of f1:  (Total of 10 licenses issued;
        /// Total of 3 licenses in use)" gives name f1, type Floating, total 10 and 3 in use. Any
        /// exception, such as a missing colon or a non-numeric count, is logged and recorded as a
        /// NormalError with _valid false.
        /// </summary>
        private void AnalyzeLicensedProduct(string licenseLine)
        {
            try
            {
                int startIndex = "Users of ".Length;
                int endIndex = licenseLine.IndexOf(":");
                _featureName = licenseLine.Substring(startIndex, endIndex - startIndex);

                // An unsupported feature keeps its name and is flagged with UnsupportedFeature,
                // and no counts are parsed.
                if (licenseLine.IndexOf("unsupported") > -1)
                {
                    _errMessage = licenseLine;
                    _valid = false;
                    _errorType = FeatureErrorType.UnsupportedFeature;
                    PluginLogger.Instance().InfoFormat("License is erroneous: {0}", _errMessage);
                }
                else if (licenseLine.IndexOf("Cannot get users of") > -1)
                {
                    _errMessage = licenseLine;
                    _valid = false;
                    _errorType = FeatureErrorType.NormalError;
                    PluginLogger.Instance()
                        .Error($"Output is erroneous since contains fatal faeture error : {_errMessage}");
                }
                else
                {
                    if (licenseLine.IndexOf("Uncounted, node-locked") > -1)
                    {
                        _licenseType = LicenseTypes.NodeLocked;
                        // An uncounted node-locked product has no total to read; endIndex still
                        // points at the colon, so the in-use search below starts after the name.
                        _totalNumberOfLicenses = -99; //meaning unlimited
                    }
                    else
                    {
                        _licenseType = LicenseTypes.Floating;
                        // " license" also matches " licenses", so singular and plural totals are
                        // both read.
                        startIndex = licenseLine.IndexOf("Total of ") + "Total of ".Length;
                        endIndex = licenseLine.IndexOf(" license", startIndex);
                        var totalLicenses = licenseLine.Substring(startIndex, endIndex - startIndex);
                        // A total equal to int.MaxValue is stored with the same unlimited marker
                        // as an uncounted license.
                        if (totalLicenses.Trim() == "2147483647")
                        {
                            _totalNumberOfLicenses = -99; //meaning unlimited
                        }
                        else
                        {
                            _totalNumberOfLicenses = Convert.ToInt32(totalLicenses.Trim());
                        }

                    }

                    // Searches after the first count so that it finds the second "Total of", which
                    // holds the in-use figure. If it is absent, the in-use count keeps its
                    // previous value.
                    startIndex = licenseLine.IndexOf("Total of ", endIndex);
                    if (startIndex > -1)
                    {
                        startIndex += "Total of ".Length;
                        endIndex = licenseLine.IndexOf(" license", startIndex);
                    }

                    if (startIndex > -1 && endIndex > -1)
                    {
                        _numOfLicensesInUse =
                            Convert.ToInt32(licenseLine.Substring(startIndex, endIndex - startIndex).Trim());
                    }

                    _valid = true;
                    PluginLogger.Instance()
                        .Info(
                            $"Licensed product: {_featureName}.    Total number: {_totalNumberOfLicenses.ToString()}.    License type: {_licenseType.ToString()}. Original Line: {licenseLine}");
                }
            }
            catch (Exception ex)
            {
                _errMessage = string.Format("Error analyzing line: {0}", licenseLine);
                PluginLogger.Instance().Error(_errMessage, ex);
                _valid = false;
                _errorType = FeatureErrorType.NormalError;
                PluginLogger.Instance()
                    .Error($"Output is erroneous since contains fatal feature error : {_errMessage}");
            }
        }

        /// <summary>
        /// Cuts the fields of a usage line at fixed delimiters. Example: "usr1 ws1 /dev/tty (v1.0)
        /// (srv/27000 101), start Wed 7/12 14:48, 5 licenses" gives user usr1, computer ws1, passwd
        /// /dev/tty, handle 101, port 27000, server srv, start "Wed 7/12 14:48" and 5 licenses. It
        /// returns null when the start date cannot be resolved or when any step throws, for example
        /// when a delimiter is missing or a number does not convert.
        /// </summary>
        public ILicenseInUse AnalyzeProductInUse(string licInUseLine,
            CommandExecutionEnvironment commandExecutionEnvironment, TimeZoneInfo timeZone, int requestDateYear,
            string vendorString)
        {
            try
            {
                licInUseLine = licInUseLine.Trim();
                int startIndex;
                int endIndex;
                string user;
                //In this case the license line is in teh form of:
                //TIMEOUT FEATURE_USAGE_CONSOLIDATOR 4 3/5(TOKEN LEASE) 3000000027dd11000000 1 1 (linger: 0)
                //This happens when for example, switching from borrowed to node locked and switch back.
                int exceptionRelatedIndex = BravaTia.LicenseManager.Plugin.Common.User.ActivatedLicensesUserName.Length;

                // The special activated-licenses user name can contain spaces, so its known length
                // is used instead of the first space to find where the user field ends.
                if (licInUseLine.StartsWith(Common.User.ActivatedLicensesUserName))
                {
                    startIndex = exceptionRelatedIndex;
                    user = Common.User.ActivatedLicensesUserName;
                }
                else
                {
                    startIndex = licInUseLine.IndexOf(" ");
                    user = licInUseLine.Substring(0, startIndex);
                }

                // Skips the single space after the user; the computer name and passwd fields are
                // then read up to the next space and the next " (".
                startIndex = startIndex + 1;
                endIndex = licInUseLine.IndexOf(" ", startIndex);
                var computerName = licInUseLine.Substring(startIndex, endIndex - startIndex);
                startIndex = endIndex + 1;
                endIndex = licInUseLine.IndexOf(" (", startIndex);
                var passWd = licInUseLine.Substring(startIndex, endIndex - startIndex);
                // The handle is the last space-separated token before ", start", up to its closing
                // parenthesis; in the example that is "101" from "(srv/27000 101)".
                endIndex = licInUseLine.IndexOf(", start");
                startIndex = licInUseLine.Substring(0, endIndex).LastIndexOf(" ") + 1;
                endIndex = licInUseLine.IndexOf(")", startIndex);
                var handle = licInUseLine.Substring(startIndex, endIndex - startIndex);
                // The port sits between the last "/" before the handle and the following space;
                // stepping back to that slash and forward from the last "(" before it gives the
                // server name.
                startIndex = licInUseLine.Substring(0, startIndex).LastIndexOf("/") + 1;
                endIndex = licInUseLine.IndexOf(" ", startIndex);
                var port = licInUseLine.Substring(startIndex, endIndex - startIndex);
                endIndex = startIndex - 1;
                startIndex = licInUseLine.LastIndexOf("(", endIndex) + 1;
                var licenseServerName = licInUseLine.Substring(startIndex, endIndex - startIndex);

                var startString = ", start ";
                startIndex = licInUseLine.IndexOf(startString) + startString.Length;
                if (startIndex < 0)
                {
                    startString = ",start ";
                    startIndex = licInUseLine.IndexOf(startString) + startString.Length;
                }

                // The date ends at the first "(" or "," after it, for example before ", 5
                // licenses" or "(linger: 0)". If neither is present, the date runs to the end of
                // the line.
                endIndex = licInUseLine.IndexOfAny(new[] {'(', ','}, startIndex);
                int indexOfNumberOfLicenses = endIndex;
                string startingDateStr;
                if (endIndex == -1)
                {
                    startingDateStr = licInUseLine.Substring(startIndex);
                }
                else
                {
                    startingDateStr = licInUseLine.Substring(startIndex, endIndex - startIndex).Trim();
                }

                var startingDate = CalculateStartingDate(startingDateStr,
                    licInUseLine,
                    commandExecutionEnvironment,
                    timeZone, requestDateYear);

                //Check if the license is Borrowed
                var borrowed = false;
                var lingerTime = 0;
                // A linger marker means the license is borrowed. With a value like "a/b" the part
                // after the slash is used, otherwise the single number; Convert.ToInt32 accepts
                // the space after the colon, so "(linger: 0)" gives 0.
                startIndex = licInUseLine.IndexOf("(linger:");
                if (startIndex > -1)
                {
                    startIndex = startIndex + "(linger:".Length;
                    borrowed = true;
                    endIndex = licInUseLine.IndexOf(")", startIndex);

                    var floatingBorrowLingerString =
                        licInUseLine.Substring(startIndex, endIndex - startIndex).Split('/');
                    if (floatingBorrowLingerString.Length == 1)
                    {
                        lingerTime = Convert.ToInt32(floatingBorrowLingerString[0]);
                    }
                    else
                    {
                       lingerTime = Convert.ToInt32(floatingBorrowLingerString[1]);
                }
                }	

                //Check for the special user name indicating a borrowed node locked license
                if (user == Common.User.ActivatedLicensesUserName)
                {
                    borrowed = true;
                }

                //Check for the occurance of multiple licenses, and return the number of licenses, default is 1
                //Source string to parse from:
                //user host /dev/tty (v161.0) (server:527/27011 1285), start Wed 7/12 14:48, 5 licenses
                //Source string where the handle (used for borrowing) comes with no indication for multiple
                //user host /dev/ttypc (v0.0) (server 814/3000), start Fri 7/21 14:21 (linger: 0)
                var NumberOfLicenses = 1;
                // Only searched when the date ended at a delimiter. The count is the text between
                // the last ", " and " licenses"; in the example that is " 5", which converts to 5
                // despite the leading space.
                if(indexOfNumberOfLicenses!=-1)
                {
                    string nLicensesIndicator = " licenses";
                    var indexOfMultiple = licInUseLine.IndexOf(nLicensesIndicator, indexOfNumberOfLicenses);
                    if (indexOfMultiple != -1)
                    {
                        var subSString =licInUseLine.Substring(0, indexOfMultiple);
                        var startOfMultipleNumber = subSString.LastIndexOf(", ") + 1;
                       
                        NumberOfLicenses = Convert.ToInt32(licInUseLine.Substring(startOfMultipleNumber, indexOfMultiple - startOfMultipleNumber));

                    }
                }

                // The line is assembled only when info logging is on.
                if (PluginLogger.Instance().IsInfoEnabled)
                {
                    StringBuilder logLine = new StringBuilder("userName: ");
                    logLine.Append(user);
                    logLine.Append("  computerName: ");
                    logLine.Append(computerName);
                    logLine.Append("  VendorString: ");
                    logLine.Append(vendorString);
                    logLine.Append("  passwd: ");
                    logLine.Append(passWd);
                    logLine.Append("  license server name: ");
                    logLine.Append(licenseServerName);
                    logLine.Append("  port: ");
                    logLine.Append(port);
                    logLine.Append("  handle: ");
                    logLine.Append(handle);
                    logLine.Append("  UTC startingDate: ");
                    logLine.Append(startingDate.ToString("G"));
                    if (borrowed)
                    {
                        logLine.Append("   Borrowed. Linger time: ");
                        logLine.Append(lingerTime.ToString());
                    }

                    if (NumberOfLicenses > 1)
                    {
                        logLine.Append("   Number of Licenses: ");
                        logLine.Append(NumberOfLicenses.ToString());
                    }

                    logLine.Append("  Original Line: ");
                    logLine.Append(licInUseLine);
                    PluginLogger.Instance().Info(logLine.ToString());
                }

                // CalculateStartingDate returns this sentinel when no year fits, so the usage is
                // dropped rather than given a false start time.
                if (startingDate == (DateTime)SqlDateTime.MinValue)
                {
                    PluginLogger.Instance()
                        .Warn("The parsing of start date was failed. Skipping license usage line.");
                    return null;
                }
                else
                {
                    ILicenseInUse toReturn = new LicenseUsage();
                    toReturn.Borrowed = borrowed ? 1 : 0;
                    // A non-numeric handle or port throws here and ends in the catch, which also
                    // returns null.
                    toReturn.Handle = Convert.ToInt32(handle);
                    toReturn.LingerTime = lingerTime;
                    toReturn.NumOfLicenses = NumberOfLicenses;
                    toReturn.Password = passWd;
                    toReturn.LmStartTime = startingDate;
                    toReturn.LicenseUser = new User(user);
                    toReturn.VendorString = vendorString;
                    toReturn.WorkstationName = computerName;
                    toReturn.ServerName = licenseServerName;
                    toReturn.ServerPort = Convert.ToInt32(port);
                    return toReturn;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error($"Error analyzing line: {licInUseLine}", ex);
                return null;
            }
        }

        /// <summary>
        /// With no year in the pattern, the parse uses the current year, and .NET rejects the text
        /// when the weekday does not match that date. The code then retries with requestDateYear
        /// and then with the year before it. Example: "Wed 7/12 14:48" parses only in a year where
        /// 12 July is a Wednesday. The parsed time is converted to UTC, and if all three attempts
        /// fail the method returns SqlDateTime.MinValue.
        /// </summary>
        protected DateTime CalculateStartingDate(string startingDateStr,
            string licInUseLine,
            CommandExecutionEnvironment commandExecutionEnvironment,
            TimeZoneInfo timeZone,
            int requestDateYear)
        {
            var provider = new DateTimeFormatInfo();
            provider.FullDateTimePattern = "ddd M/d H:m";
            DateTime currentDate = (DateTime)SqlDateTime.MinValue, recentDate = (DateTime)SqlDateTime.MinValue;

            //convert to UTC if necessary from the coller machine, must keep the same timeZone currently assumed on caller machine
            if (DateTime.TryParseExact(startingDateStr, "ddd M/d H:m", provider, DateTimeStyles.None, out currentDate))
            {
                if (commandExecutionEnvironment == CommandExecutionEnvironment.Command)
                {
                    // For the Command environment, the unspecified-kind time is read as a time in
                    // the given time zone; otherwise ToUniversalTime treats it as local time on
                    // this machine.
                    recentDate = TimeZoneInfo.ConvertTimeToUtc(currentDate, timeZone);
                }
                else
                {
                    recentDate = currentDate.ToUniversalTime();
                }

                PluginLogger.Instance()
                    .Info(string.Format("Success reading start date: {0} for the current year", startingDateStr));
            }
            else
            {
                PluginLogger.Instance()
                    .Info(string.Format("Problem with date format: {0}. Full line: {1}", startingDateStr, licInUseLine));
                PluginLogger.Instance().Info("Checking if there was a previous year");
                if (DateTime.TryParseExact(string.Format("{0} {1}", startingDateStr, requestDateYear),
                    "ddd M/d H:m yyyy", provider,
                    DateTimeStyles.None,
                    out currentDate))
                {
                    PluginLogger.Instance()
                        .Info(string.Format("Success reading start date: {0} for request time year {1}",
                            startingDateStr,
                            requestDateYear));
                    if (commandExecutionEnvironment == CommandExecutionEnvironment.Command)
                    {
                        recentDate = TimeZoneInfo.ConvertTimeToUtc(currentDate, timeZone);
                    }
                    else
                    {
                        recentDate = currentDate.ToUniversalTime();
                    }
                }
                else if (DateTime.TryParseExact(string.Format("{0} {1}", startingDateStr, requestDateYear - 1),
                    "ddd M/d H:m yyyy", provider,
                    DateTimeStyles.None,
                    out currentDate))
                {
                    PluginLogger.Instance()
                        .Info(string.Format("Success reading start date: {0} for last year {1}",
                            startingDateStr,
                            requestDateYear));
                    if (commandExecutionEnvironment == CommandExecutionEnvironment.Command)
                    {
                        recentDate = TimeZoneInfo.ConvertTimeToUtc(currentDate, timeZone);
                    }
                    else
                    {
                        recentDate = currentDate.ToUniversalTime();
                    }
                }
                else
                {
                    PluginLogger.Instance()
                        .Error(string.Format(
                        "Problem with date format (not current and not last year): {0}. Full line: {1}", startingDateStr,
                        licInUseLine));
                    recentDate = (DateTime)SqlDateTime.MinValue;
                }
            }

            return recentDate;
        }


        /// <summary>
        /// Reports the outcome of the last product line that was parsed, not of the whole report.
        /// </summary>
        public bool Valid
        {
            get { return _valid; }
        }
    }
}
