/*
 * Collects sessions to remove from a Sessions set and removes them in one pass. A session queued
 * for rejection must allow rejection. A session queued for trimming must either not allow
 * rejection or be invalid. Each queued session is reported to the score calculator immediately.
 * ApplyChanges then removes rejected sessions before trimmed ones from the per-type lists, grouped
 * by session type, and logs the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
	/// <summary>
	/// Reject sessions from log
	/// </summary>
	internal sealed class SessionRejector
	{
		public SessionRejector(Sessions sessions, FixUsagesScoreCalculator scoreCalculator, UsageLogger logger)
		{
			if (sessions == null)
			{
				throw new ArgumentNullException("sessions");
			}
			if (scoreCalculator == null)
			{
				throw new ArgumentNullException("scoreCalculator");
			}
			if (logger == null)
			{
				throw new ArgumentNullException("logger");
			}
			Sessions = sessions;
			ScoreCalculator = scoreCalculator;
			SessionsForRejecting = new List<SessionTyped>();
			SessionsForTrimming = new List<SessionTyped>();
			Logger = logger;
		}
		private Sessions Sessions { get; }
		private FixUsagesScoreCalculator ScoreCalculator { get; }
		private IList<SessionTyped> SessionsForRejecting { get; }
		private IList<SessionTyped> SessionsForTrimming { get; }
		private UsageLogger Logger { get; }

		public void AddForReject(SessionTyped session)
		{
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}
			if (!session.CanReject)
			{
				throw new ArgumentException(string.Format("session {0} with type {1} cannot be rejected", session.Session.ID, session.Type));
			}
			SessionsForRejecting.Add(session);
			// The score calculator learns of the reject as soon as it is queued, before
			// ApplyChanges removes anything.
			ScoreCalculator.AddReject(session);
		}

		public void AddForTrim(IEnumerable<SessionTyped> sessions)
		{
			if (sessions == null)
			{
				throw new ArgumentNullException("sessions");
			}
			foreach (SessionTyped session in sessions)
			{
				AddForTrim(session);
			}
		}

		public void AddForTrim(SessionTyped session)
		{
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}
			if (session.CanReject && !session.IsInvalid)
			{
				throw new ArgumentException(string.Format("An attempt trimming session {0} with type {1} that can be rejected", session.Session.ID, session.Type));
			}
			SessionsForTrimming.Add(session);
			ScoreCalculator.AddTrim(session);
		}

		public void ApplyChanges()
		{
			Apply(SessionsForRejecting, "Rejecting");
			Apply(SessionsForTrimming, "Trimming");
		}

		private void Apply(ICollection<SessionTyped> sessionTypedList, string actionName)
		{
			if (sessionTypedList.Count == 0)
			{
				return;
			}
			string operationName = actionName + " sessions";
			// The scope from CreateTimeLogger spans the removal of every group and is disposed
			// when the block ends.
			using (Logger.CreateTimeLogger(operationName))
			{
				// Groups the underlying sessions by their type, so each group is removed from its
				// own list.
				var groupedByType = from item in sessionTypedList
					group item.Session by item.Type into pair
					select pair;
				
				Logger.Debug("{0}:", actionName);
				foreach (var group in groupedByType)
				{
					int rejectsCount = RejectSessions(group, group.Key);
					Logger.Debug("{0} {1} sessions", rejectsCount, group.Key);
				}
			}
		}

		private int RejectSessions(IEnumerable<IUsage> sessions, SessionType type)
		{
			if (sessions == null)
			{
				throw new ArgumentNullException("sessions");
			}
			var comparer = new UsageComparer();
			//split chche rejects by sessions	
			var counters = sessions.GroupBy(item => item, comparer).ToDictionary(item => item.Key, item => item.Count(), comparer);
			int rejectsToRequired = counters.Values.Sum();
			var sessionsByType = Sessions[type];
			// Walks the type's list once, removing matches until every requested count is used up;
			// i steps back after RemoveAt so the shifted next entry is not skipped.
			for (int i = 0; i < sessionsByType.Count && counters.Count > 0; i++)
			{
				IUsage currentSession = sessionsByType[i];
				int count;
				if (counters.TryGetValue(currentSession, out count) && count > 0)
				{
					sessionsByType.RemoveAt(i);
					if (count > 1)
					{
						counters[currentSession] = count - 1;
					}
					else
					{
						counters.Remove(currentSession);
					}
					i--;
				}
			}
			// Returns how many were actually removed. Two queued copies of a session present once
			// in the list leave a count of 1, so the result is 1.
			return rejectsToRequired - counters.Values.Sum();
		}
	}
}
