/*
 * Turns lines of a license-server report log into ILogAction records. An ISV line, or a SetVendor
 * call, sets the vendor name that every later IN, OUT and DENY line is stamped with, so it must
 * come before that vendor's action lines. AnalyzeInOutLine sends a line to the IN or OUT parser by
 * its type, and AnalyzeDeniedLine parses a denial and sorts its numeric reason code into a
 * message, a DenialType and a DenialCategory. Lines that fail to parse are logged and come back as
 * null rather than throwing. CheckIfActionsAreCoupled matches two actions by feature, vendor, user
 * and workstation, then by timestamp, either exactly or within a window of seconds checked by
 * AreInTimeRange.
 */
using BravaTia.LicenseManager.Plugin.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    /// <summary>
    /// Each instance keeps the current vendor, so one instance should read one log in line order.
    /// The regexes and the denial message table are static and shared by all instances.
    /// </summary>
    public class RLMLogActionsAnalyzer
    {
        /// <summary>
        /// The constructor replaces this default with its logger argument. The methods below log
        /// through PluginLogger.Instance() and not through this field.
        /// </summary>
        protected log4net.ILog _logger = PluginLogger.Instance();
        /// <summary>
        /// Matches a debug-style line: a "month/day hour:minute" timestamp with no seconds, a
        /// vendor in parentheses, an IN, OUT or DENIED action, a feature, a "v"-prefixed version,
        /// user@workstation and an optional "(n licenses)" count.
        /// </summary>
        private static Regex REG_DEBUG_INOUT_LINE = new Regex(@"(?<timestamp>(([0-9]|0[0-9]|1[1-2])/([0-9]|0[0-9]|[1-2][0-9]|3[0-1]) ([0-9]|0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]))\s*\((?<vendor>.*?)\)\s*(?<action>IN|OUT|DENIED):\s*\(.*?\)\s*(?<feature>.*)\s*v(?<version>.*)\s+by\s+(?<username>\S*)@(?<workstation>\S*)(\s*\((?<count>\d+)?\slicenses\))?");

        //IN REPORT LOG    
        //IN <feature> <version>  <user>   <host>  "<special>"   <#licenses><current used licenses> <reusing count> <server handle> date    [options]
        private static Regex REG_REPORT_IN_LINE = new Regex(@"IN\s+\d+\s+(?<feature>.*)\s+(?<version>.*)\s+(?<username>\S*)\s+(?<workstation>\S*)\s+(?<isv_def>\"".*\"")\s+(?<count>\d*)\s+(?<cur_use>\d*)\s+(?<cur_resuse>\d*)\s+(?<server_handle>[a-fA-F0-9]+)\s+(?<timestamp>(([0-9]|0[0-9]|1[0-2])/([0-9]|0[0-9]|[1-2][0-9]|3[0-1]) ([0-9]|0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]))");

        //OUT REPORT LOG 
        //OUT <feature> <version>  <pool> <user> <host>  "<special>"   <#licenses><current used licenses> <reusing count> <server handle> [<share_token_handle>] [<process ID>] [<encrypted project path>] [<encrypted requested product string>] [<encrypted requested product version string>] [options] date
        private static Regex REG_REPORT_OUT_LINE = new Regex(@"OUT\s+(?<feature>.*)\s+(?<version>.*)\s+(?<pool>.*)\s+(?<username>\S*)\s+(?<workstation>\S*)\s+(?<isv_def>\"".*\"")\s+(?<count>\d*)\s+(?<cur_use>\d*)\s+(?<cur_resuse>\d*)\s+(?<server_handle>[a-fA-F0-9]+)\s+(?<share_handle>[a-fA-F0-9]+)\s+(?<process_id>[a-fA-F0-9]+)\s+(?<project>\"".*\"")\s+(?<requested_product>\"".*\"")\s+(?<requested_ver>\"".*\"")\s+(?<timestamp>(([0-9]|0[0-9]|1[0-2])/([0-9]|0[0-9]|[1-2][0-9]|3[0-1]) ([0-9]|0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]))");

        //DENY REPORT LOG
        //DENY <feature> <version> <user> <host> “<special>” <#licenses> <why> <last_attempt> [<process id>] date
        private static Regex REG_REPORT_DENY_LINE = new Regex(@"DENY\s+(?<feature>.*)\s+(?<version>.*)\s+(?<username>\S*)\s+(?<workstation>\S*)\s+(?<isv_def>\"".*\"")\s+(?<count>\d*)\s+(?<why>(-\d*)|0)\s+(?<last_attempt>\d*)\s+((?<process_id>[a-fA-F0-9]*)\s+)?(?<timestamp>(([0-9]|0[0-9]|1[0-2])/([0-9]|0[0-9]|[1-2][0-9]|3[0-1]) ([0-9]|0[0-9]|1[0-9]|2[0-3]):[0-5][0-9](:[0-5][0-9])?))");


        //ISV: 
        private static Regex REG_REPORT_ISV_LINE = new Regex(@"ISV: (?<isvname>\S+),.*");

        
        /// <summary>
        /// Vendor name copied into every parsed action. It stays null until AnalyzeISVLine matches
        /// or SetVendor is called, and it keeps its last value between lines.
        /// </summary>
        private string _curVendor;

        #region [helpers]
        /// <summary>
        /// Static and shared: it maps each negative denial reason code to its message and is filled
        /// once by InitDenialErrors.
        /// </summary>
        private static Dictionary<int, string> _DenialErrors = new Dictionary<int, string>();        
        private static void InitDenialErrors()
        {
            // The keys run from -1 to -58, each added once. A second run would make Add throw on a
            // duplicate key, which is why the constructor checks Count first.
            _DenialErrors.Add(-1, "No authorization for product");
            _DenialErrors.Add(-2, "Authorization is for another ISV");
            _DenialErrors.Add(-3, "Authorization has expired");
            _DenialErrors.Add(-4, "Wrong host for authorization");
            _DenialErrors.Add(-5, "Bad key in authorization");
            _DenialErrors.Add(-6, "Requested version not supported");
            _DenialErrors.Add(-7, "Bad date format - not permanent or dd - mm - yy");
            _DenialErrors.Add(-8, "Checkout request for too many licenses");
            _DenialErrors.Add(-9, "No license auth supplied to call");
            _DenialErrors.Add(-10, "On excludeall list");
            _DenialErrors.Add(-11, "On feature exclude list");
            _DenialErrors.Add(-12, "Not on the includeall list");
            _DenialErrors.Add(-13, "Not on the feature include list");
            _DenialErrors.Add(-14, "Request would go over license MAX");
            _DenialErrors.Add(-15, "License (rlm)removed by server");
            _DenialErrors.Add(-16, "Unexpected response from server");
            _DenialErrors.Add(-17, "Error communicating with server");
            _DenialErrors.Add(-18, "License server doesn't support this");
            _DenialErrors.Add(-19, "No license handle");
            _DenialErrors.Add(-20, "Server closed connection");
            _DenialErrors.Add(-21, "No heartbeat response received");
            _DenialErrors.Add(-22, "All licenses in use");
            _DenialErrors.Add(-23, "No hostid on uncounted license");
            _DenialErrors.Add(-24, "License timed out by server");
            _DenialErrors.Add(-25, "In queue for license");
            _DenialErrors.Add(-26, "License syntax error");
            _DenialErrors.Add(-27, "Roam time exceeds maximum");
            _DenialErrors.Add(-28, "Server does not know this license handle");
            _DenialErrors.Add(-29, "On roam exclude list");
            _DenialErrors.Add(-30, "Not on the roam include list");
            _DenialErrors.Add(-31, "Too many licenses roaming already");
            _DenialErrors.Add(-32, "License expires before roam period ends");
            _DenialErrors.Add(-33, "Problem with roam file");
            _DenialErrors.Add(-34, "Cannot check out rlm_roam license");
            _DenialErrors.Add(-35, "Wrong platform for client");
            _DenialErrors.Add(-36, "Wrong timezone for client");
            _DenialErrors.Add(-37, "License start date in the future");
            _DenialErrors.Add(-38, "Time() call failure");
            _DenialErrors.Add(-39, "Request goes over license soft_limit");
            _DenialErrors.Add(-40, "Clock setback detected");
            _DenialErrors.Add(-41, "Bad parameter to rlm_checkout()call");
            _DenialErrors.Add(-42, "Roam operations not allowed on failover server");
            _DenialErrors.Add(-43, "Bad hostname in license file or port@host");
            _DenialErrors.Add(-44, "Application is inactive");
            _DenialErrors.Add(-45, "User is not on the named - user list");
            _DenialErrors.Add(-46, "Terminal server / remote desktop disabled");
            _DenialErrors.Add(-47, "Running on Virtual Machines disabled");
            _DenialErrors.Add(-48, "Portable hostid removed");
            _DenialErrors.Add(-49, "Demo license has expired");
            _DenialErrors.Add(-50, "Failed host back up - failover server released license");
            _DenialErrors.Add(-51, "Server lost it's transferred license");
            _DenialErrors.Add(-52, "Incorrect password for product");
            _DenialErrors.Add(-53, "Metered licenses require server");
            _DenialErrors.Add(-54, "Not enough count for meter");
            _DenialErrors.Add(-55, "Roaming not allowed");
            _DenialErrors.Add(-56, "Can't reconnect to server");
            _DenialErrors.Add(-57, "None of these licenses can roam");
            _DenialErrors.Add(-58, "Server too old for this operation");
        }
        #endregion

        #region [constructors]
        public RLMLogActionsAnalyzer(log4net.ILog logger)
        {
            _logger = logger;
            // The table is filled only when it is empty, that is, on the first construction. Later
            // instances reuse it without adding keys again.
            if (_DenialErrors.Count == 0) { InitDenialErrors(); }
        }
        #endregion

        #region [public methods]        

        /// <summary>
        /// Takes the vendor name from an "ISV: name, ..." line. A line that does not match leaves
        /// the current vendor unchanged, and exceptions are logged rather than rethrown.
        /// </summary>
        public void AnalyzeISVLine(string line)
        {
            // Trim runs before the try block, so a null line throws here instead of being caught
            // below.
            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("ISV line: {0}", line));

            try
            {
                Match mISV = REG_REPORT_ISV_LINE.Match(line.Trim());
                if (mISV.Success == true)
                {
                    // The pattern is not anchored, and the name is the run of non-space characters
                    // before a comma; for example "ISV: abc, x" sets the vendor to "abc".
                    _curVendor = mISV.Groups["isvname"].Value;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing ISV line: {0}", line), ex);
            }
        }

        /// <summary>
        /// Sets the vendor directly, bypassing ISV-line parsing. The value, null included, is
        /// stamped on actions until the next SetVendor or successful AnalyzeISVLine.
        /// </summary>
        public void SetVendor(string VendorName)
        {
            _curVendor = VendorName;
        }

        /// <summary>
        /// Returns null when the line does not match or when parsing throws; the exception is
        /// logged here. The line must be non-null because it is trimmed before the try block.
        /// </summary>
        public ILogAction AnalyzeInOutLine(string lineType, string line)
        {
            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("{0} line: {1}", lineType, line));
            ILogAction logInOutAction = null;
            try
            {
                // Only an exact match with LogAction.OUT picks the OUT parser; any other lineType,
                // not just IN, is parsed as an IN line.
                if (lineType == LogAction.OUT)
                {
                    logInOutAction = AnalyzeLogOutActionLine(line);
                }
                else
                {
                    logInOutAction = AnalyzeLogInActionLine(line);
                }                
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing {0} line: {1}", lineType, line), ex);
            }
            return logInOutAction;
        }

        /// <summary>
        /// This version ignores resultLogActions and nextLine. It returns a new list holding
        /// newLogAction, or an empty list when newLogAction is null. Derived classes can override
        /// it to use the neighbouring context.
        /// </summary>
        public virtual IList<ILogAction> HandleAfterAnalyze(ref IList<ILogAction> resultLogActions, ILogAction newLogAction, string nextLine)
        {
            IList<ILogAction> logActions = new List<ILogAction>();
            if (newLogAction != null)
            {
                logActions.Add(newLogAction);
            }            
            return logActions;
        }

        /// <summary>
        /// currentAction and its FeatureName must be non-null, since Equals is called on the name.
        /// </summary>
        public virtual bool CheckIfActionsAreCoupled(ILogAction currentAction, ILogAction prevLogAction)
        {
            // The case-sensitive feature-name check gives one literal name a 1-second window.
            // Every other feature gets 0, which in the overload means an exact timestamp match.
            return CheckIfActionsAreCoupled(currentAction, prevLogAction, currentAction.FeatureName.Equals("MATLAB") ? 1 : 0);
        }

        /// <summary>
        /// Two actions are coupled only if all four identity fields match and their timestamps
        /// agree under the given window.
        /// </summary>
        protected bool CheckIfActionsAreCoupled(ILogAction currentAction, ILogAction prevLogAction, int timeRangeSeconds)
        {
            // string.Compare is case- and culture-sensitive here, and two null values compare as
            // equal, so actions that both lack a vendor still match.
            if (string.Compare(currentAction.FeatureName, prevLogAction.FeatureName) == 0 &&
                         string.Compare(currentAction.Vendor, prevLogAction.Vendor) == 0 &&
                         string.Compare(currentAction.UserName, prevLogAction.UserName) == 0 &&
                         string.Compare(currentAction.WorkstationName, prevLogAction.WorkstationName) == 0)
            {
                if (timeRangeSeconds == 0)
                {
                    // Compares the whole timestamp text, date included. For example, "01/15
                    // 12:59:00" and "01/15 12:59:01" are not coupled with a window of 0.
                    return currentAction.ActionTimeStr.Equals(prevLogAction.ActionTimeStr);
                }
                else
                {
                    // The previous action goes first and the current one second, because
                    // AreInTimeRange rejects a negative difference between consecutive entries.
                    return AreInTimeRange(new string[] { prevLogAction.ActionTimeStr, currentAction.ActionTimeStr }, timeRangeSeconds);
                }
            }
            return false;
        }        
        #endregion

        #region [protected methods]  
        /// <summary>
        /// The pattern needs "IN", a numeric token, feature, version, user, host, a quoted special
        /// field, three digit fields, a hex server handle and a "mm/dd hh:mm:ss" timestamp. The
        /// feature and version groups are greedy, so backtracking decides where they split. The
        /// vendor comes from _curVendor, not from the line.
        /// </summary>
        protected virtual ILogAction AnalyzeLogInActionLine(string line)
        {
            ILogAction logLine = null;
            // REPORT LOG: IN 160 matlab user pc "" 1 1 0 053775a4 01/15 12:59:00

            Match mLog = REG_REPORT_IN_LINE.Match(line.Trim());
            // A line that does not match is only logged as a warning, and the method returns null.
            if (mLog.Success)
            {
                // Each matched line yields a new LogAction with both ActionType and Value set to
                // IN.
                logLine = new LogAction();
                logLine.ActionTimeStr = mLog.Groups["timestamp"].Value;
                logLine.Vendor = _curVendor;
                logLine.ActionType = LogAction.IN;
                ((LogAction)logLine).Value = OutInValue.IN;

                logLine.FeatureName = mLog.Groups["feature"].Value;
                logLine.FeatureVersion = mLog.Groups["version"].Value;
                logLine.UserName = mLog.Groups["username"].Value;
                logLine.WorkstationName = mLog.Groups["workstation"].Value;

                // A successful match always includes the count group, even when it captured no
                // digits. An empty capture makes Convert.ToInt32 throw a FormatException, which
                // the caller's catch logs before returning null.
                if (mLog.Groups["count"].Success)
                {
                    logLine.NumOfLicenses = Convert.ToInt32(mLog.Groups["count"].Value);
                }
                else
                {
                    logLine.NumOfLicenses = 1;
                }
            }
            else
            {
                PluginLogger.Instance().WarnFormat("Could not parse REPORT log line to ILogAction. line ignored: {0}", line);
            }
            return logLine;
        }

        /// <summary>
        /// The OUT pattern has no leading numeric token. It adds a pool field, share and process
        /// hex handles, and three quoted strings before the timestamp, which must include seconds.
        /// The vendor again comes from _curVendor.
        /// </summary>
        protected virtual ILogAction AnalyzeLogOutActionLine(string line)
        {
            ILogAction logLine = null;
            // REPORT LOG00:  OUT 160 matlab 160 user pc "" 1 1 0 00000000 00000000 00000000 """" """" """" 01/15 12:59:00
            Match mLog = REG_REPORT_OUT_LINE.Match(line.Trim());
            // As with IN lines, a line that does not match gives a logged warning and a null
            // result.
            if (mLog.Success)
            {
                logLine = new LogAction();
                logLine.ActionTimeStr = mLog.Groups["timestamp"].Value;
                logLine.Vendor = _curVendor;
                logLine.ActionType = LogAction.OUT;
                ((LogAction)logLine).Value = OutInValue.OUT;

                logLine.FeatureName = mLog.Groups["feature"].Value;
                logLine.FeatureVersion = mLog.Groups["version"].Value;
                logLine.UserName = mLog.Groups["username"].Value;
                logLine.WorkstationName = mLog.Groups["workstation"].Value;

                // A count capture with no digits makes Convert.ToInt32 throw, and the exception
                // reaches AnalyzeInOutLine's catch.
                if (mLog.Groups["count"].Success)
                {
                    logLine.NumOfLicenses = Convert.ToInt32(mLog.Groups["count"].Value);
                }
                else
                {
                    logLine.NumOfLicenses = 1;
                }
            }
            else
            {
                PluginLogger.Instance().WarnFormat("Could not parse REPORT log line to ILogAction. line ignored: {0}", line);
            }
            return logLine;
        }

        /// <summary>
        /// Parses a DENY line into an action with ActionType DENIED, then classifies its reason
        /// code. It returns null when the line does not match or parsing throws; both are logged
        /// here.
        /// </summary>
        protected internal ILogAction AnalyzeDeniedLine(string line)
        {
            string lineType = "DENY";
            ILogAction denialLogLine = null;
            string denialMajorErr = "";
            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("{0} line: {1}", lineType, line));
            try
            {
                // The DENY pattern allows an optional process id and a timestamp with or without
                // seconds, unlike the IN and OUT patterns, which require seconds.
                Match mLog = REG_REPORT_DENY_LINE.Match(line.Trim());
                if (mLog.Success)
                {
                    denialLogLine = new LogAction();
                    denialLogLine.ActionTimeStr = mLog.Groups["timestamp"].Value;
                    denialLogLine.Vendor = _curVendor;
                    denialLogLine.ActionType = LogAction.DENIED;
                    ((LogAction)denialLogLine).Value = OutInValue.DENY;

                    denialLogLine.FeatureName = mLog.Groups["feature"].Value;
                    denialLogLine.FeatureVersion = mLog.Groups["version"].Value;
                    denialLogLine.UserName = mLog.Groups["username"].Value;
                    denialLogLine.WorkstationName = mLog.Groups["workstation"].Value;
                    // The why group captures either "0" or a minus sign followed by digits. It is
                    // converted and classified only in AnalyzeDenialError.
                    denialMajorErr = mLog.Groups["why"].Value;
                    // An empty count capture throws in Convert.ToInt32. The outer catch then logs
                    // the error and returns null for the whole line.
                    if (mLog.Groups["count"].Success)
                    {
                        denialLogLine.NumOfLicenses = Convert.ToInt32(mLog.Groups["count"].Value);
                    }
                    else
                    {
                        denialLogLine.NumOfLicenses = 1;
                    }
                }
                else
                {
                    PluginLogger.Instance().WarnFormat("Could not parse REPORT log line to ILogAction. line ignored: {0}", line);
                    denialLogLine = null;
                }
                // Only parsed lines are classified. AnalyzeDenialError catches its own errors, so
                // a bad reason code still leaves this action in the result.
                if (denialLogLine != null)
                {
                    AnalyzeDenialError(ref denialLogLine, line, denialMajorErr);
                    // Every denial returned from this method has IsFalseDenial set to the
                    // character '0'.
                    denialLogLine.IsFalseDenial = '0';
                }   
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing DENIED (logAction) line: {0}", line), ex);
                denialLogLine = null;
            }
            return denialLogLine;
        }
        /// <summary>
        /// The array must hold at least two time strings to be checked: null gives false and fewer
        /// than two gives true. For example, with a 1-second window, "01/15 23:59:59" then "01/16
        /// 00:00:00" parse to 23:59:59 and 0:00:00. The raw difference is -86399, which the
        /// midnight rule below turns into 1, so the result is true.
        /// </summary>
        protected bool AreInTimeRange(string[] actionTimeStrs, int timeRangeSeconds)
        {
            if (actionTimeStrs == null)
            {
                return false;
            }
            if (actionTimeStrs.Length < 2)
            {
                return true;
            }
            try
            {
                // TimeSpan.MinValue marks that no previous time has been read yet, so the first
                // entry is only stored.
                var prevActTime = TimeSpan.MinValue;
                foreach (var actionTimeStr in actionTimeStrs)
                {
                    // Only the text after the last space is parsed, so the date part is dropped. A
                    // string with no space has LastIndexOf return -1 and is parsed whole.
                    var actionTime = TimeSpan.Parse(actionTimeStr.Substring(actionTimeStr.LastIndexOf(' ') + 1));
                    if (prevActTime != TimeSpan.MinValue)
                    {
                        var sec = (actionTime - prevActTime).TotalSeconds;
                        // Because dates are ignored, a backwards step counts as a midnight
                        // crossing only when the previous hour is 23 and the current hour is 0. In
                        // that case one day is added before subtracting.
                        if ((sec < 0) && prevActTime.Hours == 23 && actionTime.Hours == 0)
                        {
                            sec = (actionTime.Add(new TimeSpan(1, 0, 0, 0)) - prevActTime).TotalSeconds;
                        }

                        // Each consecutive pair must be within 0 to timeRangeSeconds inclusive. A
                        // gap of exactly the window passes, while any other backwards step fails.
                        if (sec > timeRangeSeconds || sec < 0)
                        {
                            return false;
                        }
                    }
                    prevActTime = actionTime;
                }
                return true;
            }
            catch
            {
                // Any parse error, such as an unreadable time string or a null entry, makes the
                // range check fail rather than throw.
                return false;
            }
        }
        #endregion

        #region [private methods]      
        /// <summary>
        /// Fills in the numeric code, the message, the type and the category on the denial. For
        /// example, a why of "-22" gives "All licenses in use", DenialType.System and
        /// DenialCategory.BORROW. A conversion error is logged, and the denial's fields then stay
        /// as they were.
        /// </summary>
        private void AnalyzeDenialError(ref ILogAction denial, string line, string denialMajorErr)
        {
            try
            {
                //DENY REPORT LOG
                // DENY <feature> <version> <user> <host> “<special>” <#licenses> <why> <last_attempt> [<process id>] date

                denial.DenialMajorErr = Convert.ToInt32(denialMajorErr);
                // The parsed deny format carries a single why code, so the minor code is always
                // set to 0.
                denial.DenialMinorErr = 0;
                string denialErrorMsg;
                // The message is set only for codes found in the table. For "0" or any unlisted
                // code, DenialErrorMsg keeps whatever value it already had.
                if (_DenialErrors.TryGetValue(denial.DenialMajorErr, out denialErrorMsg))
                {
                    denial.DenialErrorMsg = denialErrorMsg;
                }

                switch (denial.DenialMajorErr)
                {
                    #region [Denial Type - System]
                    #region [CATEGORY - USER]

                    //-30	Not on the roam include list
                    case -30:
                    //-29	On roam exclude list
                    case -29:
                        {
                            // The two roam include and exclude list codes are the only System
                            // denials that get the USER category.
                            denial.DenialType = DenialType.System;
                            denial.DenialCategory = DenialCategory.USER;
                            break;
                        }
                    #endregion
                    #region [CATEGORY - BORROW]

                    //-31	Too many licenses roaming already
                    case -31:
                    //-22	All licenses in use
                    case -22:
                    //-14	Request would go over license MAX
                    case -14:
                    //-8	Checkout request for too many licenses
                    case -8:
                        {
                            // Capacity codes, where all licenses are taken or a request exceeds a
                            // limit, map to System and BORROW.
                            denial.DenialType = DenialType.System;
                            denial.DenialCategory = DenialCategory.BORROW;
                            break;
                        }
                    #endregion
                    #region [CATEGORY - LICENSING]
                    //-28	Server does not know this license handle
                    case -28:
                    //-15	License (rlm) removed by server
                    case -15:
                    //-3	Authorization has expired
                    case -3:
                    //-1	No authorization for product
                    case -1:
                        {
                            // Codes for expired, missing or server-removed authorizations map to
                            // System and LICENSING.
                            denial.DenialType = DenialType.System;
                            denial.DenialCategory = DenialCategory.LICENSING;
                            break;
                        }
                    #endregion
                    #endregion
                    #region [Denial Type - User]
                    #region [CATEGORY - USER]
                    //-45	User is not on the named-user list
                    case -45:
                    //-2	Authorization is for another ISV
                    case -2:
                        {
                            // Only -45 and -2 produce DenialType.User.
                            denial.DenialType = DenialType.User;
                            denial.DenialCategory = DenialCategory.USER;
                            break;
                        }
                    #endregion
                    #endregion
                    #region [Denial Type - Unknown]
                    #region [CATEGORY - Admin]
                    //-55	Roaming not allowed
                    case -55:
                    //-46	Terminal server / remote desktop disabled
                    case -46:
                    //-42	Roam operations not allowed on failover server
                    case -42:
                    //-27	Roam time exceeds maximum
                    case -27:
                    //-13	Not on the feature include list
                    case -13:
                    //-12	Not on the includeall list
                    case -12:
                    //-11	On feature exclude list
                    case -11:
                    //-10	On excludeall list
                    case -10:
                        {
                            // The administrative include and exclude list, roaming-policy and
                            // remote-desktop codes get type Unknown with category USER.
                            denial.DenialType = DenialType.Unknown;
                            denial.DenialCategory = DenialCategory.USER;
                            break;
                        }
                    #endregion
                    #region [CATEGORY - SERVER]
                    // All these codes share type Unknown and category SERVER. Their messages come
                    // from the table, for example -40 for a clock setback, -24 for a license timed
                    // out by the server and -58 for a server too old.
                    case -58:
                    case -56:
                    case -53:
                    case -51:
                    case -50:
                    case -48:
                    case -47:
                    case -44:
                    case -41:
                    case -40:
                    case -38:
                    case -33:
                    case -24:
                    case -21:
                    case -20:
                    case -19:
                    case -18:
                    case -17:
                    case -16:
                    case -9:
                        {
                            //-21	No heartbeat response received
                            //-20	Server closed connection
                            //-19	No license handle
                            //-18	License server doesn't support this
                            //-17	Error communicating with server
                            //-16	Unexpected response from server
                            //-9	No license auth supplied to call

                            denial.DenialType = DenialType.Unknown;
                            denial.DenialCategory = DenialCategory.SERVER;
                            break;
                        }
                    #endregion
                    #region [CATEGORY - BORROW]

                    //-54	Not enough count for meter
                    case -54:
                    //-39	Request goes over license soft_limit
                    case -39:
                    //-25	In queue for license
                    case -25:
                        {
                            // Queue, soft-limit and meter-count codes map to Unknown and BORROW.
                            denial.DenialType = DenialType.Unknown;
                            denial.DenialCategory = DenialCategory.BORROW;
                            break;
                        }
                    #endregion
                    #region [CATEGORY - LICENSING]
                    //-57	None of these licenses can roam
                    case -57:
                    //-52	Incorrect password for product
                    case -52:
                    //-49	Demo license has expired
                    case -49:
                    //-43	Bad hostname in license file or port@host
                    case -43:
                    //-37	License start date in the future
                    case -37:
                    //-36	Wrong timezone for client
                    case -36:
                    //-35	Wrong platform for client
                    case -35:
                    //-32	License expires before roam period ends
                    case -32:
                    //-26	License syntax error
                    case -26:
                    //-23	No hostid on uncounted license
                    case -23:
                    //-7	Bad date format - not permanent or dd-mm-yy
                    case -7:
                    //-6	Requested version not supported
                    case -6:
                    //-5	Bad key in authorization
                    case -5:
                    //-4	Wrong host for authorization
                    case -4:
                        {
                            // Codes about the license file, host, platform, timezone, dates or key
                            // map to Unknown and LICENSING.
                            denial.DenialType = DenialType.Unknown;
                            denial.DenialCategory = DenialCategory.LICENSING;
                            break;
                        }
                    #endregion
                    // The fallback handles a why of 0, -34 (which has a message but no case) and
                    // any code outside the table, giving Unknown for both type and category.
                    default:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.UNKNOWN;
                        break;
                        #endregion
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; the partly filled denial is not reset, and the caller
                // still returns it.
                PluginLogger.Instance().Error(string.Format("Error analyzing denial error. line: {0}", line), ex);
            }
        }
        #endregion
    }
}
