/*
 * Parses single text log lines of checkout (OUT), checkin (IN) and denial (DENIED) actions into
 * LogAction objects. Both entry points trim the line, return null if it lacks the "TYPE: " tag,
 * then call AnalyzeLogActionLine, which fills the time string, vendor, feature, user and computer
 * and returns the index just past the user@computer text. IN/OUT lines read a license count after
 * that index. DENIED lines read an error message and major/minor codes there and pass the action
 * to the shared DenialTypeCategory. Parse errors are logged and the partly filled action is still
 * returned.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml.UnifiedXml
{
    /// <summary>
    /// Analyze log actions.
    /// </summary>
    class LogActionsAnalyzer
    {
        /// <summary>
        /// Shared by all denials this analyzer parses, so its vendor-based logic is fixed by the
        /// first denial it sees.
        /// </summary>
        private DenialTypeCategory _denialTypeCategory = new DenialTypeCategory();

        /// <summary>
        /// Analyze a checkout or checkin action.
        /// actions types: IN,OUT
        /// </summary>
        /// <param name="lineType">IN or OUT</param>
        /// <param name="line"></param>
        /// <returns></returns>
        public ILogAction AnalyzeInOutLine(string lineType, string line)
        {
            // Stays null only when the tag check fails; once created, the action is returned even
            // if parsing throws.
            ILogAction logAction = null;
            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("{0} line: {1}", lineType, line));
            if (line.IndexOf(string.Format("{0}: ", lineType)) == -1)
            {
                return null;
            }
            try
            {
                logAction = new LogAction();
                int currentIndex = AnalyzeLogActionLine(lineType, ref logAction, line);

                int numOfLicenses = 1;
                Regex numOfLicensesRegex = new Regex("\\([^\\)]*\\)");
                // Searches from the index past user@computer. For example, "(2 licenses)" splits
                // into ["2", "licenses"] and gives a count of 2.
                Match numOfLicensesMatch = numOfLicensesRegex.Match(line, currentIndex);
                if (numOfLicensesMatch.Success)
                {
                    string[] numOfLicensesValues = numOfLicensesMatch.Value.Substring(1, numOfLicensesMatch.Length - 2).Split(" ".ToCharArray());
                    // Only a two-word group is parsed, so any other group keeps the count at 1. A
                    // non-numeric first word yields 0, because TryParse sets its out value to 0 on
                    // failure.
                    if (numOfLicensesValues != null && numOfLicensesValues.Length == 2)
                    {
                        Int32.TryParse(numOfLicensesValues[0], out numOfLicenses);
                    }
                }


                // Set only after parsing, so an action whose parse threw has no ActionType.
                logAction.ActionType = lineType;

                logAction.NumOfLicenses = numOfLicenses;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing {0} line: {1}", lineType, line), ex);
            }
            return logAction;

        }

        /// <summary>
        /// For "10:15:02 (vend) OUT: "feat" user1@host1 (1 licenses)" it sets time "10:15:02",
        /// vendor "vend", feature "feat", user "user1" and computer "host1", and returns the index
        /// after "host1". If no feature is quoted, the returned index stays 0.
        /// </summary>
        private int AnalyzeLogActionLine(string lineType, ref ILogAction logAction, string line)
        {

            int startingIndex = 0;

            // Read the timestamp
            int spaceIndex = line.IndexOf(" ");
            string timeStampStr = "";
            if (spaceIndex > -1)
            {
                // The first space-separated token is kept as the raw time string;
                // ComputeActionTime later splits it on ':'.
                timeStampStr = line.Substring(startingIndex, spaceIndex - startingIndex);
            }

            // Read the vendor
            string vendorName = "";
            Regex vendorRegex = new Regex("\\([^\\)]*\\)");
            // The vendor is the first parenthesised group after the first space.
            Match vendorMatch = vendorRegex.Match(line, spaceIndex);
            if (vendorMatch.Success)
            {
                vendorName = vendorMatch.Value.Substring(1, vendorMatch.Length - 2);
                logAction.Vendor = vendorName;
            }
            // Read the product name
            string product = "";
            Regex productRegex = new Regex("\"[^\"]*\"");
            // Searches from 0, not from after the vendor, so the feature is the first
            // double-quoted text in the line.
            vendorMatch = productRegex.Match(line, startingIndex);
            if (vendorMatch.Success)
            {
                startingIndex = vendorMatch.Index + vendorMatch.Length;
                product = vendorMatch.Value.Substring(1, vendorMatch.Length - 2);
                logAction.FeatureName = product;
            }

            //Read the user & computer
            string userName = "";
            string computerName = "";
            // Needs whitespace, then text up to '@', then non-space text. Because [^@]+ also
            // matches spaces, the user part runs from the first whitespace after the feature up to
            // the '@'.
            Regex computerRegex = new Regex("\\s[^@]+@[^@\\s]+");
            vendorMatch = computerRegex.Match(line, startingIndex);
            if (vendorMatch.Success)
            {
                startingIndex = vendorMatch.Index + vendorMatch.Length;
                // Substring(1) drops the leading whitespace character before the split at '@'.
                userName = vendorMatch.Value.Substring(1, vendorMatch.Length - 1).Split("@".ToCharArray())[0];
                computerName = vendorMatch.Value.Substring(1, vendorMatch.Length - 1).Split("@".ToCharArray())[1];
                logAction.WorkstationName = computerName;
                logAction.UserName = userName;
            }

            logAction.ActionTimeStr = timeStampStr;
            return startingIndex;
        }

        internal ILogAction AnalyzeDeniedLine(string line)
        {
            string lineType = "DENIED";
            ILogAction denial = null;
            line = line.Trim();
            PluginLogger.Instance().Debug(string.Format("{0} line: {1}", lineType, line));
            if (line.IndexOf(string.Format("{0}: ", lineType)) == -1)
            {
                return null;
            }

            try
            {
                denial = new LogAction();
                // Set before parsing, unlike the IN/OUT path, so a denial that fails later still
                // carries its type.
                denial.ActionType = lineType;
                int currentIndex = AnalyzeLogActionLine(lineType, ref denial, line);


                // Read the denial error
                AnalyzeDenialError(ref denial, line, currentIndex);

                denial.IsFalseDenial = '0'; // default value.
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing DENIED (logAction) line: {0}", line), ex);
            }
            return denial;
        }

        private void AnalyzeDenialError(ref ILogAction denial, string line, int startingIndex)
        {
            try
            {
                // read error
                int minorErrStartPos = 0;
                int denialMajorErr = 0;
                int denialMinorErr = 0;

                // Matches a code pair such as "(-14,3)" or "(-14,3:"; the major code must be
                // negative and the minor one unsigned.
                Regex majorMinorErrorRegex = new Regex("\\([-][0-9]+,[0-9]+[\\):]");
                Match vendorMatch = majorMinorErrorRegex.Match(line, startingIndex);
                if (vendorMatch.Success)
                {
                    minorErrStartPos = vendorMatch.Index;
                    // Strips the '(' and the closing ')' or ':', so "(-14,3)" becomes "-14,3",
                    // giving major -14 and minor 3.
                    string denialMajorMinorErr = vendorMatch.Value.Substring(1, vendorMatch.Length - 2);
                    denialMajorErr = Convert.ToInt32(denialMajorMinorErr.Split(",".ToCharArray())[0]);
                    denialMinorErr = Convert.ToInt32(denialMajorMinorErr.Split(",".ToCharArray())[1]);
                }
                else
                {
                    // With no code pair the message runs up to, but not including, the line's last
                    // character.
                    minorErrStartPos = line.Length - 1;
                }

                string denialError = "";
                if (startingIndex < line.Length && minorErrStartPos > startingIndex)
                {
                    // With " (Some reason (-14,3)" after the user, this takes " (Some reason ",
                    // which the next line turns into "Some reason".
                    denialError = line.Substring(startingIndex, minorErrStartPos - startingIndex);
                    // If the trimmed text is empty, Substring(1) throws, and the catch logs it
                    // with none of the three denial fields set.
                    denialError = denialError.Trim().Substring(1); // remove the '(' character from start.;
                }

                denial.DenialErrorMsg = denialError;
                denial.DenialMajorErr = denialMajorErr;
                denial.DenialMinorErr = denialMinorErr;
                // Runs after the codes are stored, since both logic classes read DenialMajorErr
                // and DenialMinorErr from the action; a line with no code pair has major 0 and
                // ends Unknown/Unknown.
                _denialTypeCategory.UpdateDenialTypeCategories(denial);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing denial error. line: {0}", line), ex);
            }
        }
    }
}
