/*
 * Turns a set of sessions into a time-ordered stream of SessionsState snapshots, stepping through
 * session starts and usage-limit periods. The abstract base filters and sorts the sessions, keeps
 * the Index cursor into them, and in MoveNext hides states whose time is before Start. Subclasses
 * supply the initial state and the actual stepping. The by-levels variant jumps from one usage
 * limit to the next and adds every session open at its start. The by-totals variant steps session
 * by session and changes limit when a session falls outside the current one. When a session's
 * start changes during enumeration, UpdateOrderKey must be called to keep the order and the cursor
 * consistent.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Class for enumerating all points (both session starts and ends as points) into SessionsState
    /// </summary>
    internal abstract class SessionStateEnumerator :
           IEnumerator<SessionsState>
    {
		/// <summary>
		/// Initializes a new instance of the <see cref="SessionStateEnumerator"/> class.
		/// </summary>
		/// <param name="sessions">The sessions.</param>
		/// <param name="usages">The usages.</param>
		/// <param name="start">The start.</param>
		/// <param name="logger">The logger.</param>
		/// <exception cref="System.ArgumentNullException">
		/// sessions
		/// or
		/// usages
		/// or
		/// logger
		/// </exception>
		protected SessionStateEnumerator(Sessions sessions, UsageLimitCollection usages, DateTime? start, UsageLogger logger)
        {
            if (sessions == null)
                throw new ArgumentNullException("sessions");
            if (usages == null)
                throw new ArgumentNullException("usages");
            if (logger == null)
                throw new ArgumentNullException("logger");

            Usages = usages;
            var items = sessions.AsTyped();
            if (start.HasValue)
            {
                // Sessions with no end are kept, while sessions ending at or before start are
                // dropped, e.g. start 10:00 drops a session ending exactly at 10:00.
                items = items.Where(item => {
                     if(item.End.HasValue && start.HasValue)
                         return item.End.GetValueOrDefault() > start.GetValueOrDefault();
                     return true;
             });
            }

                   
            // The sessions count is passed along with the filtered sequence, so it may exceed the
            // number of items that survived the filter.
            Items = OrderedSessionsCollection.CreateSortedByStart(items, sessions.Count);
            Start = start;
            Logger = logger;
            // Reset calls the abstract CreateState, so the subclass state is built while the base
            // constructor is still running.
            Reset();
        }

        public SessionsState Current { get; private set; }
        protected int Index { get; set; }
        protected OrderedSessionsCollection Items { get; }
        protected UsageLimitCollection Usages { get; }
        protected DateTime? Start { get; }
        private UsageLogger Logger { get; }
        
        /// <summary>
        /// Moves a session to its new sorted position after its start changed, so later steps see
        /// it in the right order.
        /// </summary>
        public void UpdateOrderKey(SessionTyped sessionTyped, DateTime oldStart)
        {
            if (sessionTyped == null)
                throw new ArgumentNullException("sessionTyped");
            if (sessionTyped.Start == oldStart)
                return;
            // A miss is only logged; the session is still added, so the collection may then hold
            // it twice.
            if (!Items.Remove(sessionTyped, oldStart))
            {
                var messge = string.Format("Session {0} with oldStart {1} was not found in sessions collection", sessionTyped, oldStart);
                Logger.Warn(messge); 
            }
            Items.Add(sessionTyped);
            if (Index >= 0 && Index < Items.Count)
            {
                // When the start moved later, Index is pulled back by one; when it moved earlier,
                // Index is left as is.
                Index = oldStart < sessionTyped.Start ? Index - 1 : Index;
            }
        }


        /// <summary>
        /// Index -1 means no session has been consumed yet; both subclasses treat it as the
        /// starting position.
        /// </summary>
        public void Reset()
        {
            Current = CreateState();
            Index = -1;
        }

        public bool MoveNext()
        {
            DateTime? start = Start;
            while (MoveNextInternal())
			{
				start = Start;
				// With Start 10:00, a point at 09:30 is logged and skipped, while a point at
				// exactly 10:00 is returned.
				if (start.HasValue && start.GetValueOrDefault() > Current.Time)
				{
					Logger.Debug("Skiping point {0}", Current.Time);
				}
                start = Start;
                if (!(start.HasValue && start.GetValueOrDefault() > Current.Time))
                {
                    return true;
                }
            }
            
            return false;
        }
        /// <summary>
        /// Advances Current by one point and returns false when no point is left; MoveNext filters
        /// its results against Start.
        /// </summary>
        protected abstract bool MoveNextInternal();
        protected abstract SessionsState CreateState();


        object IEnumerator.Current
        {
            get { return Current; }
        }

        void IDisposable.Dispose()
        {
            // Only drops the reference to the state; nothing else is released.
            Current = null;
        }
    }

    /// <summary>
    /// Represents <see cref="SessionsState"/> enumerator with levels of usages time borders 
    /// </summary>
    [DebuggerDisplay("{Index} of {Items.Count}")]
    internal sealed class SessionsStateByLevelsEnumerator :
            SessionStateEnumerator
    {
        /// <summary>Initializes a new instance of the <see cref="T:BravaTia.Server.Logic.LicenseUsageLogic.SessionsStateByLevelsEnumerator" /> class.</summary>
        /// <param name="sessions">The sessions.</param>
        /// <param name="usages">The usages.</param>
        /// <param name="start">The start.</param>
        /// <param name="logger">The logger.</param>
        public SessionsStateByLevelsEnumerator(Sessions sessions, UsageLimitCollection usages, DateTime? start, UsageLogger logger)
            : base(sessions, usages, start, logger)
        {
        }

        /// <summary>Creates the state.</summary>
        /// <returns>New object of <see cref="T:BravaTia.Server.Logic.LicenseUsageLogic.SessionsState" /></returns>
        protected override SessionsState CreateState()
        {
            return SessionsState.Create(this, true);
        }

        /// <summary>Moves to next state</summary>
        /// <returns>
        /// returns true if next <see cref="T:BravaTia.Server.Logic.LicenseUsageLogic.SessionsState" /> exists
        /// </returns>
        protected override bool MoveNextInternal()
        {
            // With no sessions there are no points at all, not even bare usage-limit steps.
            if (Items.Count == 0)
                return false;

            Index++;
            if (Index < Items.Count)
            {
                SessionTyped session = Items[Index];

                // On the first call Current.UsageLimit is null, so the first limit starting at or
                // after this session's start is chosen; later calls take the limit that begins
                // where the current one ends.
                var nextQuant = NextQuant(session.Start, Current.UsageLimit);
                if (nextQuant == null)
                    return false;
                RunToQuantStart(nextQuant);
                Current.AddNextQuant(nextQuant);

                return true;
            }
            // All sessions are consumed, so only the limits that follow remain to be stepped
            // through.
            var next = NextQuant(Current.Time, Current.UsageLimit);
            if (next != null)
                Current.AddNextQuant(next);
            // Stepping stops when there is no further limit or no session is still active in the
            // state.
            return next != null && Current.Sessions.Count > 0;

        }


        private UsageLimit NextQuant(DateTime start, UsageLimit current = null)
        {
            if (current == null)
                return Usages.FirstOrDefault(q => start <= q.Range.From);
            // An open-ended current limit has no successor, which ends the level sequence.
            return current.Range.To.HasValue ? Usages.GetUsage(current.Range.To.Value) : null;
        }

        private void RunToQuantStart(UsageLimit usageLimit)
        {
            if (usageLimit == null)
                throw new ArgumentNullException("usageLimit");

            // Starting at Index, takes every session that began by the limit's start and is still
            // open then. E.g. Index 3, items 3 and 4 start before From, item 5 after: 3 and 4 are
            // added, the loop breaks at 5, and Index ends at 4.
            DateTime start = usageLimit.Range.From;
            do
            {
                var session = Items[Index];
                if (session.Start > start)
                    break;
                if (!session.End.HasValue || session.End.GetValueOrDefault() > start)
                    Current.AddNext(session);
            } while (++Index < Items.Count);
            // The loop leaves Index one past the last session examined; stepping back makes the
            // next Index++ revisit the session that stopped the loop.
            Index--;
        }
    }

    /// <summary>
    /// Represents <see cref="SessionsState"/> enumerator with decreasing of usages count for sessions
    /// </summary>
	[DebuggerDisplay("{Index} of {Items.Count}")]
    internal sealed class SessionsStateByTotalsEnumerator :
        SessionStateEnumerator
    {
		public SessionsStateByTotalsEnumerator(Sessions sessions, UsageLimitCollection usages, DateTime? start, UsageLogger logger)
            : base(sessions, usages, start, logger)
        {
        }

        protected override SessionsState CreateState()
        {
           return SessionsState.Create(this, false);
        }

        protected override bool MoveNextInternal()
        {
            // A null limit after a first step means no limit matched that session, so the
            // first-step logic runs again on the next session.
            if (Index == -1 || Current.UsageLimit == null)
            {
                return MoveNextFirst();
            }

            if (Index < Items.Count - 1)
            {
                var nextIndex = Index + 1;
                SessionTyped next = Items[nextIndex];
                // Only a session inside the current limit's range consumes an item; otherwise the
                // limit changes and Index stays, so the same session is tried again on the next
                // call.
                if(Current.UsageLimit.Range.Include(next.Start))
                {
                    Current.AddNext(next);
                    Index = nextIndex;
                }
				else 
				{
					UsageLimit nextQuant = Usages.GetUsage(next.Start);
                    Current.AddNextQuant(nextQuant);
                }

                return true;
            }

            return MoveByQuants();
        }


        private bool MoveByQuants()
        {
            // Once all sessions are consumed, stepping continues limit by limit only while
            // sessions remain and the current limit has an end.
            DateTime? stop = Current.UsageLimit.Range.To;
            if (!stop.HasValue || Current.Sessions.Count==0)
                return false;
            UsageLimit nextQuant = Usages.GetUsage(stop.Value);
            Current.AddNextQuant(nextQuant);
            return true;
        }

        private bool MoveNextFirst()
        {
            if (++Index >= Items.Count)
                return false;

            SessionTyped next = Items[Index];
            
            // For a session that starts before Start, a missing limit yields null instead of going
            // through GetUsage; with Start null the comparison is false, so GetUsage is used.
            var nextQuant = Start > next.Start
                ? Usages.GetUsageOrNull(next.Start)
                : Usages.GetUsage(next.Start);
            // The limit is switched only when a different one was found; the session is added in
            // every case.
            if (nextQuant != null && nextQuant != Current.UsageLimit)
            {
                Current.AddNextQuant(nextQuant);
            }
            Current.AddNext(next);
            return true;
        }
    }
}
