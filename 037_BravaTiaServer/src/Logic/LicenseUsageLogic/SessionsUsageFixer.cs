/*
 * Brings recorded license sessions within usage limits and returns a score for the changes made.
 * Each public entry point first trims invalid sessions. It then walks the session states produced
 * by an enumerator. For each state it first moves session start or end edges to cut the overhead,
 * then queues sessions for rejection or trimming while any overhead is left. One score calculator
 * is shared by the trimming, the shifting and the rejection, and queued rejections are applied
 * only after every state has been processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{

    /// <summary>
    /// Holds only a logger and a static comparer, so one instance can run any number of fixes in
    /// sequence.
    /// </summary>
    internal sealed class SessionsUsageFixer
    {
        /// <summary>
        /// The optional log is wrapped in a UsageLogger that every step uses for debug output and
        /// for timing each public call.
        /// </summary>
        public SessionsUsageFixer(log4net.ILog log = null)
        {
            Logger = new UsageLogger(log);
        }

        private UsageLogger Logger { get; }

        /// <summary>
        /// The comparer keeps no state, so one shared instance serves every HashSet built in
        /// CutSessionsEdges.
        /// </summary>
        private static readonly EdgeShiftEqualityComparer ShiftComparer = new EdgeShiftEqualityComparer();

        /// <summary>
        /// A proposed move of one session edge to NewEdge; ShiftEnd true targets the end and false
        /// targets the start.
        /// </summary>
        private sealed class EdgeShift
        {
            public EdgeShift(SessionTyped session, DateTime newEdge, bool shiftEnd)
            {
                if (session == null) { throw new ArgumentNullException(nameof(session)); }

                Session = session;
                NewEdge = newEdge;
                ShiftEnd = shiftEnd;
            }

            public SessionTyped Session { get; }

            public DateTime NewEdge { get; }

            public bool ShiftEnd { get; }

            /// <summary>
            /// Shifts are produced lazily and checked only when reached, after earlier shifts may
            /// already have changed the session, so the check uses the session's current edges.
            /// </summary>
            public bool IsActual()
            {
                return ShiftEnd ? Session.CanSetEndAs(NewEdge) : Session.CanSetStartAs(NewEdge);
            }
        }

        /// <summary>
        /// Two shifts match when they target the same session object and the same edge, whatever
        /// their NewEdge, so a set built on this keeps only the first accepted shift per session
        /// edge.
        /// </summary>
        private sealed class EdgeShiftEqualityComparer : IEqualityComparer<EdgeShift>
        {
            public bool Equals(EdgeShift x, EdgeShift y)
            {
                return ReferenceEquals(x.Session, y.Session) && x.ShiftEnd == y.ShiftEnd;
            }

            public int GetHashCode(EdgeShift obj)
            {
                return obj.Session.GetHashCode() ^ obj.ShiftEnd.GetHashCode();
            }
        }

        /// <summary>
        /// Counts overhead by number of usages and builds per-period states from the quantities as
        /// totals.
        /// </summary>
        public int FixSessionsByTotals(Sessions sessions, UsageLimitCollection quantities, DateTime? start = null)
        {
            if (sessions == null) { throw new ArgumentNullException(nameof(sessions)); }
            if (quantities == null) { throw new ArgumentNullException(nameof(quantities)); }

            using (Logger.CreateTimeLogger(nameof(FixSessionsByTotals)))
            {
                var usagesCalculator = UsagesCalculator.ByNumberOfUsages();

                var scoreCalculator = new FixUsagesScoreCalculator(sessions, usagesCalculator);
                // Invalid sessions are trimmed and applied before the enumerator is created, and
                // the trims are recorded in the same score calculator that gives the returned
                // score.
                TrimInvalidSessions(sessions, scoreCalculator);

                using (var enumerator = new SessionsStateByTotalsEnumerator(sessions, quantities, start, Logger))
                {
                    Logger.Debug(sessions.ToLogString());
                    Logger.Debug(quantities.ToLogString("Quantities"));

                    return FixInternal(sessions, enumerator, scoreCalculator, usagesCalculator);
                }
            }
        }

        /// <summary>
        /// Same flow as FixSessionsByTotals, except that each session counts once toward overhead
        /// (ByNumberOfSessions) rather than by its usages.
        /// </summary>
        public int FixSessionsByDup(Sessions sessions, UsageLimitCollection quantities, DateTime? start = null)
        {
            if (sessions == null) { throw new ArgumentNullException(nameof(sessions)); }
            if (quantities == null) { throw new ArgumentNullException(nameof(quantities)); }

            using (Logger.CreateTimeLogger(nameof(FixSessionsByDup)))
            {
                var usagesCalculator = UsagesCalculator.ByNumberOfSessions();

                var scoreCalculator = new FixUsagesScoreCalculator(sessions, usagesCalculator);
                TrimInvalidSessions(sessions, scoreCalculator);

                using (var enumerator = new SessionsStateByTotalsEnumerator(sessions, quantities, start, Logger))
                {
                    Logger.Debug(sessions.ToLogString());
                    Logger.Debug(quantities.ToLogString("Quantities"));

                    return FixInternal(sessions, enumerator, scoreCalculator, usagesCalculator);
                }
            }
        }

        /// <summary>
        /// Counts by number of usages like the totals variant, but builds the states from
        /// statistics through the levels enumerator.
        /// </summary>
        public int FixSessionsByLevels(Sessions sessions, UsageLimitCollection statistics, DateTime? start = null)
        {
            if (sessions == null) { throw new ArgumentNullException(nameof(sessions)); }
            if (statistics == null) { throw new ArgumentNullException(nameof(statistics)); }

            using (Logger.CreateTimeLogger(nameof(FixSessionsByLevels)))
            {
                var usagesCalculator = UsagesCalculator.ByNumberOfUsages();

                var scoreCalculator = new FixUsagesScoreCalculator(sessions, usagesCalculator);
                TrimInvalidSessions(sessions, scoreCalculator);

                using (var enumerator = new SessionsStateByLevelsEnumerator(sessions, statistics, start, Logger))
                {
                    Logger.Debug(sessions.ToLogString());
                    Logger.Debug(statistics.ToLogString("Statistics"));

                    return FixInternal(sessions, enumerator, scoreCalculator, usagesCalculator);
                }
            }
        }

        /// <summary>
        /// For each state, edges are cut before rejection, so rejection only handles the overhead
        /// that shifts could not remove. A single rejector gathers sessions across all states and
        /// applies them once after the loop, and the score is read only after that.
        /// </summary>
        private int FixInternal(Sessions sessions, SessionStateEnumerator enumerator, FixUsagesScoreCalculator scoreCalculator, UsagesCalculator usagesCalculator)
        {
            if (sessions == null) { throw new ArgumentNullException(nameof(sessions)); }
            if (enumerator == null) { throw new ArgumentNullException(nameof(enumerator)); }
            if (scoreCalculator == null) { throw new ArgumentNullException(nameof(scoreCalculator)); }
            if (usagesCalculator == null) { throw new ArgumentNullException(nameof(usagesCalculator)); }

            var rejector = new SessionRejector(sessions, scoreCalculator, Logger);
            while (enumerator.MoveNext())
            {
                var state = enumerator.Current;
                CutSessionsEdges(state, scoreCalculator, usagesCalculator);
                RejectSessions(state, rejector, usagesCalculator);
            }

            rejector.ApplyChanges();

            var score = scoreCalculator.Score();
            Logger.Debug("Score {0}", score);

            return score;
        }

        /// <summary>
        /// Returns at once when overhead is below 1. Otherwise it pulls shifts lazily and applies
        /// them one by one. Each applied shift is counted as removing that session's usages from
        /// the overhead. Example: with overhead 2 and sessions of 1 usage each, two shifts bring it
        /// to 0 and the loop stops without producing further shifts.
        /// </summary>
        private void CutSessionsEdges(SessionsState state, FixUsagesScoreCalculator scoreCalculator, UsagesCalculator usagesCalculator)
        {
            if (state == null) { throw new ArgumentNullException(nameof(state)); }
            if (scoreCalculator == null) { throw new ArgumentNullException(nameof(scoreCalculator)); }
            if (usagesCalculator == null) { throw new ArgumentNullException(nameof(usagesCalculator)); }

            var sessions = state.Sessions;

            var overhead = usagesCalculator.Overhead(state);
            if (overhead < 1) { return; }

            Logger.Debug("Applying edges shifts is started. Overhead {0}", overhead);

            var shifted = new HashSet<EdgeShift>(ShiftComparer);
            // IsActual is checked before adding to the set, so a shift that is not possible does
            // not block a later shift of the same session edge.
            var actualShifts = GetEdgesShifts(state, sessions).Where(item => item.IsActual()).Where(item => shifted.Add(item));

            var shifts = 0;
            foreach (var shift in actualShifts)
            {
                ApplyEdgeShift(shift, state, scoreCalculator);

                overhead -= usagesCalculator.Usages(shift.Session);
                shifts++;

                if (overhead < 1)
                {
                    Logger.Debug("Applying edges shifts is finished. Shifts applied: {0}", shifts);
                    return;
                }
            }
        }

        /// <summary>
        /// Rejectable sessions are taken first, in the order SessionRate gives for the remaining
        /// overhead. Each is removed from the state at its end and queued for rejection. Only if
        /// overhead is still positive are non-rejectable sessions queued for trimming in the same
        /// way.
        /// </summary>
        private void RejectSessions(SessionsState state, SessionRejector rejector, UsagesCalculator usagesCalculator)
        {
            if (state == null) { throw new ArgumentNullException(nameof(state)); }
            if (rejector == null) { throw new ArgumentNullException(nameof(rejector)); }
            if (usagesCalculator == null) { throw new ArgumentNullException(nameof(usagesCalculator)); }
            var sessions = state.Sessions;
            var range = state.UsageLimit;

            var overhead = usagesCalculator.Overhead(state);
            if (overhead <= 0) { return; }

            Logger.Debug("Sessions rejecting is started. Overhead {0}", overhead);

            var sessionsToReject = SessionRate.OrderByRate(sessions.Where(item => item.CanReject), range, usagesCalculator, overhead);
            foreach (var session in sessionsToReject)
            {
                state.Remove(session, session.End);
                rejector.AddForReject(session);

                // New sessions whose historic source is LicenseOutput are logged at Warn when
                // queued; all others are logged at Debug.
                var logLevel = session.Type == SessionType.New && session.Session.CreationSource == Enums.HistoricSessionCreationSource.LicenseOutput ? log4net.Core.Level.Warn : log4net.Core.Level.Debug;
                Logger.Write(logLevel, "Session [{0}] is added to remove list", session);

                overhead -= usagesCalculator.Usages(session);
            }

            // If nothing to remove we must trim sessions
            if (overhead > 0)
            {
                var sessionsToTrim = SessionRate.OrderByRate(sessions.Where(item => !item.CanReject), range, usagesCalculator, overhead);
                foreach (var session in sessionsToTrim)
                {
                    state.Remove(session, session.End);
                    rejector.AddForTrim(session);

                    Logger.Warn("Session [{0}] is added to trim list", session);

                    overhead -= usagesCalculator.Usages(session);
                }
            }

            Logger.Debug("Session rejecting is finished.");
        }

        /// <summary>
        /// Yields three groups of candidates in a fixed order. First comes one shift per session
        /// near the state time. Next, each session's start is moved to another session's end inside
        /// the limit range. Last, starts are moved to the range's upper bound.
        /// </summary>
        private IEnumerable<EdgeShift> GetEdgesShifts(SessionsState state, OrderedSessionsCollection sessions)
        {
            if (state == null) { throw new ArgumentNullException(nameof(state)); }
            if (sessions == null) { throw new ArgumentNullException(nameof(sessions)); }

            // The snapshot is taken on first enumeration, so applying shifts between yields does
            // not change the list being walked.
            var copy = sessions.ToList();
            var nextTime = state.Time.AddSeconds(1);

            Logger.Debug("Getting 'TrimmByEdge' shifts");
            // Start moves to one second after the state time only when RunByQuantEdges allows it
            // and the start is no farther from the state time than the end. Otherwise the end
            // moves to the state time, and a missing end counts as DateTime.MaxValue. Example: at
            // 10:00:00 with start 09:59:58 (2000 ms) and end 10:00:05 (5000 ms), 2000 > 5000 is
            // false, so the start moves to 10:00:01. An end chosen this way may still fail
            // IsActual when only the start could be set.
            var trimByEdgeShifts = copy
                .Select(item => new { item, canSetStart = state.RunByQuantEdges && item.CanSetStartAs(nextTime) })
                .Where(a => a.item.CanSetEndAs(state.Time) || a.canSetStart)
                .Select(a => new { a.item, a.canSetStart, diff = Math.Abs((state.Time - (a.item.End ?? DateTime.MaxValue)).TotalMilliseconds) })
                .Select(a => new { a.item, a.canSetStart, a.diff, diffStart = a.canSetStart ? Math.Abs((state.Time - a.item.Start).TotalMilliseconds) : double.MaxValue })
                .Select(a => new { a.item, shiftEnd = !a.canSetStart || a.diffStart > a.diff })
                .Select(a => new { target = a.item, shiftTime = a.shiftEnd ? state.Time : nextTime, shiftEnd = a.shiftEnd })
                .Select(a => new EdgeShift(a.target, a.shiftTime, a.shiftEnd));
            foreach (var shift in trimByEdgeShifts)
            {
                yield return shift;
            }

            Logger.Debug("Getting 'ShiftStart' shifts");
            // Every other session in the snapshot gets a start shift to each end that lies inside
            // the limit range, and these are paired in snapshot order.
            var shiftStartShifts = copy
                .Where(second => second.End.HasValue && state.UsageLimit.Range.Include(second.End.Value))
                .SelectMany(second => copy, (second, first) => new { second, first })
                .Where(a => ReferenceEquals(a.first, a.second) == false && a.first.CanSetStartAs(a.second.End.Value))
                .Select(a => new EdgeShift(a.first, a.second.End.Value, false));
            foreach (var shift in shiftStartShifts)
            {
                yield return shift;
            }

            if (state.UsageLimit.Range.To.HasValue)
            {
                // Take from next periods
                Logger.Debug("Getting 'ShiftStartToQuantEnd' shifts");
                var quantEnd = state.UsageLimit.Range.To.Value;
                // Math.Max keeps the count at zero for an empty snapshot, so Enumerable.Range
                // never receives a negative count.
                var shiftStartToQuantEndShifts = Enumerable.Range(1, Math.Max(copy.Count - 1, 0)) // skip first
                    .Select(baseIdx => new { idx = baseIdx, count = copy.Count - baseIdx })
                    .Select(a => new { a, item = copy[a.idx] })
                    .Where(a => a.item.CanSetStartAs(quantEnd))
                    .Select((a) => new EdgeShift(a.item, quantEnd, false));
                foreach (var shift in shiftStartToQuantEndShifts)
                {
                    yield return shift;
                }
            }
        }

        /// <summary>
        /// The previous edge is read before it is overwritten, so the state can update its counts
        /// using the old value. Each applied shift is then recorded in the score calculator.
        /// </summary>
        private void ApplyEdgeShift(EdgeShift edgeShift, SessionsState state, FixUsagesScoreCalculator scoreCalculator)
        {
            if (edgeShift == null) { throw new ArgumentNullException(nameof(edgeShift)); }
            if (state == null) { throw new ArgumentNullException(nameof(state)); }
            if (scoreCalculator == null) { throw new ArgumentNullException(nameof(scoreCalculator)); }

            if (edgeShift.ShiftEnd)
            {
                Logger.Debug("Shift end time for: {0}.", edgeShift.Session);
                var end = edgeShift.Session.End;
                edgeShift.Session.SetEnd(edgeShift.NewEdge);
                state.ApplyEndChagnes(edgeShift.Session, end);
            }
            else
            {
                Logger.Debug("Shift start time for: {0}.", edgeShift.Session);
                var start = edgeShift.Session.Start;
                edgeShift.Session.SetStart(edgeShift.NewEdge);
                state.ApplyStartChagnes(edgeShift.Session, start);
            }

            scoreCalculator.AddShift(edgeShift.Session);

            Logger.Debug("Shift result: {0}", edgeShift.Session);
        }

        /// <summary>
        /// Uses its own rejector and applies it at once, so invalid sessions are trimmed before any
        /// state is enumerated rather than queued with later rejections.
        /// </summary>
        private void TrimInvalidSessions(Sessions sessions, FixUsagesScoreCalculator scoreCalculator)
        {
            if (sessions == null) { throw new ArgumentNullException(nameof(sessions)); }
            if (scoreCalculator == null) { throw new ArgumentNullException(nameof(scoreCalculator)); }

            var rejector = new SessionRejector(sessions, scoreCalculator, Logger);

            var invalidSessions = sessions.AsTyped().Where(item => item.IsInvalid);
            rejector.AddForTrim(invalidSessions);
            rejector.ApplyChanges();
        }
    }
}
