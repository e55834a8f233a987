/*
 * Tracks a current time and the sessions active at it, kept in an end-ordered collection. Time is
 * advanced by AddNextQuant, which jumps to a quant's start, and by AddNext, which adds a session
 * and jumps to its start. Each move drops finished sessions, except in AddNext when
 * RunByQuantEdges is set. The Apply*Changes methods keep the collection consistent after a
 * session's start or end is edited.
 */
using System;
using System.Diagnostics;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
	/// <summary>
	/// Represents current state (current time and list of active sessions)
	/// </summary>
	[DebuggerDisplay("Time {Time}, Sessions {Sessions.Count}")]
	internal sealed class SessionsState
	{
		public static SessionsState Create(SessionStateEnumerator enumerator, bool runByQuantEdges = false)
		{
			if (enumerator == null)
			{
				throw new ArgumentNullException("enumerator");
			}
			// The enumerator's UpdateOrderKey becomes the callback run on every start change.
			return new SessionsState(enumerator.UpdateOrderKey, runByQuantEdges);
		}
		private SessionsState(Action<SessionTyped, DateTime> onOrderValueChanged = null, bool runByQuantEdges = false)
		{
			SessionsInternal = OrderedSessionsCollection.CreateSortedByEnd();
			OnOrderValueChanged = onOrderValueChanged;
			RunByQuantEdges = runByQuantEdges;
		}

		public bool RunByQuantEdges { get; }
		public OrderedSessionsCollection Sessions
		{
			get { return SessionsInternal; }
		}
		public DateTime Time { get; private set; }

		public UsageLimit UsageLimit { get; private set; }

		private OrderedSessionsCollection SessionsInternal { get; }
		private Action<SessionTyped, DateTime> OnOrderValueChanged { get; }

		/// <summary>
		/// Set next quant interval as the next state time
		/// </summary>
		/// <param name="usageLimit">Quant interval representation</param>
		public void AddNextQuant(UsageLimit usageLimit)
		{
			if (usageLimit == null)
			{
				throw new ArgumentNullException("usageLimit");
			}
			// The order check is skipped for the first quant, when no limit has been set yet.
			if (UsageLimit != null && Time > usageLimit.Range.From)
			{
				throw new ArgumentException(string.Format("Current state time [{0}] is greater then start of the quant {1}", Time, usageLimit));
			}
			Time = usageLimit.Range.From;
			UsageLimit = usageLimit;

			RemoveFinished();
		}

		/// <summary>
		/// Add session into state
		/// </summary>
		/// <param name="sessionTyped">Session to add</param>
		public void AddNext(SessionTyped sessionTyped)
		{
			if (sessionTyped == null)
			{
				throw new ArgumentNullException("sessionTyped");
			}
			// The check applies only while sessions are held, so with an empty collection an
			// earlier start is accepted and Time moves back to it.
			if (Sessions.Count > 0 && Time > sessionTyped.Start)
			{
				throw new ArgumentException(string.Format("Current state time [{0}] is greater than a start time of an added session [{1}]", Time, sessionTyped.Start));
			}
			AddNextInternal(sessionTyped);
			Time = sessionTyped.Start;

			// With RunByQuantEdges set, finished sessions are dropped only when the next quant is
			// added.
			if (!RunByQuantEdges)
			{
				RemoveFinished();
			}
		}

		public void ApplyStartChagnes(SessionTyped sessionTyped, DateTime oldStart)
		{
			// A start moved past the current time means the session is not active yet. Its end is
			// unchanged, so the current end serves as the lookup key.
			if (sessionTyped.Start > Time)
			{
				Remove(sessionTyped, sessionTyped.End);
			}
			// Runs for every start change, whether or not the session was removed.
			OnOrderValueChanged(sessionTyped, oldStart);
		}

		public void ApplyEndChagnes(SessionTyped sessionTyped, DateTime? oldEnd)
		{
			if (sessionTyped == null)
			{
				throw new ArgumentNullException("sessionTyped");
			}
			// A null end compares as false, so open sessions stay. The old end is passed as the
			// key for finding the session in the end-ordered collection.
			if (sessionTyped.End <= Time)
			{
				Remove(sessionTyped, oldEnd);
			}
		}

		public void Remove(SessionTyped sessionTyped, DateTime? oldEnd)
		{
			if (sessionTyped == null)
			{
				throw new ArgumentNullException("sessionTyped");
			}
			SessionsInternal.Remove(sessionTyped, oldEnd);
		}

		private void AddNextInternal(SessionTyped sessionTyped)
		{
			SessionsInternal.Add(sessionTyped);
		}

		private void RemoveFinished()
		{
			SessionsInternal.RemoveFinished(Time);
		}
	}
}
