/*
 * Parses LM-X license server output into features, current users, denials, server status and log
 * actions. Analyze and GetDenials both walk FEATURE elements and, for each one, put a fresh
 * feature in the _lic field. GetFeatureAttribute fills that feature, and GetUsages or the denial
 * loop then read it. Before any time parsing, each public entry point sets _timeZone, which
 * ConvertTimeTo_UTC uses to turn server-local text times into UTC. The STAT_VERSION attribute
 * decides where in the document features and status attributes are found.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.LMX
{
    public class LMXAnalyzerLogic
    {
        #region Private members

        /// <summary>
        /// The feature currently being built: set per FEATURE node, filled by GetFeatureAttribute,
        /// then read by GetUsages and passed to each denial event.
        /// </summary>
        ILicenseManagerFeature _lic;
        TimeZoneInfo _timeZone;
        /// <summary>
        /// Vendor name for log actions. It starts empty and is filled from the broker's value or
        /// from a "Serving licenses for vendor" log line. It stays set across GetLogs calls on the
        /// same instance.
        /// </summary>
        string _logVendorName;

        #endregion

        #region Constants strings

        public const string UptimeName = "UPTIME";
        /// <summary>
        /// Format of CHECKOUT_TIME and BORROW_EXPIRE_TIME values, which carry minutes but no
        /// seconds.
        /// </summary>
        internal static readonly string _defaultTimeFormat = "yyyy-MM-dd HH:mm";
        private const string STATUS = "STATUS";
        private const string ERROR_MESSAGE = "ERROR_MESSAGE";

        #endregion

        #region Main LMX Output

        /// <summary>
        /// Returns the value of the last attribute named VENDOR, or an empty string if there is
        /// none.
        /// </summary>
        string GetLMXVendorName(XmlAttributeCollection LMXVendorAttribute)
        {
            string vendorName = "";
            foreach (XmlAttribute attribute in LMXVendorAttribute)
            {
                // Print the attribute name and value.
                if (attribute.Name == "VENDOR")
                {
                    PluginLogger.Instance().InfoFormat("Vendor name: {0}", attribute.Value);
                    vendorName = attribute.Value;
                }
            }
            return vendorName;
        }

        #endregion

        #region LMX date format and HELPER functions

        /// <summary>
        /// Parses the text with the invariant culture, then treats the result as local time in
        /// _timeZone and converts it to UTC. If either step throws, the error is logged and
        /// SqlDateTime.MinValue is returned, so callers always get a value.
        /// </summary>
        internal DateTime ConvertTimeTo_UTC(string time, string format)
        {
            DateTime dateTime = SqlDateTime.MinValue.Value;

            CultureInfo enUS = CultureInfo.InvariantCulture;
            try
            {
                dateTime = DateTime.ParseExact(time, format, enUS);

                dateTime = TimeZoneInfo.ConvertTimeToUtc(dateTime, _timeZone);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(String.Format("Error parsing time: {0}", time), e);
            }

            return dateTime;
        }

        #endregion

        #region CreateUsersList

        /// <summary>
        /// Builds one usage entry per USER node from its attributes, in attribute order. Any
        /// exception while reading a node, for example a non-numeric USED_LICENSES, is logged and
        /// only that node is dropped.
        /// </summary>
        private List<ILicenseInUse> CreateUsersList(XmlNodeList xmlnodeUserlist, DateTime executionTime)
        {
            List<ILicenseInUse> licensesInUseList = new List<ILicenseInUse>();

            foreach (XmlNode node in xmlnodeUserlist)
            {
                // every node is of the form:
                // <USER NAME="user1" HOST="host1" VENDOR="MYVENDOR" CHECKOUT_TIME="2009-04-24 12:26" USED_LICENSES="1" DEMANDED="1" PID="28733"/>

                try
                {
                    ILicenseInUse licUsage = new LicenseUsage();
                    // Each entry starts with an empty password; nothing here sets it again.
                    licUsage.Password = "";

                    foreach (XmlAttribute attrib in node.Attributes)
                    {
                        var attrName = attrib.Name;
                        switch (attrName)
                        {
                            case "NAME":
                                licUsage.LicenseUser = new User(attrib.Value);

                                break;

                            case "HOST":
                                licUsage.WorkstationName = attrib.Value;

                                break;

                            case "USED_LICENSES":
                                licUsage.NumOfLicenses = int.Parse(attrib.Value);
                                break;

                            case "CHECKOUT_TIME":
                                licUsage.LmStartTime = ConvertTimeTo_UTC(attrib.Value, _defaultTimeFormat);
                                break;

                            case "BORROW_EXPIRE_TIME":
                                // The presence of a borrow expiry marks the usage as borrowed. Its
                                // linger time is the expiry minus the execution time, in whole
                                // seconds: an expiry two hours after execution gives 7200.
                                DateTime borrowExpireTime = ConvertTimeTo_UTC(attrib.Value, _defaultTimeFormat);

                                // Set Borrowed to true
                                licUsage.Borrowed = 1; // True

                                // Set LingerTime - In seconds
                                licUsage.LingerTime = Convert.ToInt32(borrowExpireTime.Subtract(executionTime).TotalSeconds);

                                PluginLogger.Instance().InfoFormat(
                                    "Feature is borrowed. Expiration time (UTC) is: {0}. Execution time (UTC) is:{1}. Linger time (the number of seconds since start time) will be: {2}",
                                    borrowExpireTime, executionTime, licUsage.LingerTime);

                                break;
                            case "SHARE_CUSTOM":
                            case "SHARE_USER":
                            case "SHARE_HOST":
                                // The share values are joined with no separator, in the order the
                                // attributes appear: SHARE_USER "user1" followed by SHARE_HOST
                                // "host1" gives "user1host1".
                                licUsage.GroupByValue = licUsage.GroupByValue == null ? attrib.Value : licUsage.GroupByValue + attrib.Value;
                                break;

                            default:
                                //Ignore any other values;
                                break;
                        }
                    }
                    // This log line reads LicenseUser.UserName, so a node without a NAME attribute
                    // throws here and is dropped by the catch below.
                    PluginLogger.Instance().InfoFormat("User name: {0} User host: {1} Num of licenses in use: {2} Start date: {3} group by string: {4} ", licUsage.LicenseUser.UserName,
                                        licUsage.WorkstationName, licUsage.NumOfLicenses, licUsage.LmStartTime, licUsage.GroupByValue);

                    licensesInUseList.Add(licUsage);
                }
                catch (Exception e)
                {
                    PluginLogger.Instance().Error("Error reading users list", e);
                }
            }
            xmlnodeUserlist = null;

            return licensesInUseList;
        }

        #endregion

        #region GetFeatureAttribute

        /// <summary>
        /// Fills _lic from a FEATURE element's attributes. Each attribute has its own try, so a bad
        /// value only loses that field. After the loop the feature always has at least one
        /// expiration entry, and the first entry gets the feature's quantity.
        /// </summary>
        private void GetFeatureAttribute(XmlAttributeCollection attributeCollection)
        {
            foreach (XmlAttribute attribute in attributeCollection)
            {
                try
                {
                    string name = attribute.Name;
                    switch (name)
                    {
                        case "NAME":
                            _lic.Name = attribute.Value;
                            break;
                        case "END":
                            CultureInfo enUS = CultureInfo.InvariantCulture;
                            // END holds only a day, so the expiry is moved to 23:59 of that day to
                            // keep the whole day valid. It is not passed through the time zone
                            // conversion.
                            DateTime expirationDate = DateTime.ParseExact(attribute.Value, "yyyy-MM-dd", enUS);
                            expirationDate = expirationDate.AddHours(23).AddMinutes(59);

                            _lic.ExpirationDates = new List<IExpirationDate>();
                            _lic.ExpirationDates.Add(new FeatureExpirationDate { ExpirationDate = expirationDate });

                            break;
                        case "USED_LICENSES":
                            _lic.NumberOfLicensesInUse = int.Parse(attribute.Value);
                            break;
                        case "TOTAL_LICENSES":
                            // An UNLIMITED total and int.MaxValue are both stored as -99; any
                            // other value must parse as an int, or the catch leaves Quantity
                            // unset.
                            if (attribute.Value != "UNLIMITED" &&
                                attribute.Value != "2147483647")
                            {
                                _lic.Quantity = int.Parse(attribute.Value);
                            }
                            else
                            {
                                _lic.Quantity = -99;
                            }
                            break;
                        case "VENDOR":
                            _lic.Vendor = attribute.Value;
                            break;
                        case "VERSION":
                            _lic.Version = attribute.Value;
                            break;
                        case "SHARE":
                            break;
                    }
                }
                catch (Exception e)
                {
                    PluginLogger.Instance().Error("Error reading feature", e);
                }
            }

            // No expiration date in case we found none
            if (_lic.ExpirationDates == null)
            {
                _lic.ExpirationDates = new List<IExpirationDate>();
                _lic.ExpirationDates.Add(new FeatureExpirationDate { ExpirationDate = null });
            }

            // Assume one expiration date for the admin
            _lic.ExpirationDates[0].Quantity = _lic.Quantity;

            PluginLogger.Instance().InfoFormat("Feature name: {0} Feature expiration: {1} Feature use licenses: {2} Feature total licenses: {3} Vendor name: {4}"
                                , _lic.Name,
                                _lic.ExpirationDates[0].ExpirationDate,
                                _lic.NumberOfLicensesInUse,
                                _lic.Quantity,
                                _lic.Vendor);
        }

        #endregion

        #region Analyze dup_group

        private FLEXlmDupGroup AnalyzeDupGroup(string shareValue)
        {
            FLEXlmDupGroup groups = FLEXlmDupGroup.None;

            PluginLogger.Instance().InfoFormat("Analyzing LMX license policy for values:{0}", shareValue);
            if (shareValue != null)
            {
                string[] vals = shareValue.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string val in vals)
                {
                    FLEXlmDupGroup gr = FLEXlmDupGroup.None;
                    switch (val.Trim())
                    {
                        case "CUSTOM":
                            PluginLogger.Instance().Debug("Found CUSTOM");
                            gr = FLEXlmDupGroup.Custom;
                            break;
                        case "USER":
                            PluginLogger.Instance().Debug("Found USER");
                            gr = FLEXlmDupGroup.User;
                            break;
                        case "HOST":
                            PluginLogger.Instance().Debug("Found HOST");
                            gr = FLEXlmDupGroup.Host;
                            break;
                        case "VIRTUAL":
                            PluginLogger.Instance().Debug("Found VIRTUAL. Ignoring");
                            break;
                        case "TERMINALSERVER":
                            PluginLogger.Instance().Warn("Found TERMINALSERVER. Ignoring");
                            break;
                        case "SINGLE":
                            PluginLogger.Instance().Warn("Found SINGLE. Ignoring");
                            break;
                        default:
                            PluginLogger.Instance().WarnFormat("Found unrecognized value: {0}. Ignoring", val);
                            break;
                    }

                    if (gr != FLEXlmDupGroup.None)
                    {
                        if (groups == FLEXlmDupGroup.None)
                        {
                            groups = gr;
                        }
                        else
                        {
                            groups |= gr;
                        }
                    }
                }
            }
            PluginLogger.Instance().InfoFormat("Result is: {0}", groups);
            return groups;
        }

        #endregion

        #region GetUsages

        /// <summary>
        /// Users are read from USER children of the feature. When there are none and a USED child
        /// exists, USED/USER is tried instead. The list is stored on _lic even when empty.
        /// </summary>
        private void GetUsages(XmlNode node,DateTime executionTime)
        {
            XmlNodeList xmlnodeUserlist = node.SelectNodes("USER");
            if (xmlnodeUserlist.Count == 0 && node.SelectSingleNode("USED") != null)
            {
                xmlnodeUserlist = node.SelectNodes("USED/USER");
            }

            if (xmlnodeUserlist != null)
            {
                List<ILicenseInUse> usersList = CreateUsersList(xmlnodeUserlist, executionTime);

                if (usersList != null && usersList.Count > 0)
                {
                    // Every usage inherits the type and version of its feature, so
                    // GetFeatureAttribute must have run on _lic before this.
                    usersList.ForEach(u =>
                    {
                        u.LicenseType = _lic.LicenseType;
                        u.LicenseVersion = _lic.Version;
                    });
                }

                _lic.ActiveLicenses = usersList;
            }
        }

        #endregion

        /// <summary>
        /// Entry point for a usage document. The header is filled first, then each FEATURE node
        /// becomes one feature in the result. A feature that throws is logged and left out, and the
        /// rest continue.
        /// </summary>
        public ILicenseManagerAnalysis Analyze(XmlDocument xmldoc, TimeZoneInfo timeZone,DateTime executionTime)
        {
            // Must be set before any time is parsed, because ConvertTimeTo_UTC reads it.
            _timeZone = timeZone;
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
            analysis.Features = new List<ILicenseManagerFeature>();

            AnalyzeHeader(xmldoc, analysis.Header);

            var lmxVersion = GetLMXVersion(xmldoc);
            string vendorName = "";
            XmlNodeList xmlNodeList = null;
            // From 3.3.2 on, features sit under LICENSE_PATH and carry their own VENDOR. Older
            // output keeps them under the root, with the vendor as a root attribute.
            if (lmxVersion >= new Version(3, 3, 2))
            {
                xmlNodeList = xmldoc.SelectNodes("//LM-X/LICENSE_PATH/FEATURE");
            }
            else
            {
                XmlAttributeCollection LMXVendorAttribute = xmldoc.DocumentElement.Attributes;
                vendorName = GetLMXVendorName(LMXVendorAttribute);
                xmlNodeList = xmldoc.SelectNodes("//LM-X/FEATURE");
            }

            foreach (XmlNode node in xmlNodeList)
            {
                try
                {
                    _lic = new LicenseManagerFeature();
                    GetFeatureAttribute(node.Attributes);

                    // USERS - FEATURES USAGE
                    GetUsages(node, executionTime);

                    if (_lic != null)
                    {
                        // A feature without its own vendor gets the root vendor, which stays empty
                        // for 3.3.2 and later.
                        if (_lic.Vendor == null || _lic.Vendor.Trim() == "")
                        {
                            _lic.Vendor = vendorName;
                        }
                        analysis.Features.Add(_lic);
                    }
                }
                catch (Exception e)
                {
                    PluginLogger.Instance().Error("Error analyzing LM-X", e);
                }
            }

            return analysis;
        }

        /// <summary>
        /// Clears the request time and then sets the status from the XML.
        /// </summary>
        private void AnalyzeHeader(XmlDocument xmldoc, ILicenseManagerHeader header)
        {
            header.RequestTimeUtc = null;

            AnalyzeStatus(xmldoc, header);
        }

        /*  <LM-X>
                <LICENSE_PATH>
                    <DENIALS QUEUED="0">
                        <USER NAME="user1"  HOST="host1"  FLAGS="LK_UNAVAILABLE"  DEMANDED="1"  REASON="All licenses in use"  TIME="2008-05-04 11:43:4.109"  PID="12327"/>
                    </DENIALS>
                </LICENSE_PATH>
            </LM-X>
        */
        public IList<ILogAction> GetDenials(TimeZoneInfo timeZone, XmlDocument xmlDoc)
        {
            IList<ILogAction> logActions = new List<ILogAction>();

            _timeZone = timeZone;
            
            try
            {
                XmlNodeList xmlNodeList = xmlDoc.SelectNodes("//LM-X/LICENSE_PATH/FEATURE");
                foreach (XmlNode node in xmlNodeList)
                {
                    _lic = new LicenseManagerFeature();

                    GetFeatureAttribute(node.Attributes);

                    XmlNode denialsNode = node.SelectSingleNode("DENIALS");

                    if (denialsNode != null)
                    {
                        foreach (XmlNode userNode in denialsNode.SelectNodes("USER"))
                        {
                            // The logic instance itself is passed along with the user node and the
                            // current feature.
                            var licAction = new LMXEvent(userNode, _lic, this);
                            logActions.Add(licAction);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Warn("GetDenials failed, no denials is paring", e);
            }

            return logActions;
        }

        /// <summary>
        /// Reads the status from the version-dependent info element. An UPTIME attribute means OK.
        /// Otherwise the status is Error: a STATUS of "ERROR" gives ServerError and any other value
        /// gives NetworkError, and ERROR_MESSAGE, if present, becomes the message. If the element
        /// is missing, or an exception is caught, the header stays as it was.
        /// </summary>
        private void AnalyzeStatus(XmlDocument xmlDoc, ILicenseManagerHeader header)
        {
            try
            {
                string infoPath = this.GetInfoPath(xmlDoc);
                XmlNode node = xmlDoc.SelectSingleNode(infoPath);
                if (node != null)
                {
                    var uptime = node.Attributes.GetNamedItem(UptimeName);
                    if (uptime != null)
                    {
                        header.Status = LicenseManagerStatus.OK;
                        header.StatusDescription = new OutputState
                        {
                            Key = OutputStateKey.OK,
                            Message = ""
                        };
                    }
                    else
                    {
                        header.Status = LicenseManagerStatus.Error;

                        var errorValue = node.Attributes.GetNamedItem(STATUS);
                        var outputStateInfo = new OutputState { Key = OutputStateKey.NetworkError, Message = "ERROR" };
                        if (errorValue.InnerText == "ERROR")
                        {
                            outputStateInfo.Key = OutputStateKey.ServerError;
                        }
                        else
                        {
                            outputStateInfo.Key = OutputStateKey.NetworkError;
                        }
                        header.StatusDescription.Key = outputStateInfo.Key;
                        var errorMessageNode = node.Attributes.GetNamedItem(ERROR_MESSAGE);
                        if (errorMessageNode != null)
                        {
                            header.StatusDescription.Message = errorMessageNode.InnerText;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Warn("GetStatus failed, using default UNKNOWN status", e);
            }
        }

        string GetInfoPath(XmlDocument xmlDoc)
        {
            string infoPath = null;
            var lmxVersion = GetLMXVersion(xmlDoc);
            if (lmxVersion >= new Version(3, 3, 2))
            {
                infoPath = "//LM-X/LICENSE_PATH";
            }
            else
            {
                infoPath = "//LM-X";
            }
            return infoPath;
        }

        /// <summary>
        /// Turns STAT_VERSION into a Version by dropping the dots and putting one after every
        /// character. For example, "3.32" becomes "332", then "3.3.2.", and removing the trailing
        /// dot gives 3.3.2. A missing, unparsable or failing value falls back to 3.3.3, which picks
        /// the newer layout.
        /// </summary>
        Version GetLMXVersion(XmlDocument xmlDoc)
        {
            var version = new Version(3, 3, 3);
            try
            {
                var element = xmlDoc.DocumentElement;
                if (element.Attributes["STAT_VERSION"] != null)
                {
                    var versionString = System.Text.RegularExpressions.Regex.Replace(
                        element.Attributes["STAT_VERSION"].Value.Trim().Replace(".", ""), ".{1}", "$0.");
                    if (!Version.TryParse(versionString.Remove(versionString.Length - 1), out version))
                    {
                        PluginLogger.Instance().Error(
                            string.Format(
                                "Can't parse lm-x version: {0}. A version newer than 3.33 will be assumed",
                                element.Attributes["STAT_VERSION"].Value));
                        version = new Version(3, 3, 3);
                    }
                }
                else
                {
                    PluginLogger.Instance().Error(
                        "STAT_VERSION attribute was not found. A version newer than 3.33 will be assumed");
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Can't parse LM-X version. A version newer than 3.33 will be assumed", ex);
                version = new Version(3, 3, 3);
            }

            PluginLogger.Instance().DebugFormat("LM-X version: {0}", version);
            return version;
        }

        /// <summary>
        /// Reads lines until one contains "Uptime", which is case-sensitive, and returns OK. If the
        /// stream ends first, the result is Unknown.
        /// </summary>
        public LicenseManagerStatus AnalyzeNodeStatus(StreamReader output, TimeZoneInfo timeZone)
        {
            LicenseManagerStatus ret = LicenseManagerStatus.Unknown;
            var lastCheck = output.ReadLine();
            while (lastCheck != null)
            {
                if (lastCheck.Contains("Uptime"))
                {
                    ret = LicenseManagerStatus.OK;
                    break;
                }
                lastCheck = output.ReadLine();
            }

            return ret;
        }

        #region Log actions regex

        private static readonly string _logTemplateActionOUT = "CHECKOUT";
        private static readonly string _logTemplateActionIN = "CHECKIN";
        private static readonly string _logTemplateVendor = "Serving licenses for vendor";

        /// <summary>
        /// Captures everything between the first "[" and the last "]" of the text it is given.
        /// </summary>
        private static Regex _logActionTime = new Regex(@"\[(?<date_time>.+)\]");

        /// <summary>
        /// Expects "by USER@HOST [...]: FEATURE", optionally followed by " (N licenses)". The user
        /// part is greedy, so it runs to the last "@" before whitespace.
        /// </summary>
        private static Regex _logAction = new Regex(@"by (?<user_name>\S+)@(?<workstation>\S+) \[.*\]: (?<feature_name>\S+)( \((?<num_of_lic>\S+) licenses\))?");

        /// <summary>
        /// Turns log lines into check-in and check-out actions. Lines with no "]", with nothing
        /// after "] ", or with another message type are skipped. A vendor line changes the vendor
        /// for the lines after it. For example, "[T] CHECKOUT by user1@host1 [x]: FEAT1 (2
        /// licenses)" gives OUT, user1, host1, FEAT1 and 2 licenses, with T parsed as yyyy-MM-dd
        /// HH:mm:ss local time.
        /// </summary>
        internal IList<ILogAction> GetLogs(TimeZoneInfo timeZone, string[] logActionData, string vendorFromBroker)
        {
            IList<ILogAction> logActions = new List<ILogAction>();

            int numOfLicenses;

            int firstBracketIndex;

            _timeZone = timeZone;
            // The broker's vendor is only a fallback. Once a value is set here or from a log line,
            // it is kept for later calls.
            if (string.IsNullOrEmpty(_logVendorName))
            {
                _logVendorName = vendorFromBroker;
            }

            char[] chars = new char[] { ' ', '.' };

            foreach (var logActionLine in logActionData)
            {
                var trimmedLine = logActionLine.Trim();
                firstBracketIndex = logActionLine.IndexOf(']');
                if (firstBracketIndex <0)
                {
                    PluginLogger.Instance().ErrorFormat("Time parsing failed for line: [{0}], ignore", logActionLine);
                    continue;
                }
                if (firstBracketIndex >= trimmedLine.Length - 2)
                {
                    continue;
                }

                Match dateTimeMatch = _logActionTime.Match(trimmedLine.Substring(0, firstBracketIndex + 1));
                if (!dateTimeMatch.Success)
                {
                    PluginLogger.Instance().ErrorFormat("Time parsing failed for line: [{0}], ignore", logActionLine);
                    continue;
                }

                LogAction logAction = new LogAction();
                // The action text starts two characters after the first "]", skipping the bracket
                // and the space after it.
                var actionText = trimmedLine.Substring(firstBracketIndex+2).TrimStart();

               

                if (actionText.StartsWith(_logTemplateActionIN))
                {
                    logAction.ActionType = LogAction.IN;
                    logAction.Value = OutInValue.In;
                    actionText = actionText.Substring(_logTemplateActionIN.Length);
                }
                else if (actionText.StartsWith(_logTemplateActionOUT))
                {
                    logAction.ActionType = LogAction.OUT;
                    logAction.Value = OutInValue.Out;
                    actionText = actionText.Substring(_logTemplateActionOUT.Length);
                }
                else if (actionText.StartsWith(_logTemplateVendor))
                {
                    // Leading and trailing spaces and dots are trimmed, so "Serving licenses for
                    // vendor V1." gives "V1".
                    _logVendorName = actionText.Substring(_logTemplateVendor.Length).Trim(chars);
                    PluginLogger.Instance().InfoFormat("The vendor received from the Logs: {0}", _logVendorName);
                    continue;
                }
                else
                {
                    continue;
                }

                Match actionMatch = _logAction.Match(actionText.Trim());

                if (!actionMatch.Success)
                {
                    PluginLogger.Instance().ErrorFormat("Log parsing failed for line: {0}, ignore", logActionLine);
                    continue;
                }
                // Without the "(N licenses)" part a line counts as one license. A count that does
                // not parse as an int drops the line.
                if (string.IsNullOrEmpty(actionMatch.Groups["num_of_lic"].Value))
                {
                    numOfLicenses = 1;
                }
                else if (!int.TryParse(actionMatch.Groups["num_of_lic"].Value, out numOfLicenses))
                {
                    PluginLogger.Instance().ErrorFormat("Number of License parsing failed for line: {0}, ignore", logActionLine);
                    continue;
                }

                logAction.NumOfLicenses = numOfLicenses;
                logAction.UserName = actionMatch.Groups["user_name"].Value;
                logAction.WorkstationName = actionMatch.Groups["workstation"].Value;
                logAction.FeatureName = actionMatch.Groups["feature_name"].Value;
                logAction.ActionTimeStr = dateTimeMatch.Groups["date_time"].Value;
                logAction.ActionTimeUtc = ConvertTimeTo_UTC(logAction.ActionTimeStr, "yyyy-MM-dd HH:mm:ss");
                logAction.Vendor = _logVendorName;

                logActions.Add(logAction);
            }

            return logActions;
        }

        #endregion
    }
}
