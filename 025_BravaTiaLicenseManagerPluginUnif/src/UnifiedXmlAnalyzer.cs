using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.UnifiedXml.UnifiedXml;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    public class UnifiedXmlAnalyzer : LicenseManagerAnalyzer
    {
        #region LicenseManagerAnalyzer implementation

        /// <summary>
        ///  Analyze the license-manger header from the beginning ot the license manger output
        /// </summary>
        /// <param name="licenseOutput"></param>
        /// <param name="header"></param>
        /// <param name="usageBytePosition"></param>
        /// <returns></returns>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
             string reqTime = string.Empty;
            string status = string.Empty;
            // Both attributes must appear on one line, in this order and quoted, for the header to
            // be found. The time must be digits only.
            Regex valuesRegex = new Regex("request_time_utc=\"(?<time>\\d+)\" server_status=\"(?<status>\\w+)\">");
            string line = null;
            // Byte offset of the start of the current line, so the stream can be rewound into the
            // middle of it.
            long currentPos = 0;
            // Lines before the results element are consumed and skipped.
            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                Match valuesMatch = valuesRegex.Match(line);
                if (valuesMatch.Success)
                {
                    reqTime = valuesMatch.Groups["time"].Value;
                    status = valuesMatch.Groups["status"].Value;

                    //The XML structure is expected to have a newline as first character and then a tag starting the FEATURE element
                    //But sometimes the line is "<results request_time_utc="1442421054" server_status="ok"><FEATURE NAME="xxx">"
                    //(and so on) for the servers' line. This messes up the generic result analysis so this hack has been added, position is set at the
                    //begining of any optional data before the <FEATURE element so that the analysis starts from there and not from the <results element.
                    int idx = line.IndexOf("<FEATURE");
                    if (idx > -1)
                    {
                        // Everything in the line before the idnex is at the end of the results element and should be skipped.
                        string content = line.Substring(0, idx);
                        // A byte count rather than a char count, since stream positions are byte
                        // offsets. E.g. a 60-character ASCII prefix moves the position to
                        // currentPos + 60.
                        long skippedLength = Encoding.UTF8.GetByteCount(content);
                        PluginLogger.Instance().DebugFormat("Generic XML line structure is not as expected, settig position to: {0}, right after: [{1}]", currentPos + skippedLength, content);
                        licenseOutput.OutputStream.SetPosition(currentPos + skippedLength);
                    }
                    // Without an inline FEATURE tag this is the start of the next line, where the
                    // features are expected to begin.
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    break;
                }
                currentPos = licenseOutput.OutputStream.GetPosition();
            }
            // No matching header line means the output is rejected and usageBytePosition stays
            // unchanged.
            if (string.IsNullOrEmpty(reqTime))
            {
                return false;
            }

            double requestTime;
            // Read as a numeric time value converted by Num2Date; an unparsable value leaves
            // RequestTimeUtc unset while the call still succeeds.
            if (double.TryParse(reqTime, out requestTime))
            {
                header.RequestTimeUtc = Tools.Num2Date(requestTime, true);
            }

            // Any status other than "ok", whatever its case, is reported as partly down.
            if (status.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                header.Status = BravaTia.Shared.Public.Enums.LicenseManagerStatus.AllUp;
                header.StatusDescription = new Execute.OutputState() { Key = Common.Enums.OutputStateKey.OK, Message = "ok" };
            }
            else
            {
                header.Status = BravaTia.Shared.Public.Enums.LicenseManagerStatus.SomeDown;
                header.StatusDescription = new Execute.OutputState() { Key = Common.Enums.OutputStateKey.Warning, Message = "Down" };
            }
            return true;
        }

        

        private UnifiedXmlAnalyzerLogic lmxLogic = new UnifiedXmlAnalyzerLogic();

        /// <summary>
        /// The stream is left at usageBytePosition, which PreAnalyzeGetUsagePosition set.
        /// </summary>
        protected override ILicenseManagerAnalysis AnalyzeOutput(BravaTia.LicenseManager.Plugin.Execute.LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            return lmxLogic.AnalyzeGenericResult(licenseOutput.OutputStream);
        }



        /// <summary>
        /// Analyze Status command output. It is not used for this servert type.
        /// </summary>
        /// <param name="statusOutput"></param>
        /// <returns></returns>
        protected override LicenseManagerStatus AnalyzeStatus(BravaTia.LicenseManager.Plugin.Execute.StatusCommandOutput statusOutput)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// Analyze audit log actions from raw data.  It is not used for this servert type.
        /// </summary>
        /// <param name="auditLogActionData"></param>
        /// <returns></returns>
        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// Analyze checkout, checkin and denial log actions from raw data.
        /// </summary>
        /// <param name="lmServerTimestamp"></param>
        /// <param name="logActionData"></param>
        /// <param name="vendor"></param>
        /// <returns></returns>
        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            IList<ILogAction> logActions = new List<ILogAction>();
            LogActionsAnalyzer logActionsAnalyzer = new LogActionsAnalyzer();
            // The order of the checks matters: a line holding "OUT: " is never tested for "IN: "
            // or "DENIED: ".
            foreach (string line in logActionData)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                ILogAction logAction;
                // Matches anywhere in the line, not only at a fixed column.
                if (line.IndexOf("OUT: ") > -1)
                {
                    logAction = logActionsAnalyzer.AnalyzeInOutLine("OUT", line);
                }
                else if (line.IndexOf("IN: ") > -1)
                {
                    logAction = logActionsAnalyzer.AnalyzeInOutLine("IN", line);
                }
                else if (line.IndexOf("DENIED: ") > -1)
                {
                    logAction = logActionsAnalyzer.AnalyzeDeniedLine(line);
                }
                else
                {
                    continue;
                }

                // Each action is added even when the analyzer caught a parse error and returned a
                // partly filled action.
                ComputeActionTime(lmServerTimestamp, logAction);
                logActions.Add(logAction);
            }
            return logActions;
        }



        /// <summary>
        /// Analyze denials. It is not used for this servert type.
        /// </summary>
        /// <param name="queryDateTime"></param>
        /// <param name="licSrvTimezone"></param>
        /// <param name="denialsData"></param>
        /// <returns></returns>
        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            // Returns null rather than an empty list; callers must handle null.
            return null;
        }



        /// <summary>
        /// Analyze the received contents of License Files. It is not used for this servert type.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// Analyze the received contents of License Files into pools. It is not used for this servert type.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// Computes the UTC time of the action from its time string and the license server date.
        /// </summary>
        /// <param name="lmServerTimestamp"></param>
        /// <param name="action"></param>
        private void ComputeActionTime(DateTime lmServerTimestamp, ILogAction action)
        {
            // A malformed time string is logged and leaves ActionTimeUtc unset instead of dropping
            // the action.
            try
            {
                if (action.ActionTimeStr != null)
                {
                    action.LicsrvTimestamp = lmServerTimestamp;
                    DateTime serverTime = action.LicsrvTimestamp;
                    // Expects "H:M:S", e.g. "14:05:09" on a server date of 3 March gives 3 March
                    // 14:05:09 local time. Fewer than three parts throws and is logged.
                    string[] timeParts = action.ActionTimeStr.Split(":".ToCharArray());
                    // The date comes from the server timestamp; an action time later than the server
                    // time was logged before midnight, so it gets the previous day's date.
                    DateTime actionTime = new DateTime(serverTime.Year, serverTime.Month, serverTime.Day,
                        Convert.ToInt32(timeParts[0]), Convert.ToInt32(timeParts[1]), Convert.ToInt32(timeParts[2]));
                    if (actionTime > serverTime)
                    {
                        actionTime = actionTime.AddDays(-1);
                    }
                    // The time is read as wall-clock time in the configured server time zone.
                    action.ActionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(actionTime, _config.Timezone);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error ComputeActionTime for action time :{0} ", action.ActionTimeStr), ex);
            }
        }

        #endregion

        #region LicenseManagerAnalyzer abstracts implementation

        protected override LicenseManagerStatus AnalyzeNodeStatus(BravaTia.LicenseManager.Plugin.Execute.StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            // Node status is always reported as all up.
            return LicenseManagerStatus.AllUp;
        }

        #endregion
    }
}
