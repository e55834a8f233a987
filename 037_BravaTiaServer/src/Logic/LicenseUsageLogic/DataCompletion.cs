/*
 * Reconciles license sessions detected between two output executions with the license-server log
 * actions (OUT, IN, DENIED) of the same run. The constructor groups sessions, actions and database
 * licenses by feature/vendor key. Complete then walks each key that has licenses in the database.
 * For that key it snaps new sessions' start times to matching OUT actions and closed sessions' end
 * times to matching IN actions, removing each used action from the pending list. It then builds
 * extra sessions from the leftover actions inside the execution window, and turns DENIED series
 * into true or false denials. Results go back by changing session times, adding to the new-session
 * set and appending to the denial list taken from the sessions data.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Licenses;
using BravaTia.Server.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Holds mutable per-run state: the pending action lists shrink as actions are matched, so one
    /// instance serves a single Complete call.
    /// </summary>
    public class DataCompletion
    {
        private ILog _lmlogger;

        /// <summary>
        /// Upper bound of the time window; actions later than this are never matched to an IN or
        /// used for new sessions.
        /// </summary>
        private DateTime _outputExecutionTime;
        /// <summary>
        /// Lower bound of the time window; an unmatched closed session gets this as its end time.
        /// </summary>
        private DateTime _previousOutputExecutionTimeUtc;
        private Dictionary<FeatureVendorKey, List<LicenseInUseHS>> _candidateCloseSessions;
        /// <summary>
        /// Open sessions already known; for single-pool features, an action group sharing a dup
        /// group with one of these creates no new sessions.
        /// </summary>
        private Dictionary<FeatureVendorKey, List<LicenseInUseHS>> _existingOpenSessionsDetected;
        private Dictionary<FeatureVendorKey, List<LicenseInUseHS>> _updatedSessionsDetected;
        /// <summary>
        /// Grouped snapshot of the detected new sessions, taken before sessions built from actions
        /// are added to the flat set, so those built sessions are never passed to MatchOut.
        /// </summary>
        private Dictionary<FeatureVendorKey, List<LicenseInUseHS>> _newSessionsDetected;
        private Dictionary<FeatureVendorKey, List<LicenseInUseHS>> _newLogActionsSessions;
        /// <summary>
        /// Closed sessions whose end time MatchIn refines, and whose latest end time bounds which
        /// actions may start new sessions.
        /// </summary>
        private Dictionary<FeatureVendorKey, List<LicenseInUseHS>> _closedSessionsDetected;
        private IList<License> _licensesInDB;
        /// <summary>
        /// Licenses sharing a feature/vendor key are pools of one feature; a count above one
        /// switches on pool-based logic. Its keys are the only features processed.
        /// </summary>
        private Dictionary<FeatureVendorKey, List<License>> _groupedLicensesInDbByFeature;
        private string _customerName;
        private LicenseServer _configServer;

        // actions for specific output
        private Dictionary<FeatureVendorKey, List<OrderedLogAction>> _groupedLogActionsByFeature;
        /// <summary>
        /// Per feature, every action consumed by a match; a key must be added here before
        /// UpdateUsageWithAction runs for it, or the indexer throws.
        /// </summary>
        private Dictionary<FeatureVendorKey, List<OrderedLogAction>> _matchedActions = new Dictionary<FeatureVendorKey, List<OrderedLogAction>>();
        /// <summary>
        /// Replaced in the constructor by the list from the sessions data, so denials added here
        /// land in that list.
        /// </summary>
        private IList<CompletionDenial> _newDenials = new List<CompletionDenial>();
        private int notMatchedOut;
        private int notMatchedIn;
        /// <summary>
        /// Same set object as sessionsData.NewSessionsDetected; sessions built from actions are
        /// added to it.
        /// </summary>
        private HashSet<LicenseInUseHS> _flatAllNewSessionsDetected;

        /// <summary>
        /// Only groups and stores the inputs; no matching happens until Complete is called.
        /// </summary>
        public DataCompletion(
            string customerName,
            LicenseServer configServer,
            DateTime outputExecutionTime,
            IList<OrderedLogAction> actions,
            LicenseSessionsData sessionsData,
            IList<License> licensesInDB,
            ILog logger,
            DateTime prevExecutionTime)
        {
            _lmlogger = logger;
            _lmlogger.InfoFormat("Initialize data completion. there are {0} actions.", actions.Count);
            _customerName = customerName;
            _configServer = configServer;
            _outputExecutionTime = outputExecutionTime;

            // Each session is grouped by the key of its parent license; MatchOut and MatchIn later
            // set StartTime and EndTime on the session objects held in these lists.
            _candidateCloseSessions = sessionsData.CandidateCloseSessions.GroupBy(session => new FeatureVendorKey(session.ParentLicense)).ToDictionary(g => g.Key, g => g.ToList());
            _existingOpenSessionsDetected = sessionsData.ExistingOpenSessionsDetected.GroupBy(session => new FeatureVendorKey(session.ParentLicense)).ToDictionary(g => g.Key, g => g.ToList());
            _updatedSessionsDetected = sessionsData.UpdatedSessionsDetected.GroupBy(session => new FeatureVendorKey(session.ParentLicense)).ToDictionary(g => g.Key, g => g.ToList());
            _flatAllNewSessionsDetected = sessionsData.NewSessionsDetected;
            _newSessionsDetected = sessionsData.NewSessionsDetected.GroupBy(session => new FeatureVendorKey(session.ParentLicense)).ToDictionary(g => g.Key, g => g.ToList());
            _newLogActionsSessions = new Dictionary<FeatureVendorKey, List<LicenseInUseHS>>();
            _licensesInDB = licensesInDB;
            _closedSessionsDetected = sessionsData.ClosedSessionsDetected.GroupBy(session => new FeatureVendorKey(session.ParentLicense)).ToDictionary(g => g.Key, g => g.ToList());

            // Actions with a null or empty feature name are dropped. Each list here is the pending
            // pool for its key, and matching later removes entries from it or replaces it.
            _groupedLogActionsByFeature = actions.Where(action => !String.IsNullOrEmpty(action.LogAction.FeatureName)).GroupBy(action => new FeatureVendorKey(action)).ToDictionary(g => g.Key, g => g.ToList());
            // Every license in the database lands in exactly one group, since GroupBy covers every
            // element.
            _groupedLicensesInDbByFeature = _licensesInDB.GroupBy(lic => new FeatureVendorKey(lic)).ToDictionary(g => g.Key, g => g.ToList());
            _previousOutputExecutionTimeUtc = prevExecutionTime;
            // From here on, all three denial sources (TrueDenials, ResolveFeature,
            // ResolveFalseDenials) append to this same list.
            _newDenials = sessionsData.NewDenials;

            _lmlogger.DebugFormat("new sessions count {0}", sessionsData.NewSessionsDetected.Count);
            _lmlogger.DebugFormat("close sessions count {0}", sessionsData.ClosedSessionsDetected.Count);
            _lmlogger.DebugFormat("existing open sessions count {0}", sessionsData.ExistingOpenSessionsDetected.Count);
            _lmlogger.DebugFormat("updated open sessions count {0}", sessionsData.UpdatedSessionsDetected.Count);
            _lmlogger.DebugFormat("candidateClose sessions count {0}", sessionsData.CandidateCloseSessions.Count);
        }

        /// <summary>
        /// Public entry point. Any exception is logged and swallowed, so a failure leaves whatever
        /// partial updates were already applied.
        /// </summary>
        public void Complete()
        {
            try
            {
                _lmlogger.InfoFormat("Start completion");
                DateTime startDate = _configServer.RecentSuccessfulQueryDateUTC ??
                                     GetStartStatisticsDate();
                DateTime endDate = _outputExecutionTime;
                // All session and denial work happens in this call.
                CompleteWithLogActions();
            }
            catch (Exception ex)
            {
                _lmlogger.Error("Error in completion of output execution . ex:", ex);
            }
        }

        /// <summary>
        /// Runs after FixSessionsWithActions for the same key. By then every series consumed by a
        /// matched OUT has been removed from the pending list, so only unmatched series can yield
        /// true denials here.
        /// </summary>
        private void TrueDenials(FeatureVendorKey licKey)
        {
            if (_groupedLogActionsByFeature.ContainsKey(licKey))
            {
                // Actions without a series number cannot form a series and are skipped. GroupBy
                // keeps the original list order inside each group.
                var groupActionsBySeriesNo = _groupedLogActionsByFeature[licKey].Where(a => !String.IsNullOrEmpty(a.LogAction.SeriesNo)).GroupBy(a => a.LogAction.SeriesNo);
                foreach (var seriesNo in groupActionsBySeriesNo)
                {
                    // A series counts as a true denial only when its last action, in list order,
                    // is DENIED.
                    if (seriesNo.Last().LogAction.ActionType == LogAction.DENIED && _groupedLicensesInDbByFeature.ContainsKey(licKey))
                    {
                        CompletionDenial denial = new CompletionDenial(seriesNo.Last().LogAction, DenialStatus.TrueDenial, null);
                        FeatureResolver featureResolver = new FeatureResolver(_lmlogger, _customerName);
                        // The feature's pools are passed to the resolver ordered by SortOrder,
                        // with a null sort order treated as DEFAULT_SORT_VALUE; every denial it
                        // yields is appended.
                        foreach (var newDenial in featureResolver.Resolve(denial, seriesNo.ToList(), _groupedLicensesInDbByFeature[licKey].Select(pl => new Licenses.FeatureResolver.ConflictedFeature() { ID = pl.ID, LicenseType = pl.LicenseType, Name = pl.Name, SortOrder = (pl.SortOrder ?? LicenseRepository.DEFAULT_SORT_VALUE) }).OrderBy(l => l.SortOrder).ToList(), _groupedLicensesInDbByFeature[licKey]))
                        {
                            _newDenials.Add(newDenial);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Earliest start among the detected new sessions, or two minutes before the output
        /// execution when there are none. Example: new sessions starting 10:07 and 10:03 give
        /// 10:03; with no sessions and execution 10:10, the result is 10:08.
        /// </summary>
        private DateTime GetStartStatisticsDate()
        {
            DateTime startDate;

            if (_newSessionsDetected != null && _newSessionsDetected.Count > 0)
            {
                startDate = _newSessionsDetected.SelectMany(gs => gs.Value).OrderBy(s => s.StartTime).Select(d => d.StartTime).First();
            }
            else
            {
                startDate = _outputExecutionTime.AddMinutes(-2);
            }

            return startDate;
        }

        /// <summary>
        /// Visits only feature keys that have licenses in the database; sessions and actions under
        /// any other key are left untouched.
        /// </summary>
        private void CompleteWithLogActions()
        {
            _lmlogger.Debug("Start completion with log actions ");

            foreach (var licKey in _groupedLicensesInDbByFeature.Keys)
            {
                // Dictionary.Add throws on a key already present, so a second run of the same
                // instance fails here; Complete catches and logs that.
                _newLogActionsSessions.Add(licKey, new List<LicenseInUseHS>());
                _matchedActions.Add(licKey, new List<OrderedLogAction>());

                // Matching must come before TrueDenials, because it removes the series that belong
                // to matched OUT actions.
                FixSessionsWithActions(licKey);
                TrueDenials(licKey);
            }

            _lmlogger.Debug("Finished completion with log actions ");
        }

        /// <summary>
        /// Matches the log actions of a feature to its detected sessions and creates sessions from the remaining actions
        /// </summary>
        /// <param name="licKey">_groupedLicensesInDbByFeature key</param>
        private void FixSessionsWithActions(FeatureVendorKey licKey)
        {

            _lmlogger.InfoFormat("completion for feature key:{0}.", licKey);
            // match OUT actions to the new sessions and update their start time
            foreach (LicenseInUseHS licUseInUse in SessionsByKey(_newSessionsDetected, licKey))
            {
                // OUT matching runs before IN matching and before new sessions are built. Each
                // matched action is removed from the pending list first, so it cannot also turn
                // into a new session.
                if (!MatchOut(licUseInUse, licKey))
                    notMatchedOut++;
            }

            // match IN actions to the closed sessions and update their end time
            foreach (LicenseInUseHS licInUse in SessionsByKey(_closedSessionsDetected, licKey))
            {
                if (!MatchIn(licInUse, licKey))
                    notMatchedIn++;
            }

            // Receives only the actions that neither MatchOut nor MatchIn consumed.
            CreateNewInternalSessions(licKey);

        }

        /// <summary>
        /// Returns the dictionary's own list, not a copy, or a fresh empty list when the key is
        /// absent, so callers never get null.
        /// </summary>
        private List<LicenseInUseHS> SessionsByKey(Dictionary<FeatureVendorKey, List<LicenseInUseHS>> sessions, FeatureVendorKey licKey)
        {
            List<LicenseInUseHS> ret = new List<LicenseInUseHS>();
            if (sessions.ContainsKey(licKey))
            {
                ret = sessions[licKey];
            }
            return ret;
        }

        /// <summary>
        /// Create new sessions from actions
        /// </summary>
        /// <param name="licKey"></param>
        private void CreateNewInternalSessions(FeatureVendorKey licKey)
        {
            // A failure is logged and skips the rest of this feature's groups; other features
            // still run.
            try
            {
                if (_groupedLogActionsByFeature.ContainsKey(licKey))
                {
                    // Splits the feature's remaining actions with ActionGroupByKey.Create, and
                    // each group is filtered and built on its own.
                    var groupedActions = _groupedLogActionsByFeature[licKey].GroupBy(a => ActionGroupByKey.Create(licKey, a));
                    foreach (var group in groupedActions)
                    {
                        _lmlogger.DebugFormat("Start checking new Log sessions for group key: [{0}]", group.Key.ToString());
                        List<OrderedLogAction> nonMatchedActions = GetActionsValidForNewSessions(licKey, group);

                        ActionsSessionBuilder sessionsBuilder = new ActionsSessionBuilder(_lmlogger, _customerName, _configServer);
                        // Always true when called from CompleteWithLogActions, whose keys come
                        // from this same dictionary.
                        if (_groupedLicensesInDbByFeature.ContainsKey(licKey))
                        {
                            List<LicenseInUseHS> newLogSessions = sessionsBuilder.BuildNewSessions(group.Key, nonMatchedActions, _groupedLicensesInDbByFeature[licKey]);
                            _lmlogger.InfoFormat("Data Completion found {0} new sessions for licKey:{1}", newLogSessions?.Count ?? 0, licKey);

                            foreach (var newSession in newLogSessions)
                            {
                                _lmlogger.DebugFormat("Adding New session from actions: {0}", newSession);
                                // The built sessions go into the shared set only; they are not
                                // added to the grouped new-session snapshot.
                                _flatAllNewSessionsDetected.Add(newSession);
                            }
                        }

                    }
                }
                else
                {
                    _lmlogger.DebugFormat("No relevant log actions for internal sessions for feature key:{0}", licKey);
                }
            }
            catch (Exception exp)
            {
                _lmlogger.Error($"failed to create new internal sessions for license key:{licKey}", exp);
            }
        }

        /// <summary>
        /// Requires licKey to be present in the licenses dictionary. Example for a single-pool
        /// feature: a new session starts 10:05, a closed session ended 09:50, and the window is
        /// 09:45–10:10. Actions at 09:48, 09:55 and 10:07 are cut to 09:48 and 09:55 before the new
        /// session, then to 09:55 after the closed session. The window keeps 09:55.
        /// </summary>
        private List<OrderedLogAction> GetActionsValidForNewSessions(FeatureVendorKey licKey, IGrouping<ActionGroupByKey, OrderedLogAction> group)
        {
            List<OrderedLogAction> nonMatchedActions = new List<OrderedLogAction>();
            // With several pools, no session-based trimming is done and only the window filter
            // applies.
            if (_groupedLicensesInDbByFeature[licKey].Count > 1 /* It means feature has several license pools*/ )
            {
                nonMatchedActions = group.ToList();//license pool case
            }
            else
            {
                // Uses the existing open sessions of this key that fall in the same dup group as
                // the action group.
                var sessionsOfDupGroup = GetSessionsOfDupGroup(SessionsByKey(_existingOpenSessionsDetected, licKey), group.Key);
                if (sessionsOfDupGroup.Count > 0)
                {
                    //Skip this actions group, since we already have sessions for it (nonMatchedActions is empty)
                }
                else
                {
                    nonMatchedActions.AddRange(group);
                    OrderedLogActionComparer c = new OrderedLogActionComparer();

                    // Intersect keeps actions present in both lists under OrderedLogActionComparer
                    // equality, and also drops duplicates under that comparer.
                    if (SessionsByKey(_newSessionsDetected, licKey).Count > 0)
                        nonMatchedActions = nonMatchedActions.Intersect(GetActionsBeforeFirstNewSession(licKey, group), c).ToList();

                    if (SessionsByKey(_closedSessionsDetected, licKey).Count > 0)
                        nonMatchedActions = nonMatchedActions.Intersect(GetActionsAfterLastClosedSessions(licKey, group), c).ToList();
                }
            }

            //We don't need logActions outsides of output execution time period
            nonMatchedActions = nonMatchedActions.Where(a => a.LogAction.ActionTimeUtc >= _previousOutputExecutionTimeUtc && a.LogAction.ActionTimeUtc <= _outputExecutionTime).ToList();
            _lmlogger.DebugFormat("Found {0} actions valid for new internal sessions for action group key: {1}, between: [{2}-{3}]", nonMatchedActions.Count, group.Key, _previousOutputExecutionTimeUtc, _outputExecutionTime);
            return nonMatchedActions;
        }

        /// <summary>
        /// Returns the group's actions strictly after the latest EndTime among closed sessions in
        /// the same dup group, or the whole group when none match.
        /// </summary>
        private IEnumerable<OrderedLogAction> GetActionsAfterLastClosedSessions(FeatureVendorKey licKey, IGrouping<ActionGroupByKey, OrderedLogAction> group)
        {
            List<OrderedLogAction> retActions = new List<OrderedLogAction>();
            var sessionsOfDupGroup = GetSessionsOfDupGroup(SessionsByKey(_closedSessionsDetected, licKey), group.Key);
            if (sessionsOfDupGroup != null && sessionsOfDupGroup.Count > 0)
            {
                // Strict greater-than: an action stamped exactly at the last end time is excluded.
                retActions = group.Where(a => a.LogAction.ActionTimeUtc > sessionsOfDupGroup.OrderBy(s => s.EndTime).Last().EndTime).ToList();
            }
            else
            {
                retActions = group.ToList();
            }

            return retActions;
        }

        /// <summary>
        /// Returns the group's actions strictly before the earliest StartTime among new sessions in
        /// the same dup group, or the whole group when none match.
        /// </summary>
        private IEnumerable<OrderedLogAction> GetActionsBeforeFirstNewSession(FeatureVendorKey licKey, IGrouping<ActionGroupByKey, OrderedLogAction> group)
        {
            List<OrderedLogAction> retActions = new List<OrderedLogAction>();
            var sessionsOfDupGroup = GetSessionsOfDupGroup(SessionsByKey(_newSessionsDetected, licKey), group.Key);
            if (sessionsOfDupGroup != null && sessionsOfDupGroup.Count > 0)
            {
                retActions = group.Where(a => a.LogAction.ActionTimeUtc < sessionsOfDupGroup.OrderBy(s => s.StartTime).First().StartTime).ToList();
            }
            else
            {
                retActions = group.ToList();
            }

            return retActions;
        }

        /// <summary>
        /// Membership is decided entirely by ActionGroupByKey.IsSameDupGroup, and the result is
        /// never null.
        /// </summary>
        private List<LicenseInUseHS> GetSessionsOfDupGroup(List<LicenseInUseHS> list, ActionGroupByKey actionGroupByKey)
        {
            return list.Where(s => actionGroupByKey.IsSameDupGroup(s)).ToList();
        }

        /// <summary>
        /// IN ACTION
        /// find the IN action of a closed session and update the session's end time with it
        /// </summary>
        /// <param name="licKey"></param>
        /// <param name="licInUse"></param>
        /// <returns></returns>
        private bool MatchIn(LicenseInUseHS licInUse, FeatureVendorKey licKey)
        {
            // Stays false for skipped sessions, for sessions with no match and on exceptions, so
            // FixSessionsWithActions counts all of those as not matched.
            bool updated = false;

            try
            {
                // A session whose end time is marked estimated keeps that end time and is not
                // counted as updated.
                if (licInUse.EndTimeEstimated == '1')
                {
                    _lmlogger.DebugFormat("Do not update IN of session: {0} - it has an estimated end time", licInUse.ToString());
                }
                else if (licInUse.CreationSource == HistoricSessionCreationSource.LicenseOutputObsoleteLic ||
                    licInUse.CreationSource == HistoricSessionCreationSource.LicenseOutputProjectSplit)
                {
                    _lmlogger.DebugFormat("Do not update IN of session: {0} - its end date was trimmed because of a project switch or an obsolete license", licInUse.ToString());
                }
                else
                {
                    // look for matching action, both feature and user name should be identical
                    OrderedLogAction matchedIn = null;
                    if (_groupedLogActionsByFeature.ContainsKey(licKey))
                    {
                        // User and workstation compare case-insensitively, while the feature name
                        // compares exactly. The earliest qualifying IN wins. Example: EndTime
                        // 10:00, window 10:00–10:10, INs at 10:04 and 10:08 give 10:04.
                        matchedIn = _groupedLogActionsByFeature[licKey].Where(a => a.LogAction.ActionType == LogAction.IN &&
                                                                                                   a.LogAction.UserName.Equals(licInUse.UserName, StringComparison.OrdinalIgnoreCase) &&
                                                                                                   a.LogAction.WorkstationName.Equals(licInUse.Workstation, StringComparison.OrdinalIgnoreCase) &&
                                                                                                   a.LogAction.FeatureName == licInUse.ParentLicense.Name &&
                                                                                                   a.LogAction.NumOfLicenses == licInUse.NumOfLicenses &&
                                                                                                   a.LogAction.ActionTimeUtc >= licInUse.EndTime &&
                                                                                                   a.LogAction.ActionTimeUtc >= _previousOutputExecutionTimeUtc &&
                                                                                                   a.LogAction.ActionTimeUtc <= _outputExecutionTime && //We don't expect IN to be later than current execution time
                                                                                                   a.LogAction.ActionTimeUtc > licInUse.StartTime
                                                                                           ).OrderBy(a => a.LogAction.ActionTimeUtc).FirstOrDefault();


                    }

                    if (matchedIn != null)
                    {
                        _lmlogger.DebugFormat("Found IN candidate: {0} --> {1} [EndTimeExecution time in: {2}]", licInUse.EndTime, matchedIn.LogAction.ActionTimeUtc, licInUse.EndTimeExecutionDateUTC);
                        // update existing session
                        updated = UpdateUsageWithAction(licInUse, matchedIn, licKey);
                        _groupedLogActionsByFeature[licKey].Remove(matchedIn); // cannot close more than one session
                    }
                    else
                    {
                        _lmlogger.DebugFormat("IN could not matched to licInUse {0} ", licInUse);
                        // When no IN is found, the end time is set to the start of the window and
                        // the method still returns false.
                        licInUse.EndTime = _previousOutputExecutionTimeUtc;
                    }
                }
            }
            catch (Exception ex)
            {
                _lmlogger.Error($"Error matching IN for session: {licInUse.ToString()}", ex);
            }
            return updated;
        }

        /// <summary>
        /// This function returns matchedActions by checking number of denied
        /// </summary>
        /// <param name="matchedActions"></param>
        /// <param name="allActions"></param>
        private List<OrderedLogAction> MatchOutActionByPool(List<OrderedLogAction> matchedActions, List<OrderedLogAction> allActions, List<License> licensePools, LicenseInUseHS licInUse)
        {
            // Only called when there are several OUT candidates and several pools. It narrows the
            // candidates to those whose series position fits the session's pool.
            _lmlogger.InfoFormat("Trying to use pools information to select specific OUT. We have {0} potential OUT actions, pools are:[{1}], licInUse license ID:{2}", matchedActions.Count, string.Join(",", licensePools), licInUse.ParentLicense.ID);
            List<OrderedLogAction> retActions = new List<OrderedLogAction>();
            // If any pool lacks a sort order, no narrowing is done and every candidate is
            // returned.
            if (licensePools.Any(lp => lp.SortOrder == null))
            {
                _lmlogger.ErrorFormat("Not all license pools have sort order!! Problem to select the correct OUT for licInUse:{0}", licInUse);
                retActions.AddRange(matchedActions);
            }
            else
            {
                LicenseSortComparer comparer = new LicenseSortComparer();
                // Pool IDs are ordered with LicenseSortComparer, and the session's position in
                // that order is the number of denials its OUT is expected to follow.
                List<int> sortedLicenseIDs = licensePools.OrderBy(lp => lp.SortOrder, comparer).Select(lp => lp.ID).ToList();
                int indexInSort = sortedLicenseIDs.IndexOf(licInUse.ParentLicense.ID);
                if (indexInSort == 0)
                {
                    _lmlogger.DebugFormat("indexInSort == 0 . licenseID:{0} is the first pool in sorted license pools :[{1}]. selecting action with SeriesNo=NULL ", licInUse.ParentLicense.ID, string.Join(",", sortedLicenseIDs));
                    // For the first pool, only candidates without a series number are kept.
                    retActions = matchedActions.Where(a => String.IsNullOrEmpty(a.LogAction.SeriesNo)).ToList();
                }
                else if (indexInSort > 0)
                {
                    _lmlogger.DebugFormat("indexInSort == {0}", indexInSort);
                    foreach (var potentialOut in matchedActions)
                    {
                        _lmlogger.DebugFormat("Checking potential OUT with SeriesNo == {0}", potentialOut.LogAction.SeriesNo);
                        // Counts DENIED actions among all of the feature's actions that share the
                        // candidate's SeriesNo. Candidates with no series number share the null or
                        // empty value with each other.
                        int deniedCount = allActions.Where(a => a.LogAction.SeriesNo == potentialOut.LogAction.SeriesNo).ToList().Where(a => a.LogAction.ActionType == LogAction.DENIED).Count();
                        _lmlogger.DebugFormat("There are {0} DENIED matched the potential OUT with SeriesNo:{1}.", deniedCount, potentialOut.LogAction.SeriesNo);
                        // Example: pools A, B, C in sort order and a session on C (index 2). A
                        // candidate whose series has two DENIED actions is kept; one with a single
                        // DENIED is dropped.
                        if (deniedCount == indexInSort)
                        {
                            _lmlogger.DebugFormat("Number of DENIED match indexInSort. adding potential OUT:{0}", potentialOut.LogAction);
                            retActions.Add(potentialOut);
                        }
                        else
                        {
                            _lmlogger.DebugFormat("Potential OUT:{0} is irrelevant. Number of DENIED does not match indexInSort", potentialOut.LogAction);
                        }
                    }
                }
                else
                {
                    // When the session's license is not among the pools, an empty list is returned
                    // and MatchOut finds no OUT.
                    _lmlogger.ErrorFormat("LicenseID:{0} was not find in pools list !!", licInUse.ParentLicense.ID);
                }
            }

            _lmlogger.InfoFormat("There are {0} potential OUT", retActions.Count);
            return retActions;
        }
		
        /// <summary>
        /// OUT ACTION
        /// Find the OUT action of a newly detected session and update the session's start time with it
        /// </summary>
        /// <param name="licKey"></param>
        /// <param name="licInUse"></param>
        /// <returns></returns>
        private bool MatchOut(LicenseInUseHS licInUse, FeatureVendorKey licKey)
        {
            Log4NetExtensions.DebugFormatEx(_lmlogger, $"Matchout for license in use: {licInUse}", null);

            bool updated = false;
            List<OrderedLogAction> matchedOut = new List<OrderedLogAction>();
            OrderedLogAction matchOut = null;
            if (_groupedLogActionsByFeature.ContainsKey(licKey))
            {
                var sameLicenseActions = _groupedLogActionsByFeature[licKey];
                // Removing the seconds field compares the two times at minute level; sub-second
                // parts are not removed. The OUT may fall in the same minute as the session start
                // or in the minute before. Example: start 10:05:12 accepts OUTs at 10:05:30 or
                // 10:04:50, but not 10:06:00. The OUT must also be no later than the session's own
                // execution time and no earlier than the previous execution.
                matchedOut = sameLicenseActions.Where(a => a.LogAction.ActionType == LogAction.OUT &&
                                                                        a.LogAction.UserName.Equals(licInUse.UserName, StringComparison.OrdinalIgnoreCase) &&
                                                                        a.LogAction.WorkstationName.Equals(licInUse.Workstation, StringComparison.OrdinalIgnoreCase) &&
                                                                        a.LogAction.FeatureName == licInUse.ParentLicense.Name &&
                                                                        a.LogAction.NumOfLicenses == licInUse.NumOfLicenses &&
                                                                       (a.LogAction.ActionTimeUtc.AddSeconds(-a.LogAction.ActionTimeUtc.Second) == licInUse.StartTime.AddSeconds(-licInUse.StartTime.Second) || //support rounding of session to minutes for pre IGEL application
                                                                        a.LogAction.ActionTimeUtc.AddSeconds(-a.LogAction.ActionTimeUtc.Second).AddMinutes(1) == licInUse.StartTime.AddSeconds(-licInUse.StartTime.Second)) &&
                                                                        a.LogAction.ActionTimeUtc <= licInUse.OutputExecutionTimeUtc &&
                                                                        a.LogAction.ActionTimeUtc >= _previousOutputExecutionTimeUtc
                                                                 ).ToList();

                Log4NetExtensions.DebugFormatEx(_lmlogger, $"There are {matchedOut?.Count()} possible OUT actions", null);
                // For sessions whose feature is not marked accurate, only OUTs that belong to a
                // series are considered.
                if (licInUse.FeatureIsAccurate == '0')
                {
                    matchedOut = matchedOut.Where(action => !string.IsNullOrEmpty(action.LogAction.SeriesNo)).ToList();
                    Log4NetExtensions.DebugFormatEx(_lmlogger, $"Feature is not accurate. Reducing matched list to only actions with series no. No have {matchedOut?.Count()} possible OUT actions", null);
                }

                // With zero candidates matchOut stays null, and the session keeps its detected
                // start time.
                if (matchedOut.Count == 1)
                {
                    matchOut = matchedOut[0];
                }
                else if (matchedOut.Count > 1)
                {
                    _lmlogger.DebugFormat("The are {0} matched OUT actions", matchedOut.Count);
                    // With a single pool, no narrowing is done. In both cases the last remaining
                    // candidate in list order is taken, or none if pool narrowing left nothing.
                    if (_groupedLicensesInDbByFeature[licKey].Count > 1)
                    {
                        List<License> licensePools = _groupedLicensesInDbByFeature[licKey];
                        matchedOut = MatchOutActionByPool(matchedOut, sameLicenseActions, licensePools, licInUse);
                    }
                    //In case matched action still not one, we should take the last out of the matched list 
                    matchOut = matchedOut.LastOrDefault();

                }

                if (matchOut != null)
                {
                    _lmlogger.DebugFormat("Found OUT candidate: {0} --> {1}", licInUse.StartTime, matchOut.LogAction.ActionTimeUtc);
                    // update existing session
                    updated = UpdateUsageWithAction(licInUse, matchOut, licKey);

                    // An OUT with a series number takes its whole series (its DENIED actions
                    // included) out of the pending list. That keeps those denials away from
                    // TrueDenials and from new-session building.
                    if (!String.IsNullOrEmpty(matchOut.LogAction.SeriesNo))
                    {
                        IList<OrderedLogAction> seriesActions = new List<OrderedLogAction>();
                        if (licInUse.FeatureIsAccurate == '0')
                        {
                            // Inaccurate feature: the resolver works out the denials from the
                            // session's candidate features.
                            seriesActions = ResolveFeature(licInUse, matchOut, sameLicenseActions);
                        }
                        else
                        {
                            LicenseSortComparer comparer = new LicenseSortComparer();
                            // Pools whose sort order (null as DEFAULT_SORT_VALUE) does not exceed
                            // that of the session's license, ordered with LicenseSortComparer.
                            // Example: a session on pool C with pools A, B, C gives A, B, C.
                            var list = _groupedLicensesInDbByFeature[licKey].Where(l => (l.SortOrder ?? LicenseRepository.DEFAULT_SORT_VALUE) <=
                               (licInUse.ParentLicense.SortOrder ?? LicenseRepository.DEFAULT_SORT_VALUE)).OrderBy(l => l.SortOrder, comparer).ToList();
                            seriesActions = sameLicenseActions.Where(a => a.LogAction.SeriesNo == matchOut.LogAction.SeriesNo).ToList();
                            // Pairs the series' DENIED actions with those pools in order, so in
                            // the example above two denials go to A and B.
                            ResolveFalseDenials(list, seriesActions);
                        }

                        // The matched OUT is already in this list from UpdateUsageWithAction, and
                        // the series actions are added on top.
                        _matchedActions[licKey].AddRange(seriesActions);
                        OrderedLogActionComparer actionCompare = new OrderedLogActionComparer();
                        // Replaces the pending list with a new one that omits the series. Except
                        // also drops duplicates under the comparer, so later lookups for this key
                        // see the reduced list.
                        _groupedLogActionsByFeature[licKey] = _groupedLogActionsByFeature[licKey].Except(seriesActions, actionCompare).ToList();
                    }
                    else
                    {
                        // Without a series number, only the OUT itself is consumed.
                        _groupedLogActionsByFeature[licKey].Remove(matchOut);
                    }
                }

                if (matchOut == null)
                {
                    _lmlogger.DebugFormat("OUT could not matched to licInUse {0} ", licInUse);
                }
            }
            return updated;
        }

        /// <summary>
        /// Returns every action of the matched OUT's series, which the caller then removes from the
        /// pending list.
        /// </summary>
        private IList<OrderedLogAction> ResolveFeature(LicenseInUseHS licInUse, OrderedLogAction matchOut, List<OrderedLogAction> actions)
        {
            var seriesActions = actions.Where(a => a.LogAction.SeriesNo == matchOut.LogAction.SeriesNo).ToList();
            // Candidates come from all licenses in the database whose ID is in the session's
            // CandidateFeatureIds, not only this feature's pools. They are ordered by sort order,
            // with null treated as DEFAULT_SORT_VALUE.
            var conflictedFeatures = _licensesInDB.Where(lic => licInUse.CandidateFeatureIds.Contains(lic.ID)).Select(lic => new Licenses.FeatureResolver.ConflictedFeature() { ID = lic.ID, Name = lic.Name, LicenseType = lic.LicenseType, SortOrder = (lic.SortOrder ?? LicenseRepository.DEFAULT_SORT_VALUE) }).OrderBy(l => l.SortOrder).ToList();
            _lmlogger.DebugFormat("Found {0} conflictedFeatures", conflictedFeatures == null ? "NULL" : conflictedFeatures.Count.ToString());

            FeatureResolver featureResolver = new FeatureResolver(_lmlogger, _customerName);
            // Every denial the resolver yields is appended to the shared denial list.
            foreach (var newDenial in featureResolver.Resolve(licInUse, seriesActions, conflictedFeatures, _licensesInDB))
            {
                _newDenials.Add(newDenial);
            }

            return seriesActions;
        }

        /// <summary>
        ///false denials order is already sorted. Just assing
        /// </summary>
        /// <param name="licensPoolsOfFalseDenials">The licenses in DB sorted only by one false denial</param>
        /// <param name="seriesActions">actions of the series; its false denials are assumed to be already sorted</param>
        private void ResolveFalseDenials(IList<License> licensPoolsOfFalseDenials, IList<OrderedLogAction> seriesActions)
        {
            // The i-th DENIED action of the series is paired with the i-th pool in the given
            // order. Example: pools A, B and three DENIED actions give A and B for the first two,
            // and the third is only logged.
            int counter = 0;
            IList<OrderedLogAction> falseDenialList = seriesActions.Where(a => a.LogAction.ActionType == LogAction.DENIED).ToList();
            _lmlogger.DebugFormat("Found " + (licensPoolsOfFalseDenials == null ? "NULL" : licensPoolsOfFalseDenials.Count.ToString()) + " " +
                $"license Pools for {seriesActions.Count} actions. ({falseDenialList.Count} false denials) ");
            foreach (var falseDenial in falseDenialList)
            {
                // Denials beyond the number of pools, or all of them when the pool list is null,
                // produce no CompletionDenial.
                if (licensPoolsOfFalseDenials != null && counter < licensPoolsOfFalseDenials.Count)
                {
                    CompletionDenial denial = new CompletionDenial(falseDenial.LogAction, DenialStatus.FalseDenial, licensPoolsOfFalseDenials[counter]);
                    _newDenials.Add(denial);
                }
                else
                {
                    _lmlogger.WarnFormat("Count of licenses is smaller than count of false denials. Ignoring false denials number:{0}", counter);
                }

                counter++;
            }

        }

        /// <summary>
        /// An OUT sets the start time and an IN sets the end time, each stamped with the current
        /// UTC time as its log update. Any other action type changes nothing and returns false.
        /// </summary>
        private bool UpdateUsageWithAction(LicenseInUseHS licInUse, OrderedLogAction action, FeatureVendorKey key)
        {
            bool matched = false;
            if (action.LogAction.ActionType == LogAction.OUT)
            {
                licInUse.StartTime = action.LogAction.ActionTimeUtc;
                licInUse.LogUpdateTimeStart = DateTime.UtcNow;
                // Requires CompleteWithLogActions to have created this key's list first; otherwise
                // the indexer throws.
                _matchedActions[key].Add(action);
                matched = true;
            }
            else if (action.LogAction.ActionType == LogAction.IN)
            {
                licInUse.EndTime = action.LogAction.ActionTimeUtc;
                licInUse.LogUpdateTimeEnd = DateTime.UtcNow;
                _matchedActions[key].Add(action);
                matched = true;
            }

            return matched;
        }
    }
}
