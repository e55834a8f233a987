/*
 * Ranks candidate sessions for a usage quant and returns the best-ranked ones whose usages cover a
 * given overhead. OrderByRate wraps each session in a Rating, and four passes add points to it: a
 * flat bonus by creation source, dense ranks by the distance of the session edges from the quant
 * start, dense ranks by session length, and a greedy pick by usage size. The sum of the four
 * scores orders the sessions, and the calculator's usage counts decide how many of them are taken.
 * The length and edge passes share ApplyRateByIndex to turn a sorted key list into ranks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
	internal static class SessionRate
	{
		public static IEnumerable<SessionTyped> OrderByRate(IEnumerable<SessionTyped> sessions, UsageLimit quant, UsagesCalculator usagesCalculator, int overhead)
		{
			if (sessions == null)
			{
				throw new ArgumentNullException("sessions");
			}
			if (quant == null)
			{
				throw new ArgumentNullException("quant");
			}
			if (usagesCalculator == null)
			{
				throw new ArgumentNullException("usagesCalculator");
			}
			// Ratings are built into a list once, so every scoring pass changes the same objects.
			var list = (from item in sessions
				select new Rating(item)).ToList<Rating>();
			ApplyRateBySource(list);
			ApplyRateByEdges(list, quant.Range.From);
			ApplyRateByLength(list, quant.Range.From);
			// The usage pass runs last because it breaks ties between equal usages by the Result
			// built up by the earlier passes.
			ApplyRateByUsage(list, usagesCalculator, overhead);

			var orderedSessions = (from item in list
				orderby item.Result descending
				select item.SessionTyped);

			int rest = overhead;
			// A session is taken while the overhead left before it is still positive, so the last
			// one taken may overshoot. Overhead 5 with usages 3, 3, 2 takes the first two (rest 5,
			// then 2, then -1) and stops at the third. The result is lazy, and rest changes only
			// as it is enumerated.
			return orderedSessions.TakeWhile(session =>
			{
				bool result = rest > 0;
				int sessionUsages = usagesCalculator.Usages(session);
				rest -= sessionUsages;
				return result;
			});
		}

		private static void ApplyRateByUsage(ICollection<Rating> ratings, UsagesCalculator usagesCalculator, int overhead)
		{
			if (ratings == null)
			{
				throw new ArgumentNullException("ratings");
			}
			if (usagesCalculator == null)
			{
				throw new ArgumentNullException("usagesCalculator");
			}
			// Nothing is scored when there is no overhead, when all sessions together fit within
			// it, or when every session has the same usage.
			if (overhead < 1 || ratings.Sum(item => usagesCalculator.Usages(item.SessionTyped)) <= overhead ||
				AllAreEqual(ratings, item => usagesCalculator.Usages(item.SessionTyped)))
			{
				return;
			}
			// Sorted ascending by usage, with ties ordered by the score so far, so the binary
			// search below can find the usage that covers what is left.
			var pairs = (from item in ratings
				let usage = usagesCalculator.Usages(item.SessionTyped)
				orderby usage, item.Result
				select Pair.Create(usage, item)).ToArray();

			int rest = overhead;
			int length = pairs.Length;
			int rate = pairs.Length;
			do
			{
				// Only keys are compared, so the probe can carry a null rating. The search covers
				// just the first length entries, which are those not yet excluded.
				int search = Array.BinarySearch(pairs, 0, length, Pair.Create(rest, (Rating)null), RateComparer);
				int index = search >= 0 ? search : ~search;
				Rating rating;

				// When rest exceeds every remaining usage, the largest is taken. Otherwise the
				// entry at or just above rest is taken, stepping back one when the entry before it
				// equals rest, and everything from the pick upward is excluded. For example,
				// usages 1, 2, 4 with overhead 5 pick 4 (score 3, rest 1), then 1 (score 2, rest
				// 0).
				if (index == length || index > 0 && pairs[index - 1].Key == rest)
				{
					rating = pairs[index - 1].Value;
					length = index - 1;
				}
				else
				{
					rating = pairs[index].Value;
					length = index;
				}
				// Earlier picks get higher scores, counting down from the number of ratings.
				rating.ByUsage = rate--;
				rest -= usagesCalculator.Usages(rating.SessionTyped);
			} while (length > 0 && rest > 0);
		}

		private static void ApplyRateByEdges(ICollection<Rating> ratings, DateTime point)
		{
			if (ratings == null)
			{
				throw new ArgumentNullException("ratings");
			}
			//sort by point distance desc
			var pairs = (from item in ratings
				let distance = DistanceToProblematicPoint(item.SessionTyped, point)
				orderby distance descending
				select Pair.Create(distance, item)).ToArray();

			// The largest distance gets rank 0, so sessions whose nearest edge lies earliest
			// relative to the point get the highest rank.
			ApplyRateByIndex(pairs, (item, value) => item.ByEdges = value);
		}

		private static void ApplyRateBySource(ICollection<Rating> ratings)
		{
			if (ratings == null)
			{
				throw new ArgumentNullException("ratings");
			}
			var ratingsCount = ratings.Count;
			// Every session not created as LicenseOutput gets a bonus equal to the number of
			// ratings.
			foreach (var rating in ratings.Where(item => item.SessionTyped.Session.CreationSource != Server.Enums.HistoricSessionCreationSource.LicenseOutput))
			{
				rating.BySource += ratingsCount;
			}
		}

		private static void ApplyRateByLength(IEnumerable<Rating> ratings, DateTime point)
		{
			// Start minus end is the negated length, and open sessions end at the point, so
			// ascending order puts the longest first. Lengths of 10 and 2 minutes give keys
			// -600000 and -120000 and ranks 0 and 1, so shorter sessions score higher.
			var pairs = (from item in ratings
				let due = (item.SessionTyped.Start - (item.SessionTyped.End ?? point)).TotalMilliseconds
				orderby due
				select Pair.Create(due, item)).ToArray();

			ApplyRateByIndex(pairs, (item, value) => item.ByLength = value);
		}

		private static void ApplyRateByIndex(IEnumerable<KeyValuePair<double, Rating>> items, Action<Rating, int> apply)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}
			if (apply == null)
			{
				throw new ArgumentNullException("apply");
			}
			// The key starts as null, so the first item always advances index and gets 0; keys 5,
			// 5, 3 give ranks 0, 0, 1.
			double? prevDistance = null;
			int index = 0;
			foreach (var pair in items)
			{
				// Equal consecutive keys share the first item's score. Later items with the
				// same key do not advance the index, so scores are dense ranks.
				if (prevDistance != pair.Key)
				{
					index++;
				}
				apply(pair.Value, index - 1);
				prevDistance = pair.Key;
			}
		}

		/// <summary>
		/// Returns the signed seconds from the point to the earlier session edge, and an open
		/// session uses only its start. A start 30 s before the point and an end 20 s after it give
		/// -30.
		/// </summary>
		private static double DistanceToProblematicPoint(SessionTyped session, DateTime point)
		{
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}
			var startDistance = (session.Start - point).TotalSeconds;
			var endDistance = session.End.HasValue ? (session.End.Value - point).TotalSeconds : double.MaxValue;
			return Math.Min(startDistance, endDistance);
		}

		/// <summary>
		/// Returns true for empty or single-element input, and false at the first value unequal to
		/// the first one.
		/// </summary>
		private static bool AllAreEqual<T, TProperty>(
			IEnumerable<T> items, Func<T, TProperty> selector, IEqualityComparer<TProperty> comparer = null)
		{
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}
			if (selector == null)
			{
				throw new ArgumentNullException("selector");
			}
			var equalityComparer = comparer ?? EqualityComparer<TProperty>.Default;
			TProperty prevProperty = default(TProperty);
			bool firstProcessed = true;
			foreach (var item in items.Select(selector))
			{
				if (firstProcessed)
				{
					prevProperty = item;
					firstProcessed = false;
				}
				else if (!equalityComparer.Equals(prevProperty, item))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Holds the per-session score parts, each starting at zero; Result is their sum and drives
		/// the final ordering.
		/// </summary>
		private sealed class Rating
		{
			public Rating(SessionTyped typed)
			{
				if (typed == null)
				{
					throw new ArgumentNullException("typed");
				}
				SessionTyped = typed;
			}

			public SessionTyped SessionTyped { get; }
			public int ByUsage { get; set; }
			public int BySource { get; set; }
			public int ByLength { get; set; }
			public int ByEdges { get; set; }
			public int Result
			{
				get
				{
					return ByUsage + BySource + ByLength + ByEdges;
				}
			}
		}
		/// <summary>
		/// Compares keys only, matching the usage order of the pairs array.
		/// </summary>
		private sealed class UsageRateComparer : IComparer<KeyValuePair<int, Rating>>
		{
			public int Compare(KeyValuePair<int, Rating> x, KeyValuePair<int, Rating> y)
			{
				return x.Key.CompareTo(y.Key);
			}
		}
		private static readonly UsageRateComparer RateComparer = new UsageRateComparer();
	}
}
