/*
 * Keeps, for each usage id, the set of monitored-process ids recorded for it, in a concurrent
 * dictionary that callers add to and query. A timer fires every 30 seconds and drops entries whose
 * last access time is at least the configured expiration old. A flag switched through Interlocked
 * stops overlapping callbacks from sweeping at once. Each entry guards its set with its own lock
 * and keeps its timestamp as ticks accessed through Interlocked. Dispose stops the timer and
 * empties the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BravaTia.Server.DAL.Cache
{
    public sealed class UsageProcessService : IDisposable
    {
        private static readonly int TimerPeriod = (int) TimeSpan.FromSeconds(30).TotalMilliseconds;
        /// <summary>
        /// 0 when no sweep is running and 1 while one is; changed only through Interlocked.
        /// </summary>
        private int IsTimerExecuting;

        private ConcurrentDictionary<int, CacheValue> UsageProcesses { get; } = new ConcurrentDictionary<int, CacheValue>();

        public UsageProcessService(TimeSpan expirationTime)
        {
            ExpirationTime = expirationTime;

            // The dictionary is passed as timer state and cast back in the callback; the first
            // tick comes after one full period.
            Timer = new Timer(TimerCallback, UsageProcesses, TimerPeriod, TimerPeriod);
        }

        private TimeSpan ExpirationTime { get; }

        private Timer Timer { get; }

        /// <returns>The number of usages added.</returns>
        public int Add(ICollection<int> usageIds, string monitoredProcessId)
        {
            if (usageIds == null)
            {
                throw new ArgumentNullException(nameof(usageIds));
            }

            int addedUsages = 0;
            foreach (int usageId in usageIds)
            {
                // Counts only ids that are new to their usage's set. For example, adding usage ids
                // 1, 1, 2 with the same process id returns 2, because the second 1 finds the id
                // already present.
                addedUsages += Add(usageId, monitoredProcessId) ? 1 : 0;
            }

            return addedUsages;
        }

        public IReadOnlyCollection<string> GetMonitoredProcesses(int usageId)
        {
            if (UsageProcesses.TryGetValue(usageId, out var cacheValue))
            {
                // Returns a copy taken under the lock, so later adds do not affect the caller.
                return cacheValue.MonitoredProcessIds;
            }

            return Array.Empty<string>();
        }

        private bool Add(int usageId, string monitoredProcessId)
        {
            // Under contention GetOrAdd may run CacheValue.Create more than once, but only one
            // value is kept and returned, so every caller adds into the same set.
            return UsageProcesses
                   .GetOrAdd(usageId, CacheValue.Create)
                   .Add(monitoredProcessId);
        }

        private void TimerCallback(object state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            if (Interlocked.CompareExchange(ref IsTimerExecuting, 1, 0) != 0)
            {
                // This node is still processing the previous callback.
                return;
            }

            var cache = (ConcurrentDictionary<int, CacheValue>) state;
            try
            {
                // An entry is dropped once its last access is at least ExpirationTime ago. With a
                // 5-minute expiration, an entry touched 5 or more minutes before a tick is removed
                // on that tick.
                var cacheValues = cache.Values.Where(item => item.LastAccessTime <= DateTimeOffset.UtcNow - ExpirationTime);
                foreach (CacheValue cacheValue in cacheValues)
                {
                    // Each value carries its own UsageId, so it can be removed while the values
                    // are being enumerated.
                    cache.TryRemove(cacheValue.UsageId, out var _);
                }
            }
            finally
            {
                // Reset in finally, so a failing sweep does not block every later one.
                Interlocked.Exchange(ref IsTimerExecuting, 0);
            }
        }

        public void Dispose()
        {
            // Stopping the timer first prevents new sweeps from starting.
            Timer.Dispose();
            UsageProcesses.Clear();
        }

        private sealed class CacheValue
        {
            private readonly object Lock = new object();
            /// <summary>
            /// Held as UTC ticks in a long because Interlocked operates on longs, not on
            /// DateTimeOffset.
            /// </summary>
            private long LastAccessTimeTicks = DateTimeOffset.UtcNow.Ticks;

            private CacheValue(int usageId)
            {
                UsageId = usageId;
                UpdateLastAccessTime();
            }

            public int UsageId { get; }

            public IReadOnlyCollection<string> MonitoredProcessIds
            {
                get
                {
                    lock (Lock)
                    {
                        return MonitoredProcessIdsInternal.ToArray();
                    }
                }
            }

            public DateTimeOffset LastAccessTime
            {
                get
                {
                    // Interlocked.Read gives an untorn 64-bit read even in a 32-bit process.
                    var lastAccessTimeTicks = Interlocked.Read(ref LastAccessTimeTicks);
                    return new DateTimeOffset(lastAccessTimeTicks, TimeSpan.Zero);
                }
            }

            private HashSet<string> MonitoredProcessIdsInternal { get; } = new HashSet<string>();

            public bool Add(string monitoredProcessId)
            {
                lock (Lock)
                {
                    return MonitoredProcessIdsInternal.Add(monitoredProcessId);
                }
            }

            /// <summary>
            /// Called only from the constructor, so an entry's age counts from its creation, and
            /// adding ids does not refresh it.
            /// </summary>
            private void UpdateLastAccessTime()
            {
                var ticks = DateTimeOffset.UtcNow.Ticks;
                Interlocked.Exchange(ref LastAccessTimeTicks, ticks);
            }

            public static CacheValue Create(int usageId)
            {
                return new CacheValue(usageId);
            }
        }
    }
}
