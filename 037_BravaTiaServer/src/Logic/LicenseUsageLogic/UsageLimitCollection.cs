using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Collection of <see cref="UsageLimit"/> sorted by <see cref="DateTimeRange.From"/>.
    /// </summary>
    [DebuggerDisplay("{Count} items")]
    internal sealed class UsageLimitCollection : IEnumerable<UsageLimit>
    {
        /// <summary>
        /// Create new instance based on a collection of <paramref name="usages"/> .
        /// </summary>
        /// <param name="usages">Usage history items sorted by <see cref="DateTimeRange.From"/></param>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException", Justification = "To is not null here")]
        public UsageLimitCollection(IEnumerable<UsageLimit> usages, bool infinityRange = false)
        {
            if (usages == null)
            {
                throw new ArgumentNullException("usages");
            }

            // Input is re-sorted here, so callers need not pre-sort despite the parameter doc; the
            // overlap check below relies on this order.
            IOrderedEnumerable<UsageLimit> sortedUsages = usages.OrderBy(item => item.Range.From);

            var orderedUsages = new List<UsageLimit>();

            UsageLimit previousUsage = null;
            foreach (UsageLimit usage in sortedUsages)
            {
                if (previousUsage != null)
                {
                    DateTimeRange previousMachineUsageRange = previousUsage.Range;
                    // An open-ended previous range overlaps anything after it; a bounded one
                    // overlaps only if it ends after the next one starts. Touching ranges (To ==
                    // From) are allowed.
                    if (!previousMachineUsageRange.IsRightInfinity &&
                        (previousMachineUsageRange.To > usage.Range.From))
                    {
                        string format = string.Format(
                            "Incorrect usages collection. Usages {0} and {1} have range intersection",
                            previousUsage,
                            usage);
                        throw new ArgumentOutOfRangeException("usage", usage, format);
                    }

                    // Gaps are filled with a zero-limit range so the result stays contiguous, e.g.
                    // [1:00,2:00) then [3:00,4:00) gets [2:00,3:00) with limit 0 between them. To
                    // has a value here because an open-ended previous range would have thrown
                    // above.
                    if (previousMachineUsageRange.To < usage.Range.From)
                    {
                        var emptyUsage = new UsageLimit(
                            new DateTimeRange(previousMachineUsageRange.To.Value, usage.Range.From),
                            0);

                        orderedUsages.Add(emptyUsage);
                    }
                }

                orderedUsages.Add(usage);
                previousUsage = usage;
            }

            if (infinityRange)
            {
                ApplyInfinity(orderedUsages);
            }

            this.Usages = new System.Collections.ObjectModel.ReadOnlyCollection<UsageLimit>(orderedUsages);
        }

        /// <summary>
        /// Create new instance based on a collection of <paramref name="usages"/> .
        /// </summary>
        /// <param name="usages">Usage history items sorted by <see cref="DateTimeRange.From"/></param>
        public UsageLimitCollection(IEnumerable<DateTimeUsageLimit> usages, bool infinityRange = false)
        {
            if (usages == null)
            {
                throw new ArgumentNullException("usages");
            }

            // usages sorted by DateTimeUsageLimit.Time
            List<DateTimeUsageLimit> sortedUsages = usages.OrderBy(item => item.Time).ToList();

            // join usages into another collections, see DateTimeUsageLimit for details
            var concreteUsages = new List<UsageLimit>();
            // Each point runs until the next point's Time, e.g. times 1:00, 3:00, 5:00 give
            // [1:00,3:00), [3:00,5:00) and [5:00,open). Only the last item is open-ended, so the
            // ranges are gap-free by construction.
            for (int index = 0, count = sortedUsages.Count; index < count; index++)
            {
                DateTimeUsageLimit current = sortedUsages[index];

                DateTime from = current.Time;
                // Two items with the same Time produce a zero-length range for the first one.
                DateTime? to = (index < count - 1) ? sortedUsages[index + 1].Time : (DateTime?)null;
                var concreteUsage = new UsageLimit(new DateTimeRange(from, to), current.UsageLimit);

                concreteUsages.Add(concreteUsage);
            }

            // result is an ordered collection of concreteUsages
            List<UsageLimit> orderedUsages = concreteUsages.OrderBy(item => item.Range.From).ToList();

            // An empty input gives an empty list here, and ApplyInfinity then turns it into a
            // single all-time zero range.
            if (infinityRange)
            {
                ApplyInfinity(orderedUsages);
            }

            this.Usages = new System.Collections.ObjectModel.ReadOnlyCollection<UsageLimit>(orderedUsages);
        }

        /// <summary>
        /// Returns a <see cref="UsageLimit"/> value at <paramref name="index"/>.
        /// </summary>
        /// <param name="index">Point where to get value.</param>
        /// <returns>Usage limit value at the point.</returns>
        public UsageLimit this[int index]
        {
            get
            {
                return this.Usages[index];
            }
        }

        /// <summary>
        /// Usages count
        /// </summary>
        public int Count
        {
            get
            {
                return this.Usages.Count;
            }
        }

        /// <summary>
        /// Usages sorted by <see cref="UsageLimit.Range.From"/>.
        /// </summary>
        private IReadOnlyList<UsageLimit> Usages { get; }

        /// <summary>
        /// Index in Usages of current item which was searched in last call <see cref="GetUsageOrNull"/>.
        /// </summary>
        private KeyValuePair<DateTime, int>? LastIndex { get; set; }

        /// <summary>
        /// Returns a <see cref="UsageLimit"/> value by date <paramref name="time"/>.
        /// </summary>
        /// <param name="time">Date where to get value.</param>
        /// <returns>Usage limit value at the date.</returns>
        public UsageLimit GetUsage(DateTime time)
        {
            UsageLimit result = GetUsageOrNull(time);
            if (result != null)
            {
                return result;
            }

            throw new ArgumentException(string.Format("Quant for point {0} is not found", time));
        }

        /// <summary>
        /// Returns a <see cref="UsageLimit"/> value by date <paramref name="time"/> or null if it is not exist.
        /// </summary>
        /// <param name="time">Date where to get value.</param>
        /// <returns>Usage limit value at the point. Null if does not exist.</returns>
        public UsageLimit GetUsageOrNull(DateTime time)
        {
            // The scan resumes from the last hit only when the new time is not earlier than that
            // hit's From. For an earlier time it restarts at 0, because the list is sorted by
            // From.
            int startIndex = (LastIndex.HasValue && LastIndex.Value.Key <= time) ? LastIndex.Value.Value : 0;

            // This is a linear scan, so callers that query in ascending time order get
            // near-constant cost per lookup.
            for (int i = startIndex; i < this.Usages.Count; i++)
            {
                UsageLimit item = this.Usages[i];
                if (item.Range.Include(time))
                {
                    // This mutates the cached position, so concurrent lookups on one instance can
                    // interleave.
                    LastIndex = Pair.Create(item.Range.From, i);
                    return item;
                }

                // Once an item starts after the time, no later item can contain it, so the search
                // stops. This also covers times falling before the first range.
                if (item.Range.From > time)
                {
                    // expected interval is not found
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Apply infinity to <paramref name="ordered"/> collection.
        /// </summary>
        /// <param name="ordered">Collection to be applied.</param>
        private static void ApplyInfinity(IList<UsageLimit> ordered)
        {
            if (ordered == null)
            {
                throw new ArgumentNullException("ordered");
            }

            // With no items, the whole timeline becomes one range with limit 0.
            if (!ordered.Any())
            {
                var range = new DateTimeRange(DateTime.MinValue, null);

                var infinityItem = new UsageLimit(range, 0);
                ordered.Add(infinityItem);
                return;
            }

            // checking left infinity
            {
                // The first item always gets a zero range from DateTime.MinValue prepended, even
                // when it already starts at MinValue; in that case the new range has zero length.
                DateTime minTime = ordered[0].Range.From;

                var range = new DateTimeRange(DateTime.MinValue, minTime);

                var infinityItem = new UsageLimit(range, 0);
                ordered.Insert(0, infinityItem);
            }

            // checking right infinity
            {
                DateTime? maxTime = ordered.Last().Range.To;
                // A right filler is added only when the last range is bounded; an open-ended last
                // range already covers the future.
                if (maxTime.HasValue)
                {
                    var range = new DateTimeRange(maxTime.Value, null);
                    var infinityItem = new UsageLimit(range, 0);

                    ordered.Add(infinityItem);
                }
            }
        }

        public IEnumerator<UsageLimit> GetEnumerator()
        {
            return this.Usages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
