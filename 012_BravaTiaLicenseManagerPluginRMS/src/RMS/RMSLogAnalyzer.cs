/*
 * Turns one split RMS log line into an ILogAction by reading fixed column positions for feature,
 * time, transaction, user, workstation and license count. Analyze fills the action step by step
 * and passes the transaction column to ProcessTransTypeSuccess, which sets the action type and
 * in/out value. The timestamp is read as local time in the constructor's zone and stored as UTC. A
 * null result means the transaction type or license count could not be read.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;
using System;
using System.Globalization;

namespace BravaTia.LicenseManager.Plugin.RMS.RMS
{
    internal class RMSLogAnalyzer
    {
        private string _vendorName;
        private TimeZoneInfo _timeZone;
        /// <summary>
        /// Invariant-culture pattern: abbreviated day and month names, a two-digit day, 24-hour
        /// time and a four-digit year.
        /// </summary>
        private static string FULL_DATE = "ddd MMM dd HH:mm:ss yyyy";

        internal RMSLogAnalyzer(TimeZoneInfo timeZone, string vendorName)
        {
            _timeZone = timeZone;
            _vendorName = vendorName;
        }

        /// <summary>
        /// Expects at least 18 columns, since index 17 is read; fewer throw
        /// IndexOutOfRangeException.
        /// </summary>
        internal ILogAction Analyze(string[] lineCol)
        {
            ILogAction logAction = new LogAction();
            logAction.FeatureName = lineCol[9];
            // TrimStart drops every leading 'v', so "v10" gives "10" and a bare "v" leaves the
            // version unset.
            string featureVersion = lineCol[10].TrimStart('v');
            if (featureVersion != string.Empty)
                logAction.FeatureVersion = featureVersion;
            else
                PluginLogger.Instance().DebugFormat("No feature version for feature {0}", logAction.FeatureName);

            DateTime actionTime = default(DateTime);

            // Rejoins the five date columns with single spaces so the string lines up with
            // FULL_DATE.
            logAction.ActionTimeStr = $"{lineCol[3]} {lineCol[4]} {lineCol[5]} {lineCol[6]} {lineCol[7]}";
            try
            {
                DateTime.TryParseExact(logAction.ActionTimeStr, FULL_DATE, CultureInfo.InvariantCulture, DateTimeStyles.None, out actionTime);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().DebugFormat("Action time parse failed for Action time {0}", logAction.ActionTimeStr);
                PluginLogger.Instance().ErrorFormat("Action time parse failed {0}", ex);
            }

            // The parsed value has Unspecified kind, so the conversion reads it as a time in
            // _timeZone.
            logAction.ActionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(actionTime, _timeZone);

            if (!ProcessTransTypeSuccess(logAction, lineCol[11]))
                return null;

            logAction.UserName = lineCol[14];
            logAction.WorkstationName = lineCol[15];
            logAction.Vendor = _vendorName;

            int numOfLicenses;
            if (!int.TryParse(lineCol[17], out numOfLicenses))
            {
                PluginLogger.Instance().ErrorFormat("Number Of Licenses value is not integer: value = {0}", lineCol[17]);
                return null;
            }
            logAction.NumOfLicenses = numOfLicenses;

            return logAction;
        }

        private bool ProcessTransTypeSuccess(ILogAction logAction, string trans)
        {
            // The parse is case-sensitive and also accepts numbers: "Issue" or "0" give Issue,
            // while "issue" fails.
            if (!Enum.TryParse<TransactionType>(trans, out var res))
            {
                PluginLogger.Instance().ErrorFormat("Transaction type parse failed for value {0}", trans);
                return false;
            }

            switch (res)
            {
                case TransactionType.Denial:
                    logAction.DenialType = DenialType.LicensesUnavailable;
                    logAction.DenialCategory = DenialCategory.Unavailable;
                    logAction.ActionType = LogAction.DENIED;
                    ((LogAction)logAction).Value = OutInValue.Denied;
                    break;
                case TransactionType.Issue:
                    logAction.ActionType = LogAction.OUT;
                    ((LogAction)logAction).Value = OutInValue.Out;
                    break;
                case TransactionType.release:
                    logAction.ActionType = LogAction.IN;
                    ((LogAction)logAction).Value = OutInValue.In;
                    break;
                // Reached by a numeric string outside 0 to 2, such as "7", which TryParse still
                // accepts.
                default:
                    PluginLogger.Instance().ErrorFormat("Transaction type is wrong: value = {0}", trans);
                    return false;
            }

            return true;
        }
    }

    public enum TransactionType
    {
        Issue = 0,
        Denial = 1,
        release = 2
    }
}
