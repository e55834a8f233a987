/*
 * Keeps sessions ordered by a date taken from each one, either End or Start, as chosen by the
 * factory methods. Sessions live in a SortedList whose comparer never reports equality, so several
 * sessions may share a date. As a result SortedList's own key lookups cannot find anything, which
 * is why lookups go through BinarySearchForKeys on the key list and then a reference comparison
 * along the values. A missing date is replaced by a default key, so open sessions sort last when
 * ordered by End and sessions without a start sort first when ordered by Start. The key is read
 * only when a session is added, so if a session's date changes later the caller must remove it
 * under its old key and add it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal sealed class OrderedSessionsCollection : IEnumerable<SessionTyped>
    {
        /// <summary>
        /// Private, so instances come only from CreateSortedByEnd or CreateSortedByStart. A
        /// capacity of zero is allowed and a negative one throws.
        /// </summary>
        private OrderedSessionsCollection(Func<SessionTyped, DateTime?> keySelector,
            IEnumerable<SessionTyped> sessions = null, int capacity = 100, DateTime defaultKeyValue = default(DateTime))
        {
            if (keySelector == null)
                throw new ArgumentNullException("keySelector");
            if (capacity < 0)
                throw new ArgumentOutOfRangeException("capacity", capacity, "Capacity should be greather or equal 0");
            KeySelector = keySelector;
            DefaultKeyValue = defaultKeyValue;
            Items = new SortedList<DateTime, SessionTyped>(capacity, new DuplicateDatesComparer());
            if (sessions != null)
            {
                foreach (var session in sessions)
                {
                    Add(session);
                }
            }
        }

        private DateTime DefaultKeyValue
        {
            get;
        }

        private Func<SessionTyped, DateTime?> KeySelector
        {
            get;
        }

        private SortedList<DateTime, SessionTyped> Items
        {
            get;
        }

        /// <summary>
        /// The index is the position in date order, not in insertion order.
        /// </summary>
        public SessionTyped this[int index] => Items.Values[index];

        public int Count => Items.Count;

        public void Add(SessionTyped sessionTyped)
        {
            if (sessionTyped == null)
                throw new ArgumentNullException("sessionTyped");
            var key = Key(sessionTyped);
            Items.Add(key, sessionTyped);
        }

        public bool Remove(SessionTyped sessionTyped)
        {
            if (sessionTyped == null)
                throw new ArgumentNullException("sessionTyped");
            var key = Key(sessionTyped);
            return Remove(sessionTyped, key);
        }

        /// <summary>
        /// oldKey is the date the session was stored under; passing the current date of a session
        /// whose date has changed misses it and returns false. A null oldKey means the default key.
        /// </summary>
        public bool Remove(SessionTyped sessionTyped, DateTime? oldKey)
        {
            if (sessionTyped == null)
                throw new ArgumentNullException("sessionTyped");
            var index = GetIndex(sessionTyped, oldKey);
            if (index >= 0)
            {
                Items.RemoveAt(index);
            }
            return index >= 0;
        }

        /// <summary>
        /// Meant for the End-ordered collection: it removes sessions from the front while their End
        /// is at or before point and stops at the first one that is not, relying on the order.
        /// Stepping index back after RemoveAt keeps position 0 under test. E.g. with ends 09:00,
        /// 10:00 and open, and point 09:30, only the 09:00 session goes.
        /// </summary>
        public void RemoveFinished(DateTime point)
        {
            for (var index = 0; index < Items.Count; index++)
            {
                var session = Items.Values[index];
                if (session.End != null && session.End <= point)
                {
                    Items.RemoveAt(index);
                    index--;
                }
                else
                {
                    break;
                }
            }
        }

        public int GetIndex(SessionTyped sessionTyped)
        {
            var key = Key(sessionTyped);
            return GetIndex(sessionTyped, key);
        }

        private int GetIndex(SessionTyped sessionTyped, DateTime? oldKey)
        {
            if (sessionTyped == null)
                throw new ArgumentNullException("sessionTyped");
            var key = oldKey ?? DefaultKeyValue;
            // Finds the first position holding the key, then walks forward comparing references.
            var index = BinarySearchForKeys(Items.Keys, key);
            if (index >= 0)
            {
                // The forward scan is not limited to equal keys and runs on to the end of the list
                // if needed.
                for (var i = index; i < Items.Count; i++)
                {
                    if (ReferenceEquals(Items.Values[i], sessionTyped))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        private DateTime Key(SessionTyped sessionTyped)
        {
            if (sessionTyped == null)
                throw new ArgumentNullException("sessionTyped");
            var key = KeySelector(sessionTyped);
            return key ?? DefaultKeyValue;
        }

        public IEnumerator<SessionTyped> GetEnumerator()
        {
            return Items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static OrderedSessionsCollection CreateSortedByEnd(IEnumerable<SessionTyped> items = null, int capacity = 100)
        {
            return new OrderedSessionsCollection(item => item.End, items, capacity, DateTime.MaxValue);
        }

        public static OrderedSessionsCollection CreateSortedByStart(IEnumerable<SessionTyped> items = null,
            int capacity = 100)
        {
            return new OrderedSessionsCollection(item => item.Start, items, capacity, DateTime.MinValue);
        }

        /// <summary>
        /// Plain binary search with the default comparer; on a hit it steps left over equal dates
        /// so that the first of them is returned. E.g. with keys 08:00, 09:00, 09:00, 09:00, 10:00
        /// and value 09:00, the middle hit at index 2 moves to 1. Returns -1 when the date is
        /// absent.
        /// </summary>
        private static int BinarySearchForKeys(IList<DateTime> sortedDates, DateTime value)
        {
            if (sortedDates == null)
                throw new ArgumentNullException("sortedDates");
            var comparer = Comparer<DateTime>.Default;
            var first = 0;
            var last = sortedDates.Count - 1;
            while (first <= last)
            {
                var index = first + (last - first) / 2;
                var compareResult = comparer.Compare(value, sortedDates[index]);
                if (compareResult == 0)
                {
                    for (var i = index - 1; i >= 0; i--)
                    {
                        var value1 = sortedDates[i];
                        if (comparer.Compare(value, value1) != 0)
                        {
                            break;
                        }
                        index = i;
                    }

                    return index;
                }
                if (compareResult < 0)
                {
                    last = index - 1;
                }
                else
                {
                    first = index + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returning 1 for equal dates lets SortedList.Add accept duplicate keys instead of
        /// throwing.
        /// </summary>
        private sealed class DuplicateDatesComparer : IComparer<DateTime>
        {
            public int Compare(DateTime x, DateTime y)
            {
                var compareResult = x.CompareTo(y);
                if (compareResult != 0)
                {
                    return compareResult;
                }
                return 1;
            }
        }
    }
}
