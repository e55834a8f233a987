/*
 * Post-processes parsed FLEXlm log lines for Rational token licensing. AnalyzeLogActionLine cleans
 * each action's user name and sub-feature and replaces its vendor from FeatureVendor in the
 * IParamsCache. HandleAfterAnalyze handles main token actions that carry a sub-feature, comparing
 * them with the last one or two entries of resultLogActions and sometimes the next raw line. It
 * merges, drops or mirrors actions so sub-feature checkouts and denials line up with main token
 * checkouts, and marks denials followed by a matching checkout as false denials. It returns the
 * actions to add and may edit resultLogActions in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class RationalLogActionsAnalyzer : FlexlmLogActionsAnalyzer
    {
        private IParamsCache ParamsCache { get; set; }

        public RationalLogActionsAnalyzer(IParamsCache paramsCache, ILog logger) : base(logger)
        {
            this.ParamsCache = paramsCache;
        }

        /// <summary>
        /// Returns an empty list for null input, and just the new action when it is not for
        /// MainTokenName or has no sub-feature; MainTokenName must be set, or Equals throws.
        /// </summary>
        public override IList<ILogAction> HandleAfterAnalyze(ref IList<ILogAction> resultLogActions, ILogAction newLogAction, string nextLine)
        {
            IList<ILogAction> toBeAddedActions = new List<ILogAction>();
            if (newLogAction == null)
            {
                return toBeAddedActions;
            }

            toBeAddedActions.Add(newLogAction);
            if (!this.ParamsCache.MainTokenName.Equals(newLogAction.FeatureName) || string.IsNullOrWhiteSpace(newLogAction.SubFeatureName))
            {
                return toBeAddedActions;
            }

            if (LogAction.OUT.Equals(newLogAction.ActionType))
            {
                // Sub-feature OUT then IN, followed by this main token OUT for the same user and
                // workstation: the IN is removed and the earlier OUT takes this action's count and
                // vendor with no sub-feature, while this action is still returned.
                if (resultLogActions.Count >= 2 &&
                    AreRelatedOutInOutPattern(newLogAction, resultLogActions[resultLogActions.Count - 2],
                        resultLogActions.Last()))
                {
                    resultLogActions.RemoveAt(resultLogActions.Count - 1);
                    resultLogActions.Last().NumOfLicenses = newLogAction.NumOfLicenses;
                    resultLogActions.Last().Vendor = newLogAction.Vendor;
                    resultLogActions.Last().SubFeatureName = null;
                }
                else if (resultLogActions.Count >= 1 && AreRelatedDeniedOutPattern(newLogAction, resultLogActions.Last(), nextLine))
                {
                    // A sub-feature denial just before this OUT: a copy renamed to the sub-feature
                    // is appended directly to resultLogActions and tied to the denial as a false
                    // denial, and the main token action is returned as well.
                    ILogAction newLogAction2 = new LogAction(newLogAction);
                    newLogAction2.FeatureName = newLogAction.SubFeatureName; 
                    newLogAction2.SubFeatureName = null;
                    ILogAction lastLogActionMatch = resultLogActions.Last();
                    SetFalseDenialAndSeries(newLogAction2, lastLogActionMatch);
                    resultLogActions.Add(newLogAction2);
                }
            }
            else if (LogAction.IN.Equals(newLogAction.ActionType))
            {
                // Sub-feature denial then main token OUT, followed by this IN: the OUT is removed,
                // and instead of the IN only a copy of the denial is returned, renamed to the main
                // token with the denied feature as sub-feature and both given the IN's vendor.
                if (resultLogActions.Count >= 2 &&
                    AreRelatedDeniedOutInPattern(newLogAction, resultLogActions[resultLogActions.Count - 2],
                        resultLogActions.Last()))
                {
                    resultLogActions.RemoveAt(resultLogActions.Count - 1);
                    ILogAction lastLogActionMatch = resultLogActions.Last();
                    ILogAction newLogAction2 = new LogAction(lastLogActionMatch);
                    newLogAction2.FeatureName = this.ParamsCache.MainTokenName;
                    newLogAction2.SubFeatureName = lastLogActionMatch.FeatureName; 
                    newLogAction2.Vendor = newLogAction.Vendor;
                    lastLogActionMatch.Vendor = newLogAction2.Vendor;
                    toBeAddedActions = new List<ILogAction>();
                    toBeAddedActions.Add(newLogAction2);
                }
                else
                {
                    // Otherwise the IN is returned together with a copy renamed to its
                    // sub-feature, so both the main token and the sub-feature record the return.
                    ILogAction newLogAction2 = new LogAction(newLogAction);
                    newLogAction2.FeatureName = newLogAction.SubFeatureName;
                    newLogAction2.SubFeatureName = null;
                    toBeAddedActions.Add(newLogAction2);
                }
            }

            return toBeAddedActions;
        }

        /// <summary>
        /// Both actions get the same series number; an existing number on the earlier action is
        /// kept, otherwise a new one is created.
        /// </summary>
        private static void SetFalseDenialAndSeries(ILogAction newlogAction, ILogAction lastLogAction)
        {
            newlogAction.IsFalseDenial = '1';
            lastLogAction.IsFalseDenial = '1';
            if (string.IsNullOrEmpty(lastLogAction.SeriesNo))
            {
                lastLogAction.SeriesNo = LogAction.CreateSeriesNo();
            }
            newlogAction.SeriesNo = lastLogAction.SeriesNo;
        }

        public override bool CheckIfActionsAreCoupled(ILogAction currentAction, ILogAction prevLogAction)
        {
            // Passes 2 as the extra argument of the base three-argument overload.
            return CheckIfActionsAreCoupled(currentAction, prevLogAction, 2);
        }

        protected override Tuple<int, ILogAction> AnalyzeLogActionLine(string line)
        {
            Tuple<int, ILogAction> logActionRes = base.AnalyzeLogActionLine(line);
            if (logActionRes.Item2 != null)
            {
                ILogAction logAction = logActionRes.Item2;
                if(logAction.UserName != null)
                {
                    // Cut at the first '#', so the sub-feature steps below compare against the
                    // shortened user name.
                    logAction.UserName = FLEXlmTools.GetFirstPart(logAction.UserName, '#');
                }

                if (logAction.SubFeatureName !=  null)
                {
                    string subFeatureName = FLEXlmTools.GetFirstPart(logAction.SubFeatureName, '#');

                    // As in RationalLicenseAnalyzer, a leading '#' means a JAZZ statement, which
                    // becomes JazzToken when its server starts with JAZZ; otherwise a "user_"
                    // prefix is removed.
                    if (string.IsNullOrEmpty(subFeatureName))
                    {
                        var jazzStruct = RationalJAZZHelper.ReadRationalStructure(logAction.SubFeatureName);
                        if (jazzStruct != null && !string.IsNullOrEmpty(jazzStruct.Server) &&
                            jazzStruct.Server.StartsWith("JAZZ", StringComparison.OrdinalIgnoreCase))
                        {
                            subFeatureName = "JazzToken";
                        }
                    }
                    else if(subFeatureName.StartsWith(logAction.UserName + "_"))
                    {
                        subFeatureName = subFeatureName.Substring((logAction.UserName + "_").Length);
                    }
                    else if (subFeatureName.Contains("#u#" + logAction.UserName + "#u#"))
                    {
                        subFeatureName = subFeatureName.TrimEnd(("#u#" + logAction.UserName + "#u#").ToCharArray());
                    }

                    // A sub-feature equal to the feature name, ignoring case, is stored as an
                    // empty string, which HandleAfterAnalyze treats as no sub-feature.
                    if (!string.Equals(logAction.FeatureName, subFeatureName, StringComparison.OrdinalIgnoreCase))
                    {
                        logAction.SubFeatureName = subFeatureName;
                    }
                    else
                    {
                        logAction.SubFeatureName = "";
                    }
                }


                // Looks the vendor up by feature name in the cache, keeping the vendor from the
                // log line when the feature has no entry.
                logAction.Vendor = GetSubVendor(logAction.FeatureName, logAction.Vendor);
            }
            return logActionRes;
        }

        /// <summary>
        /// tries to get the predefined subVendor for the subFeature by given name from the params cache, 
        /// if not found returns the default vendor
        /// </summary>
        /// <param name="featureName">the featureName</param>
        /// <param name="defaultVendor">the default vendor</param>
        /// <returns>the sub vendor name</returns>
        private string GetSubVendor(string featureName, string defaultVendor)
        {

            if (this.ParamsCache.FeatureVendor.ContainsKey(featureName))
            {
                return this.ParamsCache.FeatureVendor[featureName];
            }
            else
            {
                return defaultVendor;
            }
        }

        /// <summary>
        /// The IN must be the newest entry and the OUT the one before it, both for the sub-feature
        /// and related to refAction, with all three times checked against range argument 3.
        /// </summary>
        private bool AreRelatedOutInOutPattern(ILogAction refAction, ILogAction action1, ILogAction action2)
        {
            return LogAction.OUT.Equals(action1.ActionType) && LogAction.IN.Equals(action2.ActionType) &&
                    refAction.SubFeatureName.Equals(action1.FeatureName) &&
                    refAction.SubFeatureName.Equals(action2.FeatureName) &&
                    AreRelated(refAction, action1) && AreRelated(refAction, action2) &&
                    AreInTimeRange(new string[] { action1.ActionTimeStr, action2.ActionTimeStr, refAction.ActionTimeStr }, 3);
        }

        private bool AreRelatedDeniedOutInPattern(ILogAction refAction, ILogAction action1, ILogAction action2)
        {
            return LogAction.DENIED.Equals(action1.ActionType) && LogAction.OUT.Equals(action2.ActionType) &&
                LogAction.IN.Equals(refAction.ActionType) &&
                    refAction.SubFeatureName.Equals(action1.FeatureName) &&
                    refAction.FeatureName.Equals(action2.FeatureName) &&
                    AreRelated(refAction, action1) && AreRelated(refAction, action2) &&
                    AreInTimeRange(new string[] { action1.ActionTimeStr, action2.ActionTimeStr, refAction.ActionTimeStr },
                        2);
        }

        /// <summary>
        /// If the next raw line is an IN of the same feature and sub-feature by the same user and
        /// workstation within range, the pattern is not matched; otherwise the denial and this OUT
        /// only need to be within range.
        /// </summary>
        private bool AreRelatedDeniedOutPattern(ILogAction refAction, ILogAction action1, string nextLine)
        {
            if (LogAction.DENIED.Equals(action1.ActionType) &&
                LogAction.OUT.Equals(refAction.ActionType) &&
                refAction.SubFeatureName.Equals(action1.FeatureName) && AreRelated(refAction, action1))
            {
                if (nextLine != null && nextLine.IndexOf("IN: ") > -1)
                {
                    ILogAction action2 = AnalyzeInOutLine(LogAction.IN, nextLine);
                    if (action2 != null && LogAction.IN.Equals(action2.ActionType) &&
                        refAction.FeatureName.Equals(action2.FeatureName) &&
                        refAction.SubFeatureName.Equals(action2.SubFeatureName) &&
                        AreRelated(refAction, action2) &&
                        AreInTimeRange(new string[] { refAction.ActionTimeStr, action2.ActionTimeStr }, 2)) 
                    {
                        return false;
                    }
                }
                return AreInTimeRange(new string[] { action1.ActionTimeStr, refAction.ActionTimeStr }, 2);
            }
            return false;
        }

        /// <summary>
        /// Case-sensitive comparison of user and workstation; a null user name on the first action
        /// throws.
        /// </summary>
        private bool AreRelated(ILogAction action1, ILogAction action2)
        {
            return action1.UserName.Equals(action2.UserName) && action1.WorkstationName.Equals(action2.WorkstationName);
        }
    }
}
