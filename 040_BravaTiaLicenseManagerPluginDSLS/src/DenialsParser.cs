/*
 * Turns DSLS denial log text into LogAction records of type DENIED. Parse splits the data into
 * non-empty lines and keeps every non-null result of ParseLine. ParseLine rejects any line without
 * " not granted, " or not in the expected shape. It splits a line around " not granted, <reason>":
 * the part before must have exactly five space-separated tokens (date, time, and a feature-version
 * token at index 4), and the part after must match the workstation/user regex. The reason text
 * chooses the denial type and category, and the timestamp is read in the configured timezone and
 * stored in UTC without milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.DSLS.DSLS;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DenialsParser
    {
        /// <summary>
        /// The only accepted format puts milliseconds after a colon rather than a dot, as in
        /// HH:mm:ss:fff.
        /// </summary>
        private CachedDateTimeParser _dateTimeParser =
            new CachedDateTimeParser(new[] {"yyyy/MM/dd HH:mm:ss:fff"});

        private const string NotGrantedText = " not granted, ";
        private const string ReasonNoLicenseAvailable = "no more available license";
        /// <summary>
        /// Group 1 is the workstation: the greedy text after "( from client " up to the last " ("
        /// that still lets the rest match. Group 2 is the user: word characters with at most one
        /// dot, taken from the first pipe-delimited field after that " (".
        /// </summary>
        private static readonly Regex WorkstationUserRegex = new Regex(@"\( from client (.*) \([^|]+\|(\w+\.?\w+)\|");

        private readonly TimeZoneInfo _timeZoneInfo;
        private readonly string _vendor;

        public DenialsParser(TimeZoneInfo timeZoneInfo, String vendor)
        {
            _timeZoneInfo = timeZoneInfo;
            _vendor = vendor;
        }

        public IList<ILogAction> Parse(string denialsData)
        {
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries means CRLF endings produce
            // no blank lines.
            var lines = denialsData.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            PluginLogger.Instance()
                .DebugFormat("Start parsing denials data. there are {0} lines in data ", lines.Count());

            IList<ILogAction> logActions = new List<ILogAction>();
            foreach (var line in lines)
            {
                var logAction = ParseLine(line);
                if (logAction != null)
                {
                    logActions.Add(logAction);
                }
            }

            return logActions;
        }

        public ILogAction ParseLine(string line)
        {
            var foundNotGranted = line.IndexOf(NotGrantedText);
            if (foundNotGranted == -1)
            {
                return null;
            }
            PluginLogger.Instance().DebugFormat("Found denial line <{0}>", line);

            var beginDenialIndex = foundNotGranted + NotGrantedText.Length;
            // The reason runs up to the first " (" after the marker; for "not granted, no more
            // available license ( from client ..." it is "no more available license".
            var endDenialIndex = line.IndexOf(" (", beginDenialIndex);
            if (endDenialIndex == -1)
            {
                PluginLogger.Instance().Debug("Could not find ' (' in denial line");
                return null;
            }

            var errorMessage = line.Substring(beginDenialIndex, endDenialIndex - beginDenialIndex);
            // If the marker plus reason occurs more than once, or starts the line, the piece count
            // is not 2 and the line is skipped.
            var lineFirstPart = line.Split(new[] {NotGrantedText + errorMessage}, StringSplitOptions.RemoveEmptyEntries);
            if (lineFirstPart.Length != 2)
            {
                PluginLogger.Instance()
                    .DebugFormat("Could not split line on <{0}{1}>", NotGrantedText, errorMessage);
                return null;
            }

            // Tokens 0 and 1 form the timestamp and token 4 holds the feature and version; tokens
            // 2 and 3 are not read.
            var lineSplitted = lineFirstPart[0].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (lineSplitted.Length != 5)
            {
                PluginLogger.Instance()
                    .DebugFormat("Split first part; expected <5> values, actual <{0}> values", lineSplitted.Length);
                return null;
            }

            var wuMatch = WorkstationUserRegex.Match(lineFirstPart[1]);
            if (!wuMatch.Success ||
                wuMatch.Groups.Count != 3)
            {
                PluginLogger.Instance()
                    .DebugFormat(
                        "Failed matching WorkstationUserRegex on <{0}>, Match.Success<{1}>, Match.Count<{2}>",
                        lineFirstPart[1], wuMatch.Success, wuMatch.Groups == null ? 0 : wuMatch.Groups.Count);
                return null;
            }

            var strDateTime = lineSplitted[0] + " " + lineSplitted[1];
            var logAction = new LogAction();
            logAction.ActionType = LogAction.DENIED;
            logAction.DenialErrorMsg = errorMessage;
            // FeatureInUse is chosen only on an exact match; any other reason, even one containing
            // that text, becomes NotAuthorized.
            logAction.DenialType = ReasonNoLicenseAvailable.Equals(errorMessage)
                ? DenialType.FeatureInUse
                : DenialType.NotAuthorized;
            // The first matching test wins, so "no license available" is filed as
            // NoLicenseAvailable even though it also contains "license available".
            if (errorMessage.Contains("no license") ||
                errorMessage.Contains("no suitable release"))
            {
                logAction.DenialCategory = DenialCategory.NoLicenseAvailable;
            }
            else if (errorMessage.Contains("internal failover error"))
            {
                logAction.DenialCategory = DenialCategory.InternalFailoverError;
            }
            else if (errorMessage.Contains("license available") ||
                     errorMessage.Contains(ReasonNoLicenseAvailable))
            {
                logAction.DenialCategory = DenialCategory.LicenseInUse;
            }
            else if (errorMessage.Contains("not authorized") ||
                     errorMessage.Contains("license used") ||
                     errorMessage.Contains("license already used"))
            {
                logAction.DenialCategory = DenialCategory.FeatureNotAuthorized;
            }
            else
            {
                logAction.DenialCategory = DenialCategory.Other;
            }

            logAction.Vendor = _vendor;
            var featureAndVersion = DSLSTools.GetFeatureAndVersion(lineSplitted[4]);
            logAction.FeatureName = featureAndVersion.Item1;
            logAction.FeatureVersion = featureAndVersion.Item2;
            logAction.WorkstationName = wuMatch.Groups[1].Value;
            logAction.UserName = wuMatch.Groups[2].Value;
            DateTime deniedDateTime;
            // A parsed time is treated as local to _timeZoneInfo, converted to UTC, and then
            // truncated to whole seconds.
            if (_dateTimeParser.TryParse(strDateTime, out deniedDateTime))
            {
                logAction.LicsrvTimestamp = TimeZoneInfo.ConvertTimeToUtc(deniedDateTime, _timeZoneInfo);
                logAction.LicsrvTimestamp = logAction.LicsrvTimestamp.ClearMilliseconds();
            }
            else
            {
                // Falling back to the current time keeps the denial rather than dropping it when
                // only the date is unreadable.
                logAction.LicsrvTimestamp = DateTime.UtcNow;
                PluginLogger.Instance()
                    .DebugFormat("Failed parsing date <{0}>, fallback to using DateTime.UtcNow", strDateTime);
            }

            // The action time simply mirrors the server timestamp, and no text form is kept.
            logAction.ActionTimeUtc = logAction.LicsrvTimestamp;
            logAction.ActionTimeStr = null;
            PluginLogger.Instance().InfoFormat("Denial details: {0}", logAction);
            return logAction;
        }
    }
}
