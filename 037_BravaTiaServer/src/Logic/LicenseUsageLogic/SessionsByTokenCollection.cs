/*
 * Groups sessions into end-ordered collections keyed by the session's NumOfLicenses value. Add
 * creates a group on first use. Remove looks up the group by the same key and does nothing when it
 * is missing. RemoveFinished prunes each group and drops the groups left empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
	/// <summary>
	/// store sessions sorted in descending order by end time grouped by token
	/// </summary>
	internal sealed class SessionsByTokenCollection : IEnumerable<OrderedSessionsCollection>
	{
		private readonly IDictionary<int, OrderedSessionsCollection> GroupedByToken;

		public SessionsByTokenCollection(IEnumerable<SessionTyped> sessions = null)
		{
			GroupedByToken = new Dictionary<int, OrderedSessionsCollection>();
			if (sessions != null)
			{
				foreach (var sessionTyped in sessions)
				{
					Add(sessionTyped);
				}
			}
		}

		public int Count
		{
			// Sums the group sizes, recomputed on each read.
			get { return GroupedByToken.Sum(item => item.Value.Count); }
		}

		/// <summary>
		/// Remove sessions with undefined expired start time (ClientTime) and due to max session limit
		/// </summary>
		/// <param name="currentTime">Current time</param>
		public void RemoveFinished(DateTime currentTime)
		{
			// Empty keys are gathered first because removing from the dictionary while enumerating
			// it throws.
			List<int> removedTokens = new List<int>();
			foreach (var sessions in GroupedByToken)
			{
				var tokenSessions = sessions.Value;
				tokenSessions.RemoveFinished(currentTime);
				if (tokenSessions.Count == 0)
				{
					removedTokens.Add(sessions.Key);
				}
			}
			foreach (int token in removedTokens)
			{
				GroupedByToken.Remove(token);
			}
		}

		public void Remove(SessionTyped sessionTyped, DateTime? oldStart = null)
		{
			if (sessionTyped == null)
			{
				throw new ArgumentNullException("sessionTyped");
			}
			// Uses the same key as Add, so the session is found only if its NumOfLicenses is
			// unchanged since it was added.
			int key = sessionTyped.Session.NumOfLicenses;
			OrderedSessionsCollection value;
			if (GroupedByToken.TryGetValue(key, out value))
			{
				// A group emptied here stays in the dictionary until RemoveFinished runs.
				value.Remove(sessionTyped, oldStart);
			}
		}

		public void Add(SessionTyped sessionTyped)
		{
			if (sessionTyped == null)
			{
				throw new ArgumentNullException("sessionTyped");
			}
			int key = sessionTyped.Session.NumOfLicenses;
			OrderedSessionsCollection value;
			if (!GroupedByToken.TryGetValue(key, out value))
			{
				value = OrderedSessionsCollection.CreateSortedByEnd();
				GroupedByToken.Add(key, value);
			}
			value.Add(sessionTyped);
		}

		/// <summary>
		/// Yields groups in the dictionary's own order, which is not sorted by key.
		/// </summary>
		public IEnumerator<OrderedSessionsCollection> GetEnumerator()
		{
			return GroupedByToken.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
