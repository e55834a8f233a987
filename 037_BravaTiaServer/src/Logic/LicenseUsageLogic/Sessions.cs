/*
 * Holds the usage lists of one run, one list per SessionType, and exposes them by type, as
 * type/list pairs, or flattened into SessionTyped values. The lists are stored as passed in, so
 * removals through the indexer, as SessionRejector does, change the caller's lists. Enumeration
 * and AsTyped follow the fixed order New, Updated, ExistingOpen, Closed, CandidateClose, Historic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
	[DebuggerDisplay("Count {Count}")]
	internal sealed class Sessions : IEnumerable<KeyValuePair<SessionType, IList<IUsage>>>
	{
		public Sessions(
			IList<IUsage> newSessions, IList<IUsage> updatedSessions, IList<IUsage> existingOpenSessions, 
			IList<IUsage> closedSessions, IList<IUsage> candidateCloseSessions, IList<IUsage> historicSessions)
		{
			if (newSessions == null)
			{
				throw new ArgumentNullException("newSessions");
			}
			if (updatedSessions == null)
			{
				throw new ArgumentNullException("updatedSessions");
			}
			if (existingOpenSessions == null)
			{
				throw new ArgumentNullException("existingOpenSessions");
			}
			if (closedSessions == null)
			{
				throw new ArgumentNullException("closedSessions");
			}
			if (candidateCloseSessions == null)
			{
				throw new ArgumentNullException("candidateCloseSessions");
			}
			if (historicSessions == null)
			{
				throw new ArgumentNullException("historicSessions");
			}
			New = newSessions;
			Updated = updatedSessions;
			ExistingOpen = existingOpenSessions;
			Closed = closedSessions;
			CandidateClose = candidateCloseSessions;
			Historic = historicSessions;
		}

		public IList<IUsage> New { get; }
		public IList<IUsage> Closed { get; }
		public IList<IUsage> CandidateClose { get; }
		public IList<IUsage> ExistingOpen { get; }
		public IList<IUsage> Updated { get; }
		public IList<IUsage> Historic { get; }

		public int Count
		{
			// Returns the total across all six lists, computed on each read.
			get { return New.Count + Closed.Count + CandidateClose.Count + ExistingOpen.Count + Updated.Count + Historic.Count; }
		}

		/// <summary>
		/// Returns the live list for the type; a value outside the six known types throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public IList<IUsage> this[SessionType type]
		{
			get
			{
				switch (type)
				{
					case SessionType.New:
						return New;
					case SessionType.Updated:
						return Updated;
					case SessionType.ExistingOpen:
						return ExistingOpen;
					case SessionType.Closed:
						return Closed;
					case SessionType.CandidateClose:
						return CandidateClose;
					case SessionType.Historic:
						return Historic;
					default:
						throw new ArgumentOutOfRangeException("type", type, "Unknown type of session");
				}
			}
		}

		/// <summary>
		/// Lazy: each usage is tagged with the type of the list it came from, and the lists are
		/// read as they stand when enumerated.
		/// </summary>
		public IEnumerable<SessionTyped> AsTyped()
		{
			return from source in this
				from item in source.Value
				select item.AsTyped(source.Key);
		}

		/// <summary>
		/// The iterator yields the six lists in a fixed order, which sets the output order of
		/// AsTyped.
		/// </summary>
		public IEnumerator<KeyValuePair<SessionType, IList<IUsage>>> GetEnumerator()
		{
			yield return Pair.Create(SessionType.New, New);
			yield return Pair.Create(SessionType.Updated, Updated);
			yield return Pair.Create(SessionType.ExistingOpen, ExistingOpen);
			yield return Pair.Create(SessionType.Closed, Closed);
			yield return Pair.Create(SessionType.CandidateClose, CandidateClose);
			yield return Pair.Create(SessionType.Historic, Historic);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
