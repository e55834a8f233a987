using System;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// One state a session can be in; states are undone by calling Remove in the reverse order of
    /// the transitions.
    /// </summary>
    internal interface ISessionState
    {
        DateTime Time { get; }
        UsageLimit UsageLimit { get; }

        /// <summary>
        /// Removes a session from a specific state. should be called in reverse order transition
        /// </summary>
        /// <param name="sessionTyped"></param>
        /// <param name="oldStart"></param>
        void Remove(SessionTyped sessionTyped, DateTime? oldStart = null);

        /// <summary>
        /// Applies a previously removed start date change from a specific state
        /// </summary>
        /// <param name="sessionTyped"></param>
        /// <param name="oldStart"></param>
        void ApplyStartChagnes(SessionTyped sessionTyped, DateTime oldStart);

        /// <summary>
        /// Applies a previously removed end date change from a specific state
        /// </summary>
        /// <param name="sessionTyped"></param>
        /// <param name="oldEnd"></param>
        void ApplyEndChagnes(SessionTyped sessionTyped, DateTime? oldEnd);

        OrderedSessionsCollection Sessions { get; }
    }

    /// <summary>
    /// Starts at 1, so a default zero value is no defined session type.
    /// </summary>
    enum SessionType
    {
        /// <summary>
        /// New session start.
        /// </summary>
        New = 1,

        /// <summary>
        /// Session with modified start of end time
        /// </summary>
        Updated,

        /// <summary>
        /// Open at validation start
        /// </summary>
        ExistingOpen,

        /// <summary>
        /// Closed at validation start
        /// </summary>
        Closed,

        /// <summary>
        /// Open at validation, closed based on heartbeat missing, can still be reopened
        /// </summary>
        CandidateClose,

        /// <summary>
        /// Old closed sessions
        /// </summary>
        Historic
    }
}
