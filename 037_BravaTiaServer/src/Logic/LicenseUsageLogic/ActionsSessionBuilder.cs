using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Licenses.FeatureResolver;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// create ActionsUsageSession of actions
    /// </summary>
    public class ActionsSessionBuilder
    {
        private ILog _lmlogger;
        private readonly string _customerName;
        private LicenseServer _configServer;

        public ActionsSessionBuilder(ILog lmlogger, string customerName, LicenseServer configServer)
        {
            _lmlogger = lmlogger;
            _customerName = customerName;
            _configServer = configServer;
        }

        /// <summary>
        /// build sessions from log actions
        /// session are pairs of IN and OUT of a specific workstation/user.
        /// </summary>
        /// <param name="key">a dupgroup key to know how to build the dupgroup</param>
        /// <param name="actionsForNewSessions">actions to build sessions from</param>
        /// <param name="potentialLicenses">the licenses that can match the build sessions</param>
        /// <returns>sessions built from dupgroup</returns>
        internal List<LicenseInUseHS> BuildNewSessions(ActionGroupByKey key, IList<OrderedLogAction> actionsForNewSessions, IList<License> potentialLicenses)
        {
            List<LicenseInUseHS> sessions = new List<LicenseInUseHS>();

            foreach (var group in actionsForNewSessions.GroupBy(a => new ActionSessionKey(a)))
            {
                var session = BuildDistinctSessions(group, key.DupGroup == FLEXlmDupGroup.GroupByNone);
                var resolvedSessionsByDupGroup = ResolveSessions(session, group, actionsForNewSessions, potentialLicenses);

                if (resolvedSessionsByDupGroup != null && resolvedSessionsByDupGroup.Count > 0)
                {
                    sessions.AddRange(resolvedSessionsByDupGroup);
                }
            }

            return sessions;
        }

        /// <summary>
        /// Returns an empty list when the multipool check fails, so none of these sessions are
        /// added.
        /// </summary>
        private List<LicenseInUseHS> ResolveSessions(Dictionary<OrderedLogAction, ActionsUsageSession> newSessions, IGrouping<ActionSessionKey, OrderedLogAction> group, IList<OrderedLogAction> actions, IList<License> potentialLicenses)
        {
            var resolvedSessionsByDupGroup = new List<LicenseInUseHS>();

            // user privacy mode
            string settingUserPrivacyMode = CustomerMapper.Map[_customerName].Config.Get("user_privacy_mode");
            // Privacy mode is on only for the text "true", ignoring case and surrounding spaces. A
            // missing setting means off.
            bool isUserPrivacyMode = settingUserPrivacyMode != null && settingUserPrivacyMode.Trim().ToLower() == "true";

            // When using multipools, there's an BravaTia and multiple vendor-specific licenses
            // The dashboard should show the allocation also for the BravaTia licenses and not only the vendor license
            if (AbstractLicenseFinder.CheckMultipoolValidity(potentialLicenses, _customerName))
            {
                foreach (var orderedLogActionKey in newSessions.Keys)
                {
                    var actionSession = newSessions[orderedLogActionKey];

                    var sessionByDupGroup = new LicenseInUseHS();
                    sessionByDupGroup.Init(actionSession);

                    // by default the parentLicense is the first, if there are more than one, it will be changed in
                    // the future for the right one, or the would be marked as inaccurMatch
                    // sessionByDupGroup is in status updated in init no matter the parent license
                    // so in that case that there is more than one parent license
                    // it will be saved, in order that manually user can handle it
                    sessionByDupGroup.ParentLicense = potentialLicenses[0];

                    // '0' marks the feature as uncertain whenever more than one license could own
                    // the session.
                    sessionByDupGroup.FeatureIsAccurate = potentialLicenses.Count > 1 ? '0' : '1';
                    sessionByDupGroup.CandidateFeatures = LicenseInUseHS.GetPotentialListStr(potentialLicenses);
                    sessionByDupGroup.SetPotentialLicenses(sessionByDupGroup.CandidateFeatures);
                    sessionByDupGroup.ValidateBeforeClose(isUserPrivacyMode);

                    if (potentialLicenses.Count > 1)
                    {
                        // get the actions of the seriesno of the orderedLogActionKey
                        IList<OrderedLogAction> actionsBySeriesno = new List<OrderedLogAction>();

                        // User can release licenses under multiple executions (for example FLEXlm with concurrent licenses)
                        if (!string.IsNullOrEmpty(orderedLogActionKey.LogAction.SeriesNo))
                        {
                            actionsBySeriesno = actions.Where(a => a.LogAction.SeriesNo == orderedLogActionKey.LogAction.SeriesNo).ToList();
                        }
                        else
                        {
                            actionsBySeriesno.Add(orderedLogActionKey);
                        }

                        FeatureResolver fr = new FeatureResolver(_lmlogger, _customerName);

                        // Candidates go to the resolver ordered by SortOrder. A missing SortOrder
                        // takes the repository default.
                        fr.Resolve(sessionByDupGroup, actionsBySeriesno,
                                    potentialLicenses.Select(pl => new Licenses.FeatureResolver.ConflictedFeature() { ID = pl.ID, LicenseType = pl.LicenseType, Name = pl.Name, SortOrder = pl.SortOrder ?? LicenseRepository.DEFAULT_SORT_VALUE })
                                                    .OrderBy(l => l.SortOrder).ToList(), potentialLicenses);
                    }


                    resolvedSessionsByDupGroup.Add(sessionByDupGroup);
                }
            }
            else
            {
                _lmlogger.WarnFormat("No BravaTia license for multiple pool, not adding new sessions from log actions that require resolving. feature:{0}", potentialLicenses.Count > 0 ? potentialLicenses[0].Name : "null");
            }
            return resolvedSessionsByDupGroup;
        }

        /// <summary>
        /// build sessions from an log actions, bulild from IN/OUT pairs.
        /// the stack it to build session of IN action that are multiplue by keeping IN with no OUT in the stakc
        /// </summary>
        /// <param name="group">all the groupd actions</param>
        /// <param name="returnAll">if true than return all IN/OUT pairs.</param>
        /// <returns></returns>
        private Dictionary<OrderedLogAction, ActionsUsageSession> BuildDistinctSessions(IGrouping<ActionSessionKey, OrderedLogAction> group, bool returnAll)
        {
            var distinctSessions = new Dictionary<OrderedLogAction, ActionsUsageSession>();

            var inStack = new Stack<ActionsUsageSession>();
            Dictionary<OrderedLogAction, ActionsUsageSession> dupListSessions = null;
            List<Dictionary<OrderedLogAction, ActionsUsageSession>> listByDup = new List<Dictionary<OrderedLogAction, ActionsUsageSession>>();

            foreach (var orderedAction in group.OrderByDescending(a => a.Id))
            {
                if (orderedAction.LogAction.ActionType.Equals(LogAction.IN))
                {
                    // start dupgroup
                    if (inStack.Count == 0)
                    {
                        dupListSessions = new Dictionary<OrderedLogAction, ActionsUsageSession>();
                        listByDup.Add(dupListSessions);
                    }
                    inStack.Push(new ActionsUsageSession(group.Key, orderedAction.LogAction.UserName,
                                                orderedAction.LogAction.WorkstationName, orderedAction.LogAction.ActionTimeUtc,
                                                orderedAction.LogAction.ActionTimeUtc, orderedAction.LogAction.NumOfLicenses));
                }
                else if (orderedAction.LogAction.ActionType.Equals(LogAction.OUT))
                {
                    if (inStack.Count > 0)
                    {
                        var actionSession = inStack.Pop();
                        actionSession.StartTime = orderedAction.LogAction.ActionTimeUtc;

                        // Milliseconds are dropped before comparing, so pairs within the same
                        // second still count. For example, OUT at 10:00:00.900 and IN at
                        // 10:00:00.100 are kept.
                        if (actionSession.EndTime.AddMilliseconds(-actionSession.EndTime.Millisecond) >=
                            actionSession.StartTime.AddMilliseconds(-actionSession.StartTime.Millisecond))
                        {
                            dupListSessions.Add(orderedAction, actionSession);
                        }
                    }
                    else
                    {
                        _lmlogger.DebugFormat("OUT without IN. feature: {0}, user: {1}, workstation: {2} that occurred in: {3} ",
                           orderedAction.LogAction.FeatureName, orderedAction.LogAction.UserName, orderedAction.LogAction.WorkstationName, orderedAction.LogAction.ActionTimeUtc);
                    }
                }
            }

            foreach (var dupSessions in listByDup)
            {
                if (dupSessions.Count > 0)
                {
                    // Otherwise only the entry enumerated last in each run is kept. That is the
                    // last pair added while walking backwards.
                    if (returnAll)
                    {
                        foreach (var entry in dupSessions)
                        {
                            distinctSessions.Add(entry.Key, entry.Value);
                        }
                    }
                    else
                    {
                        distinctSessions.Add(dupSessions.Last().Key, dupSessions.Last().Value);
                    }
                }
            }

            return distinctSessions;
        }
    }
}
