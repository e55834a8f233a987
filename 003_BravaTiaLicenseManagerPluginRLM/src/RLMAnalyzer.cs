/*
 * Turns RLM tool output and RLM log lines into the plugin's status, usage, license and log-action
 * objects. Status and usage parsing go to one shared RLMAnalyzerLogic, license files to
 * RLMLicenseFileParser, and log lines to a single RLMLogActionsAnalyzer whose vendor is set at the
 * start of each batch. AnalyzeLogActions walks the lines in order, and the list built so far is
 * the context used to link denials with later checkouts. Each action it emits gets a UTC time from
 * ComputeActionTime, which uses the configured server time zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Analyze;

using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    public class RLMAnalyzer: LicenseManagerAnalyzer
    {
        /// <summary>
        /// One instance serves AnalyzeNodeStatus, PreAnalyzeGetUsagePosition and AnalyzeOutput.
        /// </summary>
        RLMAnalyzerLogic rlmLogic = new RLMAnalyzerLogic();
        RLMLicenseFileParser rlmParser = new RLMLicenseFileParser();
        /// <summary>
        /// Shared by every AnalyzeLogActions call on this analyzer; SetVendor and ISV lines are
        /// passed to it between the actions it returns.
        /// </summary>
        RLMLogActionsAnalyzer _RLMLogActionsAnalyzer = new RLMLogActionsAnalyzer(PluginLogger.Instance());

        #region ILicenseManagerAnalyzer Members
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, Common.LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return rlmLogic.AnalyzeStatus(statusOutput);
        }

        /// <summary>
        /// Reads the output stream line by line from its current position. An "rlm status on" line
        /// sets header.Status, and the first "license pool status" line ends the scan, storing the
        /// stream position reached after that line so usage parsing can start there. Returns false
        /// if the stream ends without that line, leaving usageBytePosition unchanged.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            string line = null;

            while ((line = licenseOutput.OutputStream.ReadLine()) != null)
            {
                if (line.Contains("rlm status on"))
                {
                    // Undefined is passed as the starting status, and GetStatus derives the result
                    // from the line text.
                    header.Status = rlmLogic.GetStatus(LicenseManagerStatus.Undefined, line);
                }
                else if (line.Contains("license pool status"))
                {
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    return true;
                }
            }

            return false;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // The configured server time zone is passed along with the output.
            return rlmLogic.Analyze(licenseOutput, _config.Timezone);
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.UP;
        }

        #endregion
        
        /// <summary>
        /// Each member is a distinct bit, so several platforms combine in one value; for example
        /// x86_w | x64_w is 0x1800. RLMFeature.PlatformList holds such a combination.
        /// </summary>
        [Flags]
        public enum PlatformNames
        {
            None = 0,
            hp_h = 0x00000001,
            hp64_h = 0x00000002,
            ibm_a = 0x00000004,
            ibm64_a = 0x00000008,
            x86_l = 0x00000010,//linux 32 bit
            x64_l = 0x00000020,//linux 64 bit
            x86_m = 0x00000040,//mac
            ppc_m = 0x00000080,
            x64_s = 0x00000100,//solaris 64 bit
            sun_s = 0x00000200,
            sun64_s = 0x00000400,
            x86_w = 0x00000800,
            x64_w = 0x00001000,
        }
       
        #region ILicenseManagerAnalyzer Members


        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Processes the log lines in order and returns the actions built. Blank lines, and lines
        /// that do not start with "OUT ", "IN ", "DENY " or "ISV:", are skipped; these prefix tests
        /// are case-sensitive and need the trailing space. For OUT and IN lines only the items in
        /// the list returned by HandleAfterAnalyze are appended here, so the analyzed action itself
        /// ends up in the result only if that method returns it or adds it.
        /// </summary>
        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            IList<ILogAction> actions = new List<ILogAction>();

            // Set once per batch, before any line is analyzed.
            _RLMLogActionsAnalyzer.SetVendor(vendor);
            for (int actionNo = 0; actionNo < logActionData.Length; actionNo++)
            {
                string action = logActionData[actionNo];
                
                if (!string.IsNullOrWhiteSpace(action))
                {
                    if (action.StartsWith("OUT "))
                    {
                        ILogAction logAction = _RLMLogActionsAnalyzer.AnalyzeInOutLine(LogAction.OUT, action);
                        if (logAction != null)
                        {

                            // The next raw line is passed as lookahead, or null for the last line.
                            // actions is passed by ref, so the call may modify or replace the
                            // list, and it is read only after the call returns.
                            IList<ILogAction> additionalDeniedLog = _RLMLogActionsAnalyzer.HandleAfterAnalyze(ref actions, logAction, actionNo + 1 < logActionData.Length ? logActionData[actionNo + 1] : null);
                            if (actions.Count > 0)
                            {
                                ILogAction lastAction = actions.Last();
                                // A DENIED action directly before this checkout is linked to each
                                // returned action coupled with it. Both are flagged as false
                                // denials ('1') and share one series number, which is created on
                                // the denial if it has none.
                                if (lastAction.ActionType.Equals("DENIED"))
                                 {
                                    foreach (var outAction in additionalDeniedLog)
                                    {
                                        //check if the previous DENIED log is actually a false denial
                                        if (_RLMLogActionsAnalyzer.CheckIfActionsAreCoupled(outAction, lastAction))
                                        {
                                            // this is a DENIED log caused by a request ahead of a following OUT, so it's a false DENIED company wise.
                                            PluginLogger.Instance().DebugFormat("previous DENIED action was a false denied since there is a following OUT: {0}, denied error was:{1} ", action, lastAction.DenialMajorErr);
                                            lastAction.IsFalseDenial = '1';
                                            outAction.IsFalseDenial = '1';
                                            if (string.IsNullOrEmpty(lastAction.SeriesNo))
                                            {
                                                lastAction.SeriesNo = LogAction.CreateSeriesNo();
                                            }
                                            outAction.SeriesNo = lastAction.SeriesNo;
                                            //every thing that has the same series as last action was denied need to be marked
                                            foreach (var sameSeriesAction in actions.Where(a => a.SeriesNo == outAction.SeriesNo))
                                            {
                                                sameSeriesAction.IsFalseDenial = '1';
                                            }
                                        }
                                    }
                                 }
                            }

                            foreach (var outAction in additionalDeniedLog)
                            {
                                // The time is computed before the action is added. If the time
                                // string fails to parse, the action is still added but has no UTC
                                // time set.
                                ComputeActionTime(lmServerTimestamp, outAction);
                                actions.Add(outAction);
                            }
                        }
                    }
                    else if (action.StartsWith("IN "))
                    {
                        ILogAction logAction = _RLMLogActionsAnalyzer.AnalyzeInOutLine(LogAction.IN, action);
                        if (logAction != null)
                        {
                            // Check-ins use no lookahead and no denial linking.
                            IList<ILogAction> additionalDeniedLog = _RLMLogActionsAnalyzer.HandleAfterAnalyze(ref actions, logAction, null);

                            foreach (var inAction in additionalDeniedLog)
                            {
                                ComputeActionTime(lmServerTimestamp, inAction);
                                actions.Add(inAction);
                            }
                        }
                        
                    }
                    else if (action.StartsWith("DENY "))
                    {
                        ILogAction logAction = _RLMLogActionsAnalyzer.AnalyzeDeniedLine(action);
                        if (logAction != null)
                        {
                            // Consecutive coupled denials share one series number, so a later OUT
                            // can mark the whole run as false denials.
                            if (actions.Count > 0)
                            {
                                ILogAction lastAction = actions.Last();
                                if (lastAction.ActionType.Equals("DENIED") && _RLMLogActionsAnalyzer.CheckIfActionsAreCoupled(logAction, lastAction))
                                {
                                    if (string.IsNullOrEmpty(lastAction.SeriesNo))
                                    {
                                        lastAction.SeriesNo = LogAction.CreateSeriesNo();
                                    }
                                    logAction.SeriesNo = lastAction.SeriesNo;
                                }
                            }

                            ComputeActionTime(lmServerTimestamp, logAction);
                            actions.Add(logAction);
                        }
                    }
                    else if (action.StartsWith("ISV:"))
                    {
                        // Produces no action; the line only goes to the log analyzer.
                        _RLMLogActionsAnalyzer.AnalyzeISVLine(action);
                    }
                }
            }
            PluginLogger.Instance().InfoFormat("Return {0} total actions", actions.Count);
            return actions;
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            throw new NotImplementedException();
        }

        #endregion

        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            // A new parser is created for each call; the rlmParser field is used only for pooling.
            IList<ILicense> licenses = new RLMLicenseFileParser().ReadMultiple(fileContents);
            PluginLogger.Instance().InfoFormat("Return {0} total licenses from License File before pooling", licenses.Count);
            return licenses;
        }

        /// <summary>
        /// Parses the files, then groups the licenses into pool features. The two logged counts
        /// show licenses before grouping and features after.
        /// </summary>
        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            IList<ILicense> licenses = AnalyzeLicenseFiles(fileContents);
            IList<IFeature> featuresListRet = rlmParser.GroupLicensesToLicensePools(licenses);
            PluginLogger.Instance().InfoFormat("Return {0} total licenses from License File after pooling", featuresListRet.Count);

            return featuresListRet;
        }

        /// <summary>
        /// Splits ActionTimeStr on ':', '/' and ' ' and reads month, day, hour, minute and an
        /// optional second, taking the year from lmServerTimestamp. For example, "03/14 10:22:05"
        /// gives March 14 at 10:22:05, and "03/14 10:22" gives seconds 0. The result is converted
        /// to UTC with the configured zone. Any parse or conversion error is logged and swallowed,
        /// leaving ActionTimeUtc unchanged while LicsrvTimestamp is already set. A null
        /// ActionTimeStr leaves the action untouched.
        /// </summary>
        private void ComputeActionTime(DateTime lmServerTimestamp, ILogAction action)
        {
            try
            {
                if (action.ActionTimeStr != null)
                {
                    action.LicsrvTimestamp = lmServerTimestamp;
                    DateTime timestamp = action.LicsrvTimestamp;
                    string[] splittedDateTime = action.ActionTimeStr.Split(new char[] { ':', '/', ' ' });
                    DateTime time = new DateTime(timestamp.Year, Convert.ToInt32(splittedDateTime[0]), Convert.ToInt32(splittedDateTime[1]), Convert.ToInt32(splittedDateTime[2]), Convert.ToInt32(splittedDateTime[3]), splittedDateTime.Length > 4 ? Convert.ToInt32(splittedDateTime[4]) : 0);
                    action.ActionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(time, _config.Timezone);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("Error ComputeActionTime for action time :{0} ", action.ActionTimeStr), ex);
            }
        }

    }

}
