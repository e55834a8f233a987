/*
 * Assigns license sessions and denial records to one of several conflicting license pools
 * (ConflictedFeature entries) that share a feature, based on the ordered log actions around them.
 * Each public Resolve overload first stores the actions, conflicted features and database licenses
 * in fields, then runs a private resolver that reads those fields, so they hold only the inputs of
 * the latest call. Session resolution scans the actions after the last false denial. While a
 * denial series is still open, it matches that series to the user's pool sequences from an options
 * file, trimming duplicated actions when counts disagree. Denial resolution pairs actions with
 * pools by position, or falls back to SetCommonLicensesProperties when counts still differ after
 * trimming. CompletionDenial records go into one list created in the constructor, which each
 * Resolve call appends to and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;
using ConflictedFeature = BravaTia.Server.Logic.Licenses.FeatureResolver.ConflictedFeature;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class FeatureResolver
    {
        private readonly ILog _lmLogger;
        /// <summary>
        /// Set by each Resolve call; the ordered log actions whose LogAction values every resolver
        /// step reads.
        /// </summary>
        private IList<OrderedLogAction> _actions;
        /// <summary>
        /// Candidate pools in the order that positional matching assigns them to actions; index 0
        /// is the default pool when no matching is done.
        /// </summary>
        private IList<ConflictedFeature> _conflictedFeatures;
        /// <summary>
        /// Searched by ID when a pool is chosen; the lookups use Single or SingleOrDefault, so a
        /// duplicated ID throws.
        /// </summary>
        private IList<License> _licensesInDB;
        /// <summary>
        /// Created once and never cleared, so results from earlier Resolve calls on the same
        /// instance stay in the returned list.
        /// </summary>
        private IList<CompletionDenial> _denialsFromResolving;
        /// <summary>
        /// Key into CustomerMapper.Map used by GetPoolsInfo to reach the license manager
        /// supervisor.
        /// </summary>
        private string _customerName;
        

        public FeatureResolver(ILog lmLogger, string customerName)
        {
            _lmLogger = lmLogger;
            _customerName = customerName;
            _denialsFromResolving = new List<CompletionDenial>();
        }

        /// <summary>
        /// Picks the pool for a license session, updating licInUse in place, and may add
        /// false-denial records for denials in the same series.
        /// </summary>
        public IList<CompletionDenial> Resolve(LicenseInUseHS licInUse, IList<OrderedLogAction> actions, IList<ConflictedFeature> conflictedFeatures, IList<License> licensesInDB)
        {
            _actions = actions;
            _conflictedFeatures = conflictedFeatures;
            _licensesInDB = licensesInDB;
            ResolveSessionFeature(licInUse);
            return _denialsFromResolving;
        }

        /// <summary>
        /// Turns a denial into one CompletionDenial per action when counts line up, or returns the
        /// denial itself with its license properties filled in.
        /// </summary>
        public IList<CompletionDenial> Resolve(CompletionDenial denial, IList<OrderedLogAction> actions, IList<ConflictedFeature> conflictedFeatures, IList<License> licensesInDB)
        {
            _actions = actions;
            _conflictedFeatures = conflictedFeatures;
            _licensesInDB = licensesInDB;
            ResolveTrueDenialFeature(denial);
            return _denialsFromResolving;
        }

        private void ResolveTrueDenialFeature(CompletionDenial denial)
        {
            // Projects to plain actions so duplicates can be removed without changing the ordered
            // input list.
            IList<ILogAction> deniedActions = _actions.Select(a => a.LogAction).ToList();

            // A count mismatch is taken as duplicated log lines; halving the ordinary actions may
            // bring the count to one per pool.
            if (deniedActions.Count() != _conflictedFeatures.Count)
            {
                RemoveActionDuplications(ref deniedActions, denial.FeatureName);
            }

            if (deniedActions.Count() == _conflictedFeatures.Count)
            {
                int i = 0;
                int lastDenialIndex = deniedActions.Count();
                // Actions and pools are paired by position: with 3 actions and 3 pools, pools 0
                // and 1 get FalseDenial records and pool 2 gets the TrueDenial.
                foreach (ConflictedFeature feature in _conflictedFeatures)
                {
                    ILogAction dAction = deniedActions[i];
                    DenialStatus denialStatus = DenialStatus.FalseDenial;

                    if (i == lastDenialIndex - 1) // True denial. Last denial in series
                    {
                        denialStatus = DenialStatus.TrueDenial;
                    }

                    // Single throws if the pool ID is missing from licensesInDB or appears more
                    // than once.
                    CompletionDenial cDenial = new CompletionDenial(dAction, denialStatus, _licensesInDB.Where(l => l.ID == feature.ID).Single());

                    _denialsFromResolving.Add(cDenial);
                    i++;
                }
            }
            else
            {
                _lmLogger.Warn($"Denials series count mismatch number of pools. denials count = {_actions.Count()}, pools count:{_conflictedFeatures.Count}");
                // we still need to assign actions to a license. no matter which one.
                // use which ever license has the same name (in the future need to make sure both name and vendor).
                if (SetCommonLicensesProperties(denial, _licensesInDB)) // false - don't consider PartialVendorName, to prevent singleton problems
                {
                    // The denial object itself is returned, now carrying the Version, LicenseType
                    // and AdditionalKey taken from the matched licenses.
                    _denialsFromResolving.Add(denial);
                }
            } // end match denials to pools
        }

        private void ResolveSessionFeature(LicenseInUseHS licInUse)
        {
            IList<ILogAction> actions = _actions.Select(a => a.LogAction).ToList();
            _lmLogger.InfoFormat("Start ResolveSessionFeature for licInUse:{0}, with ConflictedFeatures:[{1}], actions:[{2}]", licInUse, String.Join(",", _conflictedFeatures), String.Join(",", actions));
            // Only actions from the last false denial onward are scanned below.
            ILogAction lastFalseDenial = actions.LastOrDefault(a => (a.IsFalseDenial == '1'));
            if (lastFalseDenial == null) // No conflict status cases
            {
                // With no false denial there is nothing to match, so the first pool is used; this
                // needs at least one conflicted feature.
                _lmLogger.DebugFormat(" lastFalseDenial == null (no denials) . just fix the feature with conflictedFeatures[0]:{0}", _conflictedFeatures[0]);
                FixFeature(licInUse, _conflictedFeatures[0]);
                return;
            }


            // True conflict statuses
            int openOutCounter = 0;
            _lmLogger.DebugFormat(" start scan log actions after the lastFalseDenial action:{0} .", lastFalseDenial);
            bool toResolve = true;
            ILogAction currAction = null;
            // Counts checkouts not yet closed by a checkin, starting at the last false denial;
            // DENIED and other types are skipped. Example: OUT, OUT, IN ends with the count at 1
            // and toResolve true; OUT, IN reaches IN at count 1 and stops.
            for (int i = actions.IndexOf(lastFalseDenial); i < actions.Count; i++)
            {
                currAction = actions.ElementAt(i);
                _lmLogger.DebugFormat("current scanned log action:{0}", currAction );
                if (currAction.ActionType == LogAction.OUT)
                {
                    openOutCounter++;
                    _lmLogger.DebugFormat("openOutCounter:{1}", currAction, openOutCounter );
                }
                else if (currAction.ActionType == LogAction.IN)
                {
                    // A checkin while exactly one checkout is open ends the scan without matching,
                    // and the session falls back to the first pool.
                    if (openOutCounter == 1)
                    {
                        toResolve = false;
                        break;
                    }
                    else if (openOutCounter > 0)
                    {
                        openOutCounter--;
                        _lmLogger.DebugFormat("openOutCounter:{1}", currAction, openOutCounter);
                    }
                    else
                    {
                        _lmLogger.DebugFormat("openOutCounter<=0 it means that that session (FalseDenial) started and ended at the same minute, no need to consider denials when resolving feature." );
                        toResolve = false;
                        break;
                    }
                }

            }


            if (toResolve)
            {
                // Gathers the whole series of the last false denial from the full action list, not
                // only the scanned tail.
                IList<ILogAction> deniedActions = actions.Where(a => (a.SeriesNo == lastFalseDenial.SeriesNo)).ToList();

                if (deniedActions != null && deniedActions.Count > 0)
                {
                    MatchFeatures(deniedActions, licInUse);
                }
            }
            else
            {
                // The scan stopped on a checkin, so the series is not matched and the first pool
                // is used.
                FixFeature(licInUse, _conflictedFeatures[0]);
            }
        }

        /// <summary>
        /// Points the session at the license whose ID equals the pool's ID and marks it Resolved;
        /// with no such license ParentLicense becomes null but the status is still Resolved.
        /// Exceptions, such as duplicate IDs, are logged and leave licInUse unchanged.
        /// </summary>
        private void FixFeature(LicenseInUseHS licInUse, ConflictedFeature feature)
        {
            _lmLogger.InfoFormat("Start FixFeature for licInUse:{0}, with ConflictedFeature:{1}", licInUse, feature);
            try
            {
                licInUse.ParentLicense = _licensesInDB.Where(l => l.ID == feature.ID).SingleOrDefault();
                licInUse.ResolveStatus = UsageResolveStatus.Resolved;
            } catch (Exception ex) { _lmLogger.Error($"Failed to FixFeature for licInUse:{licInUse}, with ConflictedFeature:{feature}", ex); }
        }

        /// <summary>
        /// Chooses the session's pool and false-denial records for its denial series, guided by the
        /// user's pool sequences.
        /// </summary>
        protected virtual void MatchFeatures(IList<ILogAction> actions, LicenseInUseHS licInUse)
        {
            {
                _lmLogger.InfoFormat("Start MatchFeatures for actions:[{2}] , with ConflictedFeatures:[{1}] and licInUse:{0} ", licInUse, String.Join(",", _conflictedFeatures), String.Join(",", actions));

                // An empty action or pool list marks the session ResolvingFailed.
                if ((actions.Count > 0) && (_conflictedFeatures.Count > 0) )
                {
                    if (_conflictedFeatures.Count == 1)
                    {
                        _lmLogger.InfoFormat("One conflicted feature :{0} (no conflict) ", _conflictedFeatures[0]);
                        FixFeature(licInUse, _conflictedFeatures[0]);
                        return;
                    }
                    // Item1 holds the user's pool sequences and Item2 whether the user is on the
                    // options-file white list; a failed lookup gives an empty list and false.
                    var userFeatureInfo = GetPoolsInfo(licInUse);
                    List<int> userPoolSequences = userFeatureInfo.Item1;
                    _lmLogger.DebugFormat("Pools that the user:{0} may get are: count:{1}, poolsIDs:[{2}]", licInUse.LicenseUser.UserName, userPoolSequences.Count(), String.Join(",", userPoolSequences));
                    // Matched when the number of DENIED actions equals one of the user's sequence
                    // values.
                    bool bMatched = ActionsMatchToPoolSequence(actions, userPoolSequences);

                    if (!bMatched)
                    {
                        bool userExistsInWhiteList = userFeatureInfo.Item2;
                        // Retries after trimming duplicates, passing the largest sequence value (0
                        // when there is none) as the expected denial count.
                        actions = FixActionsDuplication(actions, licInUse, userPoolSequences.Count > 0 ? userPoolSequences.Max() : 0, userExistsInWhiteList);
                        bMatched = ActionsMatchToPoolSequence(actions, userPoolSequences);
                    }

                    if (bMatched)
                    {
                        _lmLogger.DebugFormat("Actions count matches user's pool sequence. actions count:{0}, pools:[{1}]", actions.Count, String.Join(",", userPoolSequences));
                        int featuresIndex = 0;
                        bool b = false;
                        // The action at position k gets the pool at index k; actions beyond the
                        // pool count are ignored. Example: DENIED, DENIED, OUT with three pools
                        // gives false denials to pools 0 and 1 and the session to pool 2.
                        foreach (ILogAction action in actions)
                        {
                            if (_conflictedFeatures.Count > featuresIndex)
                            {
                                if (action.ActionType == LogAction.DENIED)
                                {
                                    // SingleOrDefault yields a null license here if the pool ID is
                                    // not in licensesInDB.
                                    _denialsFromResolving.Add(new CompletionDenial(action, DenialStatus.FalseDenial, _licensesInDB.Where(l => l.ID == _conflictedFeatures[featuresIndex].ID).SingleOrDefault()));
                                }
                                else if ((action.ActionType == LogAction.OUT) && (licInUse != null))
                                {
                                    FixFeature(licInUse, _conflictedFeatures[featuresIndex]);
                                    // The loop does not stop here, so a later OUT still within
                                    // range reassigns the session.
                                    b = true;
                                }
                                featuresIndex++;
                            }
                        }

                        // This runs when no checkout was matched. featuresIndex then points one
                        // past the last matched action. If it equals _conflictedFeatures.Count
                        // there is no pool left, and the session is marked as failed.
                        if (!b)
                        {
                            if (featuresIndex < _conflictedFeatures.Count)
                            {
                                // Example: DENIED, DENIED with three pools leaves featuresIndex at
                                // 2, so the session takes pool 2.
                                FixFeature(licInUse, _conflictedFeatures[featuresIndex]);
                            }
                            else
                            {
                                _lmLogger.ErrorFormat("No pool left for checkout after {0} matched actions, pools count:{1}", featuresIndex, _conflictedFeatures.Count);
                                licInUse.ResolveStatus = UsageResolveStatus.ResolvingFailed;
                            }
                        }
                    }
                    else
                    {
                        _lmLogger.WarnFormat("actions.Count ({0}) does not match to the user's pool sequence [{1}] ", actions.Count, String.Join(",", userPoolSequences));
                        // The first sequence value is used directly as a pool index; sequences
                        // [1,3] with three pools pick pool 1.
                        if (userPoolSequences.Count > 0)
                        {
                            if (_conflictedFeatures.Count > userPoolSequences[0])
                            {
                                _lmLogger.WarnFormat("resolving only by user's pool sequence. using pool index :{0}", userPoolSequences[0]);
                                FixFeature(licInUse, _conflictedFeatures[userPoolSequences[0]]);
                            } else
                            {
                                _lmLogger.ErrorFormat("Wrong number of features pools {0} prevents from resolving by user's pool sequence {1}", _conflictedFeatures.Count, userPoolSequences[0]);
                                licInUse.ResolveStatus = UsageResolveStatus.ResolvingFailed;
                            }
                        }
                        else
                        {
                            // Also reached when GetPoolsInfo failed, since it then returns an
                            // empty list.
                            _lmLogger.ErrorFormat("Can't resolve since the options file information (user's pool) is missing. no pools for user:{0}, feature:{1}", licInUse.UserName, licInUse.ParentLicense.Name);
                            licInUse.ResolveStatus = UsageResolveStatus.ResolvingFailed;
                        }
                    }
                } else
                {
                    _lmLogger.ErrorFormat("Illegal call to MatchFeature since actions.Count is 0 :({0}) or conflictedFeatures.Count is 0 :({1}) . ", actions.Count, _conflictedFeatures.Count);
                    licInUse.ResolveStatus = UsageResolveStatus.ResolvingFailed;
                }
            }
        }

        /// <summary>
        /// Reads the user's pools for this feature from the options file through the handler of the
        /// license's server. A missing handler or a thrown exception is logged and gives an empty
        /// list and false instead.
        /// </summary>
        protected virtual Tuple<List<int>, bool> GetPoolsInfo(LicenseInUseHS licInUse)
        {
            Tuple<List<int>, bool> userFeatureInfo = new Tuple<List<int>, bool>(new List<int>(), false);
            // Needs licInUse.ParentLicense, its ParentServer and LicenseUser set, and
            // _customerName present in CustomerMapper.Map.
            LMHandler handler = CustomerMapper.Map[this._customerName].LmsSupervisor.GetLMHandlerByLicenseServerID(licInUse.ParentLicense.ParentServer.ID);
            if (handler != null)
            {
                try
                {
                    userFeatureInfo = handler.GetUserFeaturePoolsFromOptionsFile(licInUse.ParentLicense.Vendor, licInUse.ParentLicense.Name, licInUse.LicenseUser.UserName);
                }
                catch (Exception ex)
                {
                    _lmLogger.Error($"Exception when trying to get pools of user {licInUse.LicenseUser.UserName}, feature:{licInUse.ParentLicense.Name}", ex);
                }
            }
            else
            {
                _lmLogger.ErrorFormat("LMHandler is NULL. Can't get pools of user {0}, feature:{1}", licInUse.LicenseUser.UserName, licInUse.ParentLicense.Name);
            }
            return userFeatureInfo;
        }

        private bool ActionsMatchToPoolSequence(IList<ILogAction> actions, List<int> userPoolSequences)
        {
            int denialsCount = actions.Where(a => a.ActionType ==  LogAction.DENIED).Count();
            // Only DENIED actions are counted, so OUT and IN don't affect the match; an empty
            // sequence list never matches.
            return userPoolSequences.Where(s => s == denialsCount).Any();
        }

        protected IList<ILogAction> FixActionsDuplication(IList<ILogAction> actions, LicenseInUseHS licInUse, int maxNumberOfPossibleDenials, bool userExistsInWhiteList)
        {
            // A trailing OUT is held aside so halving cannot drop it, then appended back. Example:
            // max 2 with four DENIED plus OUT gives 4 > 2, so the four denials are halved to two.
            if (((actions.Count - 1) > maxNumberOfPossibleDenials) || userExistsInWhiteList)  // sometime feature server duplicate all denials. sometime not .  -1 is foe removing OUT
            {
                ILogAction lastActionOut = actions.LastOrDefault();
                if (lastActionOut != null && lastActionOut.ActionType.Equals(LogAction.OUT))
                {
                    actions.Remove(lastActionOut);
                }

                // The ref call replaces the local list with a new one, so callers must use the
                // returned list; the list passed in keeps only the OUT removal.
                RemoveActionDuplications(ref actions, licInUse.ParentLicense.Name);
                if (lastActionOut != null && lastActionOut.ActionType.Equals(LogAction.OUT))
                {
                    actions.Add(lastActionOut);
                }
            }
            else
            {
                _lmLogger.DebugFormat("No need to remove duplication of MATLAB actions for licInUse:{0} since user is not in MATLAB optionsFile WhiteList", licInUse);
            }
            return actions;
        }

        /// <summary>
        /// Treats the list as logged twice: max-licenses and max-users denials are kept whole, the
        /// other actions lose their first half, and original order is restored. Example: six
        /// ordinary actions plus one MAX_USERS_REACHED denial leave the last three ordinary ones
        /// and that denial.
        /// </summary>
        private void RemoveActionDuplications(ref IList<ILogAction> deniedActions, string featureName)
        {
            _lmLogger.DebugFormat("Before removing {2} duplication we have {0} logActions. logActions are: {1}." , deniedActions.Count(), string.Join(",", deniedActions), featureName);
            int index = 0;
            // ToList runs the Select at once, so index++ gives consecutive IDs 0..n-1 in list
            // order, used below to restore that order.
            var orderedLogActions = deniedActions.Select(a => new OrderedLogAction(index++, a)).ToList();
            // following Except function is because we need to keep in the list the True Denials, since these denials have no duplications.
            // and we don't want these True Denials values to get lost while removing duplications
            List<OrderedLogAction> filteredDeniedActions = orderedLogActions.Where(ola => ((ola.LogAction.DenialType == DenialType.MAX_LICENSES_REACHED) || (ola.LogAction.DenialType == DenialType.MAX_USERS_REACHED))).ToList();
            _lmLogger.DebugFormat("There are {0} DENIED of type {1} or {2}", filteredDeniedActions.Count, DenialType.MAX_LICENSES_REACHED.ToString(), DenialType.MAX_USERS_REACHED.ToString());
            orderedLogActions = orderedLogActions.Except(filteredDeniedActions).ToList();
            // Integer division: with five ordinary actions 5/2 = 2 are dropped and the last three
            // kept.
            orderedLogActions = orderedLogActions.Skip(orderedLogActions.Count / 2).ToList();
            orderedLogActions.AddRange(filteredDeniedActions);
            deniedActions = orderedLogActions.OrderBy(ola => ola.Id).Select(ola => ola.LogAction).ToList();
            _lmLogger.DebugFormat("After removing {2} duplication we have {0} logActions. logActions are: {1}.", deniedActions.Count(), string.Join(",", deniedActions), featureName);
        }

        /// <summary>
        /// Finds licenses with the denial's exact name and vendor, narrowed by version, additional
        /// key and license type when those are set, and copies their shared properties into
        /// denialFeatureInfo. Returns false only when no license matches.
        /// </summary>
        public bool SetCommonLicensesProperties(IDenialFeatureInfo denialFeatureInfo, IList<License> licensesInDb, bool usePartialVendorName = false)
        {
            // we still need to assign actions to a license. no matter which one.
            // use which ever license has the same name (in the future need to make sure both name and vendor).
            _lmLogger.DebugFormat("Finding denial license for feature info: {0} ", denialFeatureInfo);
            bool denialLicenseFound = true;
            IList<License> matchedLicenses = licensesInDb.Where(l => l.Name.Equals(denialFeatureInfo.FeatureName) && l.Vendor.Equals(denialFeatureInfo.Vendor)).ToList();
            if (!String.IsNullOrEmpty(denialFeatureInfo.Version))
            {
                matchedLicenses = matchedLicenses.Where(l => l.Version.Equals(denialFeatureInfo.Version)).ToList();             
            }
            if (!String.IsNullOrEmpty(denialFeatureInfo.AdditionalKey))
            {
                matchedLicenses = matchedLicenses.Where(l => l.AdditionalKey.Equals(denialFeatureInfo.AdditionalKey)).ToList();
            }
            if (denialFeatureInfo.LicenseType.HasValue)
            {
                matchedLicenses = matchedLicenses.Where(l => l.LicenseType.Equals(denialFeatureInfo.LicenseType)).ToList();
            }
            // In case we didn't succeed to find feature by its original vendor (empty string for example) we can try find by partial vendor (like @ for flexlm)
            if ((matchedLicenses.Count == 0) & usePartialVendorName)
            {
                // The retry matches the vendor by prefix and drops the version, key and type
                // filters.
                matchedLicenses = licensesInDb.Where(l => l.Name.Equals(denialFeatureInfo.FeatureName) && l.Vendor.StartsWith(denialFeatureInfo.Vendor)).ToList();
            }

            // One match fills all three properties, overwriting any values already present.
            if (matchedLicenses.Count == 1)
            {
                License lic = matchedLicenses.First();
                _lmLogger.DebugFormat("Found exact denial's feature ID: {0} ", lic.ID);
                denialFeatureInfo.Version = lic.Version;
                denialFeatureInfo.LicenseType = lic.LicenseType;
                denialFeatureInfo.AdditionalKey = lic.AdditionalKey;
            } else if (matchedLicenses.Count > 1)
            {
                _lmLogger.DebugFormat("There are {0} matched licenses try to find common Version\\AdditionalKey\\LicenseType", matchedLicenses.Count);
                // With several matches, Version and AdditionalKey are filled only when empty and
                // all matches agree; differing versions with one shared key leave Version empty
                // but set the key.
                if (String.IsNullOrEmpty(denialFeatureInfo.Version))
                {
                    if (matchedLicenses.Select(l => l.Version).Distinct().Count() == 1)  // common property for all matched licenses so use the value from the first matched license
                    {
                        denialFeatureInfo.Version = matchedLicenses.First().Version;
                    }
                }
                
                if (String.IsNullOrEmpty(denialFeatureInfo.AdditionalKey))
                {
                    if (matchedLicenses.Select(l => l.AdditionalKey).Distinct().Count() == 1)  // common property for all matched licenses so use the value from the first matched license
                    {
                        denialFeatureInfo.AdditionalKey = matchedLicenses.First().AdditionalKey;
                    }
                }
                // LicenseType is set whenever all matches share one; if it was already set, the
                // type filter above made them all equal to it.
                if (matchedLicenses.Select(l => l.LicenseType).Distinct().Count() == 1)  // common property for all matched licenses so use the value from the first matched license
                {
                    denialFeatureInfo.LicenseType = matchedLicenses.First().LicenseType;
                }
            } else  // no license found, in DB - this can not happen
            {
                _lmLogger.Error($"Could NOT find license in DB for denial");
                denialLicenseFound = false;
            }
            return denialLicenseFound;
        }
    }
}
