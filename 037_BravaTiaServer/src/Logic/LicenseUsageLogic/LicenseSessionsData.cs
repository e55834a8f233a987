/*
 * Gathers, for one pass over license usage, five sets of license-in-use sessions (candidate close,
 * existing open, updated, new and closed) together with the denial log actions, and derives the
 * earliest session start and the licenses touched. The constructor stores the given sets as they
 * are. It starts each denial list empty and replaces it with the matching list from the action map
 * when that list is non-null. GetErliestDate and GetChangedLicenseIDs only read the sets, so
 * callers must fill them before calling either one.
 */
using System;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using LogActionType = BravaTia.Shared.Public.Enums.LogActionType;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class LicenseSessionsData
    {
        public HashSet<LicenseInUseHS> CandidateCloseSessions;
        public HashSet<LicenseInUseHS> ExistingOpenSessionsDetected;
        public HashSet<LicenseInUseHS> UpdatedSessionsDetected;
        public HashSet<LicenseInUseHS> NewSessionsDetected;
        public HashSet<LicenseInUseHS> ClosedSessionsDetected;
        public List<CompletionDenial> NewDenials;
        public IList<ILogAction> DenialForResolving;
        public IList<ILogAction> DirectDenial;


        /// <summary>
        /// When allActions is non-null it must hold both the Denial and the DirectDenial keys,
        /// since the dictionary indexer throws on a missing key; a null value under a key leaves
        /// the empty list in place.
        /// </summary>
        public LicenseSessionsData(HashSet<LicenseInUseHS> candidateCloseSessions, HashSet<LicenseInUseHS> existingOpenSessionsDetected,
            HashSet<LicenseInUseHS> updatedSessionsDetected, HashSet<LicenseInUseHS> newSessionsDetected, HashSet<LicenseInUseHS> closedSessionsDetected, Dictionary<LogActionType, IList<ILogAction>> allActions)
        {
            CandidateCloseSessions = candidateCloseSessions;
            ExistingOpenSessionsDetected = existingOpenSessionsDetected;
            UpdatedSessionsDetected = updatedSessionsDetected;
            NewSessionsDetected = newSessionsDetected;
            ClosedSessionsDetected = closedSessionsDetected;
            NewDenials = new List<CompletionDenial>();
            DenialForResolving = new List<ILogAction>();
            DirectDenial = new List<ILogAction>();
            if (allActions != null)
            {
                if (allActions[LogActionType.Denial] != null)
                {
                    DenialForResolving = allActions[LogActionType.Denial];
                }
                if (allActions[LogActionType.DirectDenial] != null)
                {
                    DirectDenial = allActions[LogActionType.DirectDenial];
                }
            }
        }

        /// <summary>
        /// Starts from prevExecutionTime and lowers it to the earliest StartTime in any of the five
        /// sets; e.g. a previous run at 10:00 and a new session starting at 09:30 give 09:30, while
        /// if every start is after 10:00 the result stays 10:00.
        /// </summary>
        public DateTime GetErliestDate(DateTime prevExecutionTime)
        {
            DateTime erliestDate = prevExecutionTime;
            erliestDate = UpdateErliestDate(erliestDate, CandidateCloseSessions);
            erliestDate = UpdateErliestDate(erliestDate, ExistingOpenSessionsDetected);
            erliestDate = UpdateErliestDate(erliestDate, UpdatedSessionsDetected);
            erliestDate = UpdateErliestDate(erliestDate, NewSessionsDetected);
            erliestDate = UpdateErliestDate(erliestDate, ClosedSessionsDetected);

            return erliestDate;
        }

        /// <summary>
        /// Leaves out ExistingOpenSessionsDetected, so a license whose only sessions are unchanged
        /// open ones is not reported, and each ID appears once. Unlike the date scan, all four sets
        /// used here must be non-null, as Concat throws on null.
        /// </summary>
        public ICollection<int> GetChangedLicenseIDs()
        {
            return CandidateCloseSessions.Concat(UpdatedSessionsDetected)
                    .Concat(NewSessionsDetected)
                    .Concat(ClosedSessionsDetected).Select(item => item.ParentLicense.ID).Distinct().ToList();
        }

        private DateTime UpdateErliestDate(DateTime minDate, HashSet<LicenseInUseHS> set)
        {
            if (set != null && set.Count > 0)
            {
                // A null or empty set is skipped; on a tie the incoming minDate is kept.
                minDate = minDate <= set.Select(s => s.StartTime).Min() ? minDate : set.Select(s => s.StartTime).Min();
            }
            return minDate;
        }
    }
}
