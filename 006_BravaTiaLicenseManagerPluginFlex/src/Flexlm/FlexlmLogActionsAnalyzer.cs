/*
 * Turns FLEXlm debug-log lines into ILogAction records and decides whether two actions belong
 * together. AnalyzeInOutLine and AnalyzeDeniedLine trim the line and require the action keyword
 * followed by a colon and space. They then pass it to AnalyzeLogActionLine, whose regex fills
 * time, vendor, action, feature, user, workstation, optional subfeature and license count. For
 * denials, the index returned with the action tells AnalyzeDenialError where to look for the
 * bracketed error text and codes, which are mapped to a denial type and category.
 * CheckIfActionsAreCoupled compares identity fields and timestamps, delegating windowed
 * comparisons to AreInTimeRange.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class FlexlmLogActionsAnalyzer
    {
        /// <summary>
        /// The logger
        /// </summary>
        protected ILog _logger = PluginLogger.Instance();

        /// <summary>
        /// Replaces the logger set by the field initializer with the one supplied; passing null
        /// leaves _logger null.
        /// </summary>
        public FlexlmLogActionsAnalyzer(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// In/Out line regex
        /// <example>17:31:18 (adskflex) IN: "AUTOCAD_AE" user@workstation</example>
        /// <remarks>Groups "feature" can contain quotations, so we can't use \S (it removes the quotations at the beginning of the feature name) </remarks>
        /// </summary>
        private static Regex REG_INOUT_LINE = new Regex(@"(?<timestamp>([0-9]|0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9])\s*" + 
                                                        @"\((?<vendor>.*?)\)\s*" + 
                                                        @"(?<action>IN|OUT|DENIED):\s*" + 
                                                        @"\""(?<feature>.*)\""\s*" + 
                                                        @"(?<username>\S*)@(?<workstation>\S*)" + 
                                                        @"(\s*\[(?<subfeature>.*)?\])?" + 
                                                        @"(\s*\((?<numtokens>\d+)?\slicenses\))?");

        /// <summary>
        /// Analyzes in/out line.
        /// </summary>
        /// <param name="lineType">Type of the line.</param>
        /// <param name="line">The line.</param>
        /// <returns>ILogAction.</returns>
        public ILogAction AnalyzeInOutLine(string lineType, string line)
        {
            // Trimming first means the keyword check and the regex both see the line without
            // surrounding whitespace.
            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("{0} line: {1}", lineType, line));

            // lineType is the action keyword the caller expects, such as "IN" or "OUT". A line
            // that lacks that keyword followed by ": " is rejected with null before any regex
            // work.
            if (line.IndexOf(string.Format("{0}: ", lineType)) == -1) return null;

            ILogAction logAction = null;

            try
            {
                // Only the parsed action is kept, because the index in Item1 matters only for
                // denial lines. A regex miss gives a null action. Exceptions, such as a license
                // count too large for Convert.ToInt32, are caught below, so the caller gets null
                // in both cases.
                logAction = AnalyzeLogActionLine(line).Item2;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing {0} line: {1}", lineType, line), ex);
            }

            return logAction;
        }

        /// <summary>
        /// Analyzes current log action line and collects sure to last log actions if required.
        /// </summary>
        /// <param name="resultLogActions">The list of all analyzed log actions, created during analyzing the file. It can be modified in this function.</param>
        /// <param name="newLogAction">The new log action.</param>
        /// <param name="nextLine">The next line after the log action line.</param>
        /// <returns>IList{ILogAction}.</returns>
        public virtual IList<ILogAction> HandleAfterAnalyze(ref IList<ILogAction> resultLogActions, ILogAction newLogAction, string nextLine)
        {
            // add on the fly
            IList<ILogAction> logActions = new List<ILogAction>();

            // The base version ignores resultLogActions and nextLine. It returns a fresh list
            // holding just the new action, or an empty list when that action is null. An override
            // receives the ref list and the following line.
            if (newLogAction != null)
                logActions.Add(newLogAction);

            return logActions;
        }

        /// <summary>
        /// Checks if actions are coupled.
        /// </summary>
        /// <param name="currentAction">The current action.</param>
        /// <param name="prevLogAction">The previous log action.</param>
        /// <returns><c>true</c> if is generic actions coupled, otherwise <c>false</c>.</returns>
        public virtual bool CheckIfActionsAreCoupled(ILogAction currentAction, ILogAction prevLogAction)
        {
            // MATLAB actions, matched case-sensitively, may be up to one second apart and still
            // couple. Every other feature needs identical timestamp strings. A null FeatureName on
            // currentAction throws here.
            return CheckIfActionsAreCoupled(currentAction, prevLogAction, currentAction.FeatureName.Equals("MATLAB") ? 1 : 0);
        }

        /// <summary>
        /// Checks if actions are coupled.
        /// </summary>
        /// <param name="currentAction">The current action.</param>
        /// <param name="prevLogAction">The previous log action.</param>
        /// <param name="timeRangeSeconds">The range time between 'in' and 'out' actions.</param>
        /// <returns><c>true</c> if FELXlm actions are coupled, otherwise false.</returns>
        protected bool CheckIfActionsAreCoupled(ILogAction currentAction, ILogAction prevLogAction, int timeRangeSeconds)
        {
            // Feature, vendor, user and workstation must all match with ordinal, case-sensitive
            // equality. The fields of currentAction must be non-null or Equals throws.
            if (!currentAction.FeatureName.Equals(prevLogAction.FeatureName) ||
                !currentAction.Vendor.Equals(prevLogAction.Vendor) ||
                !currentAction.UserName.Equals(prevLogAction.UserName) ||
                !currentAction.WorkstationName.Equals(prevLogAction.WorkstationName)) return false;

            // With a zero window the timestamps are compared as text, so "9:05:01" and "09:05:01"
            // do not couple even though they name the same time.
            if (timeRangeSeconds == 0)
                return currentAction.ActionTimeStr.Equals(prevLogAction.ActionTimeStr);

            // The previous action goes first, so the current one must be no more than
            // timeRangeSeconds later and never earlier. For example, with a 1-second window,
            // 10:00:00 then 10:00:01 couples, but 10:00:01 then 10:00:00 does not.
            return AreInTimeRange(new[] { prevLogAction.ActionTimeStr, currentAction.ActionTimeStr }, timeRangeSeconds);
        }

        /// <summary>
        /// Analyzes log action line.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <returns>ILogAction.</returns>
        protected virtual Tuple<int, ILogAction> AnalyzeLogActionLine(string line)
        {
            ILogAction logAction = null;
            // Records where the last matched trailing group starts, not where the match ends:
            // workstation, then subfeature, then license count if present. AnalyzeDenialError
            // begins its search there. The value stays 0 when the line does not match.
            int endingIndex = 0;

            // The match is not anchored, so any text before the timestamp is skipped. For example,
            // '17:31:18 (adskflex) OUT: "AUTOCAD_AE" user@ws (3 licenses)' yields OUT, AUTOCAD_AE,
            // user, ws and 3 licenses.
            Match m = REG_INOUT_LINE.Match(line.Trim());
            if (m.Success)
            {
                logAction = new LogAction();
                logAction.ActionTimeStr = m.Groups["timestamp"].Value;
                logAction.Vendor = m.Groups["vendor"].Value;
                logAction.ActionType = m.Groups["action"].Value;
                logAction.FeatureName = m.Groups["feature"].Value;
                logAction.UserName = m.Groups["username"].Value;
                logAction.WorkstationName = m.Groups["workstation"].Value;
                endingIndex = m.Groups["workstation"].Index;

                if (m.Groups["subfeature"].Success)
                {
                    logAction.SubFeatureName = m.Groups["subfeature"].Value;
                    endingIndex = m.Groups["subfeature"].Index;
                }

                // Without a "(N licenses)" suffix, or when its digits are absent, the action
                // counts as one license. Convert.ToInt32 throws on digits beyond int range, and
                // both callers catch that.
                if (m.Groups["numtokens"].Success)
                {
                    logAction.NumOfLicenses = Convert.ToInt32(m.Groups["numtokens"].Value);
                    endingIndex = m.Groups["numtokens"].Index;
                }
                else
                {
                    logAction.NumOfLicenses = 1;
                }
            }
            else
            {
                // On no match the result is (0, null), and the callers treat the null action as an
                // unparsed line.
                PluginLogger.Instance().WarnFormat("Could not parse debug log line to ILogAction. line ignored: {0}", line);
            }

            return new Tuple<int, ILogAction>(endingIndex, logAction);
        }

        /// <summary>
        /// A hand-rolled alternative to the regex parser that fills the caller's existing logAction
        /// part by part and returns the position just after the last part found. Each part is found
        /// with its own pattern from a moving start position. Vendor, feature, user, workstation
        /// and subfeature are left untouched when not found, while time, action type and count are
        /// always set.
        /// </summary>
        protected virtual int AnalyzeLogActionLine1(string lineType, ref ILogAction logAction, string line)
        {
            int lastPosPointer = 0;
            // The timestamp is everything before the first space; if the line has no space it
            // stays empty.
            int firstSpaceIdx = line.IndexOf(" ");
            

            var timestamp = "";
            if (firstSpaceIdx > -1)
                timestamp = line.Substring(lastPosPointer, firstSpaceIdx - lastPosPointer);

            // analyze the vendor
            var vendor = "";
            var regexVendorPart = new Regex(@"\([^\)]*\)");
            // The vendor is the first parenthesised text at or after the first space, with
            // brackets removed. This search does not move lastPosPointer.
            Match vendorMatch = regexVendorPart.Match(line, firstSpaceIdx);
            if (vendorMatch.Success)
            {
                vendor = vendorMatch.Value.Substring(1, vendorMatch.Length - 2);
                logAction.Vendor = vendor;
            }

            // analyze the feature name
            var featureName = "";
            var regexFeatureNamePart = new Regex("\"[^\"]*\"");
            // lastPosPointer is still 0 here, so the feature name is the first double-quoted text
            // anywhere in the line, with quotes removed. Its end becomes the next search start.
            vendorMatch = regexFeatureNamePart.Match(line, lastPosPointer);
            if (vendorMatch.Success)
            {
                lastPosPointer = vendorMatch.Index + vendorMatch.Length;
                featureName = vendorMatch.Value.Substring(1, vendorMatch.Length - 2);
                logAction.FeatureName = featureName;
            }

            // analyze the user name and the workstation name 
            var usernameName = "";
            var workstationName = "";
            var regexUserNameWorkStnNamePart = new Regex(@"\s[^@]+@[^@\s]+");
            // Matches one whitespace character, then everything up to '@', then the non-space
            // host. Dropping the leading whitespace and splitting on '@' gives user and
            // workstation. Because [^@]+ also spans spaces, '"F" a b@ws' gives the user 'a b'.
            vendorMatch = regexUserNameWorkStnNamePart.Match(line, lastPosPointer);
            if (vendorMatch.Success)
            {
                lastPosPointer = vendorMatch.Index + vendorMatch.Length;
                usernameName = vendorMatch.Value.Substring(1, vendorMatch.Length - 1).Split("@".ToCharArray())[0];
                workstationName = vendorMatch.Value.Substring(1, vendorMatch.Length - 1).Split("@".ToCharArray())[1];
                logAction.WorkstationName = workstationName;
                logAction.UserName = usernameName;
            }

            // analyze the subfeature name
            var subFeatureName = "";
            var regexSubFeatureNamePart = new Regex(@"\[([^]]*)\]");
            // The first bracketed text after the user part becomes the subfeature, with brackets
            // removed.
            vendorMatch = regexSubFeatureNamePart.Match(line, lastPosPointer);
            if (vendorMatch.Success)
            {
                lastPosPointer = vendorMatch.Index + vendorMatch.Length;
                subFeatureName = vendorMatch.Value.Substring(1, vendorMatch.Length - 2);
                logAction.SubFeatureName = subFeatureName;
            }

            // analyze the number of used licenses
            var numOfTokens = 1;
            // The brackets hold a character set, not a word. The text between '(' and 'licenses'
            // may contain none of l, i, c, e, n, s or ')', so '(3 licenses)' matches.
            var regexNumOfTokensPart = new Regex(@"\([^licenses\)]*licenses\)");
            vendorMatch = regexNumOfTokensPart.Match(line, lastPosPointer);
            if (vendorMatch.Success)
            {
                lastPosPointer = vendorMatch.Index + vendorMatch.Length;

                // The inner text must split on spaces into exactly two parts; '3 licenses' gives
                // 3. Both '(licenses)' and doubled spaces keep the default of 1. A non-numeric
                // first part, as in '( licenses)', makes TryParse set the count to 0.
                string[] part = vendorMatch.Value.Substring(1, vendorMatch.Length - 2).Split(" ".ToCharArray());
                if (part != null && part.Length == 2)
                {
                    int.TryParse(part[0], out numOfTokens);
                }
            }

            logAction.ActionType = lineType;
            logAction.NumOfLicenses = numOfTokens;
            logAction.ActionTimeStr = timestamp;

            return lastPosPointer;
        }

        /// <summary>
        /// Analyzes the denied line.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <returns>ILogAction.</returns>
        protected internal ILogAction AnalyzeDeniedLine(string line)
        {
            var lineType = "DENIED";
            ILogAction denial = null;

            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("{0} line: {1}", lineType, line));

            // This is the same gate as AnalyzeInOutLine, but for the fixed keyword "DENIED".
            if (line.IndexOf(string.Format("{0}: ", lineType)) == -1) return null;

            try
            {
                var analysisResult = AnalyzeLogActionLine(line);
                var analyzedLogAction = analysisResult.Item2;

                if (analyzedLogAction != null)
                {
                    denial = analyzedLogAction;

                    // Item1 is the start of the last trailing group the regex matched. The
                    // bracketed reason is therefore searched for only from the workstation part
                    // onward.
                    AnalyzeDenialError(ref denial, line, analysisResult.Item1);
                    // IsFalseDenial is set to the character '0', not the number 0.
                    denial.IsFalseDenial = '0';
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing DENIED (logAction) line: {0}", line), ex);
            }

            return denial;
        }

        /// <summary>
        /// Checks that each timestamp follows the previous one by no more than timeRangeSeconds. A
        /// null array gives false. An empty or single-item array gives true, since there is nothing
        /// to compare.
        /// </summary>
        protected bool AreInTimeRange(string[] actionTimeStrs, int timeRangeSeconds)
        {
            if (actionTimeStrs == null) return false;
            if (actionTimeStrs.Length < 2) return true;

            try
            {
                // MinValue marks that no earlier time has been read yet; TimeSpan.Parse of an
                // "hh:mm:ss" string cannot produce it.
                TimeSpan prevTimeSection = TimeSpan.MinValue;

                foreach (var timeStr in actionTimeStrs)
                {
                    var time = TimeSpan.Parse(timeStr);

                    if (prevTimeSection != TimeSpan.MinValue)
                    {
                        double sec = (time - prevTimeSection).TotalSeconds;

                        //handle time change at 23:59:58 + 00:00:01
                        if (sec < 0 && prevTimeSection.Hours == 23 && time.Hours == 0)
                        {
                            // The later time gains a day: 23:59:59 then 00:00:00 gives -86399
                            // seconds, which becomes 1 after adding 24 hours. Only a previous hour
                            // of 23 with a current hour of 0 qualifies.
                            var nextDayTime = time.Add(new TimeSpan(1, 0, 0, 0));
                            sec = (nextDayTime - prevTimeSection).TotalSeconds;
                        }

                        // A gap above the window, or any backwards step the midnight case does not
                        // cover, fails the whole sequence.
                        if (sec > timeRangeSeconds || sec < 0) return false;
                    }

                    prevTimeSection = time;
                }

                return true;
            }
            catch
            {
                // Any unparsable timestamp, including a null entry, makes the check false instead
                // of throwing.
                return false;
            }
        }

        /// <summary>
        /// Analyzes the denial error.
        /// </summary>
        /// <param name="denial">The denial.</param>
        /// <param name="line">The line.</param>
        /// <param name="startSearchingIndex">Index of the start searching.</param>
        private void AnalyzeDenialError(ref ILogAction denial, string line, int startSearchingIndex)
        {
            // get the denial error in (-77,564) -47 results (0,1588)
            int startIdx = 0;
            // These stay 0 unless a code is found, and a major code of 0 falls through to the
            // default License/Unknown classification below.
            int type = 0;
            int denialMinorErr = 0;

            try
            {
                // The lookbehind and lookahead capture the text after the first '(' found from
                // startSearchingIndex. Because .* is greedy, the capture runs to the last ')' on
                // the line.
                var errRegex = new Regex(@"(?<=\().*(?=\))");
                Match match = errRegex.Match(line, startSearchingIndex);
                string result = "";

                if (match.Success)
                {
                    result = match.Value;

                    // The code must be '(', a minus sign, digits, a comma, digits, then ')' or
                    // ':', so a positive major code is never read. For example, 'Too many users
                    // (-4,342:10054)' yields major -4, minor 342 and the message 'Too many users
                    // '.
                    var regexErrCode = new Regex(@"\([-][0-9]+,[0-9]+[\):]");
                    match = regexErrCode.Match(result);
                    if (match.Success)
                    {
                        startIdx = match.Index;

                        // Strips the leading '(' and the trailing ')' or ':' before splitting on
                        // the comma. An overflow in Convert.ToInt32 is caught by the outer
                        // handler, which leaves the denial partly filled.
                        var str = match.Value.Substring(1, match.Length - 2);
                        type = Convert.ToInt32(str.Split(",".ToCharArray())[0]);
                        denialMinorErr = Convert.ToInt32(str.Split(",".ToCharArray())[1]);
                    }
                    else
                    {
                        //no err type was found
                        startIdx = result.Length;
                    }

                    var desc = "";
                    // With no code, startIdx is the full length, so the whole bracketed text
                    // becomes the message. Otherwise the message keeps any trailing space before
                    // the code.
                    desc = result.Substring(0, startIdx);
                    denial.DenialErrorMsg = desc;
                }

                // When the line has no bracketed text at all, DenialErrorMsg is left unchanged,
                // but both codes are still written as 0.
                denial.DenialMajorErr = type;
                denial.DenialMinorErr = denialMinorErr;

                // Only the major code decides the classification; the minor code is stored but
                // never consulted. Every case gives License except -101 (UnlicensedFeature) and -4
                // (Reservation). Unlisted codes, including 0, land in Unknown.
                switch (type)
                {
                    case -89:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.External;
                        break;

                    case -101:
                        denial.DenialType = DenialType.UnlicensedFeature;
                        denial.DenialCategory = DenialCategory.External;
                        break;

                    case -104:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.External;
                        break;
                    case -194:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.External;
                        break;

                    case -39:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.External;
                        break;
                    case -38:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.External;
                        break;
                    case -114:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.Server;
                        break;
                    case -1:
                    case -2:
                    case -3:
                    case -5:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.Server;
                        break;
                    case -4:
                        denial.DenialType = DenialType.Reservation;
                        denial.DenialCategory = DenialCategory.Internal;
                        break;
                    case -7:
                    case -12:
                    case -14:
                    case -15:
                    case -16:
                    case -17:
                    case -20:
                    case -33:
                    case -34:
                    case -36:
                    case -40:
                    case -52:
                    case -53:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.Configuration;
                        break;
                    case -8:
                    case -9:
                    case -10:
                    case -11:
                    case -13:
                    case -18:
                    case -21:
                    case -25:
                    case -30:
                    case -37:
                    case -54:
                    case -55:
                    case -56:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.Server;
                        break;

                    case -24:
                    case -26:
                    case -35:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.Internal;
                        break;
                    default:
                        denial.DenialType = DenialType.License;
                        denial.DenialCategory = DenialCategory.Unknown;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Fields assigned before the exception remain set, and AnalyzeDeniedLine still
                // returns the denial.
                PluginLogger.Instance().Error(string.Format("Error analyzing denial error. line: {0}", line), ex);
            }
        }
    }
}
