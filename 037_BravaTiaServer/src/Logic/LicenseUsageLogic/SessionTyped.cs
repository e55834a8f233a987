/*
 * Wraps one IUsage record with a SessionType and decides once, in the constructor, whether its
 * start and end may be edited, by storing a setter delegate or null for each. The Can* members
 * read those delegates. SetStart and SetEnd check them and only let the interval shrink. End falls
 * back from EndTime to EndTimeCandidate, and Intersects compares two wrapped sessions as half-open
 * ranges with a missing end treated as open.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using System;
    using System.Diagnostics;
    using BravaTia.Server.DAL.Domain;
    using BravaTia.Server.Enums;

    [DebuggerDisplay("{Type}")]
    internal sealed class SessionTyped
    {
        #region Fields

        /// <summary>
        /// Null means the start is read-only; chosen from the type and CreationSource at
        /// construction and never recomputed.
        /// </summary>
        private readonly Action<DateTime> SetStartInternal;
        private readonly Action<DateTime?> SetEndInternal;

        #endregion

        #region .ctor

        public SessionTyped(IUsage session, SessionType type)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            Session = session;
            Type = type;

            SetStartInternal = GetStartEditor(type, session);
            SetEndInternal = GetEndEditor(type, session);
        }

        #endregion

        #region Properties

        public IUsage Session { get; }
        public SessionType Type { get; }

        #endregion

        #region Computed properties

        public bool CanEditStart => SetStartInternal != null;
        public bool CanEditEnd => SetEndInternal != null;

        /// <summary>
        /// Checks only editability and that end is strictly after Start; the rule that end may not
        /// exceed the current End is enforced separately in SetEnd.
        /// </summary>
        public bool CanSetEndAs(DateTime end)
        {
            return (CanEditEnd) && (Start < end);
        }

        /// <summary>
        /// An open session (End null) accepts any start; otherwise start must be strictly earlier
        /// than End.
        /// </summary>
        public bool CanSetStartAs(DateTime start)
        {
            return CanEditStart &&
                    ((End == null) ||
                     (start < End));
        }

        public bool IsEditable => CanEditStart || CanEditEnd;

        /// <summary>
        /// With End null the lifted comparison yields false, so open sessions are never invalid.
        /// </summary>
        public bool IsInvalid => Start > End;

        /// <summary>
        /// Same condition under which GetStartEditor hands out a start setter.
        /// </summary>
        public bool CanReject =>
            (Type == SessionType.New) &&
            ((Session.CreationSource == HistoricSessionCreationSource.LogFile) ||
             (Session.CreationSource == HistoricSessionCreationSource.LicenseOutput));

        public DateTime Start => Session.StartTime;

        public DateTime? End => Session.EndTime ?? Session.EndTimeCandidate;

        public int Usage => Session.NumOfLicenses;

        #endregion

        #region Methods

        public void SetEnd(DateTime end)
        {
            if (!CanEditEnd)
            {
                throw new InvalidOperationException($"can't edit end time for session of type {Type}");
            }

            // The end may only move earlier: with End at 10:00, 09:30 passes and 10:30 throws; an
            // open session accepts any value. Start is not checked here.
            if ((End != null) && (end > End))
            {
                var message = $"New value for End [{end}] is greater than current [{End}]";
                throw new ArgumentOutOfRangeException(nameof(end), end, message);
            }

            // Writes EndTime or EndTimeCandidate, depending on the delegate GetEndEditor chose.
            SetEndInternal(end);
        }

        public void SetStart(DateTime start)
        {
            if (!CanEditStart)
            {
                throw new InvalidOperationException($"can't edit start time for session of type {Type}");
            }

            // The start may only move later: with Start at 08:00, 08:15 passes and 07:45 throws;
            // End is not checked here.
            if (start < Start)
            {
                var message = $"New value for Start [{start}] is less than current [{Start}]";
                throw new ArgumentOutOfRangeException(nameof(start), start, message);
            }

            SetStartInternal(start);
        }


        /// <summary>
        /// Sessions overlap when either one's start lies in the other's [Start, End) range. A
        /// 08:00-10:00 and B 10:00-12:00 only touch: 10:00 is not before A's end and 08:00 is
        /// before B's start, so the result is false.
        /// </summary>
        public bool Intersects(SessionTyped other)
        {
            bool Include(DateTime point, SessionTyped session)
            {
                if (session.Start <= point)
                {
                    return (session.End == null) || (session.End > point);
                }
                else
                {
                    return false;
                }
            }

            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            return Include(other.Start, this) || Include(Start, other);
        }

        private static Action<DateTime> GetStartEditor(SessionType type, IUsage session)
        {
            if (session is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // Only New sessions created from LogFile or LicenseOutput get an editable start.
            if (type == SessionType.New)
            {
                switch (session.CreationSource)
                {
                    case HistoricSessionCreationSource.LogFile:
                    case HistoricSessionCreationSource.LicenseOutput:
                        return (time) => session.StartTime = time;
                }
            }

            return null;
        }

        private static Action<DateTime?> GetEndEditor(SessionType type, IUsage session)
        {
            if (session is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // The guarded New case must come first: New sessions not from LogFile get no editor,
            // while LogFile ones fall through to the EndTime setter shared with Closed.
            // CandidateClose edits only the candidate end.
            switch (type)
            {
                case SessionType.New when session.CreationSource != HistoricSessionCreationSource.LogFile:
                    return null;
                case SessionType.New:
                case SessionType.Closed:
                    return (time) => session.EndTime = time;
                case SessionType.CandidateClose:
                    return (time) => session.EndTimeCandidate = time;
                default:
                    return null;
            }
        }

        #endregion

        public override string ToString()
        {
            var range = DateTimeRange.ToString(Start, End);
            return $"{Type} [{range}] | Source: {Session.CreationSource} | Usages: {Session.NumOfLicenses} | ID: {Session.ID}";
        }
    }
}
