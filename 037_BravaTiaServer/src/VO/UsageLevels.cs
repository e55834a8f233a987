/*
 * Builds, once in the constructor, a sorted step series of concurrent licenses from the sessions,
 * optionally shifted into a time zone and clipped to working hours. GetDateQuants returns a copy
 * of that series, and GetAggregates walks it period by period using IndexAt to find where each
 * interval starts, summing level times hours for a time-weighted average. PeriodStart and
 * NextPeriod define the period grid for each resolution.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The sessions-sum algorithm: turns sessions (NumOfLicenses from StartTimeUTC to EndTimeUTC)
    /// into the step series of concurrent licenses, and aggregates that series per period.
    /// With a time zone, all dates out of it are that zone's local times; with working hours, only
    /// working time counts (outside it the level is 0 and aggregates leave it out).
    /// </summary>
    public class UsageLevels
    {
        private readonly ILog _logger;
        private readonly WorkingHours _workingHours;
        private readonly string _timeFormat;
        /// <summary>
        /// Sorted by date with each point's level holding until the next point; never changed after
        /// the constructor.
        /// </summary>
        private readonly List<DateTimeQuant> _levels;

        public UsageLevels(IEnumerable<LicenseSession> sessions, WorkingHours workingHours = null, TimeZoneInfo timeZone = null,
            ILog logger = null, string timeFormat = null)
        {
            _logger = logger ?? LogManager.GetLogger(typeof(UsageLevels));
            _workingHours = workingHours;
            _timeFormat = timeFormat;
            // A null session list gives an empty series, for which GetAggregates returns an empty
            // list.
            _levels = BuildLevels(sessions ?? Enumerable.Empty<LicenseSession>(), timeZone);
        }

        private List<DateTimeQuant> BuildLevels(IEnumerable<LicenseSession> sessions, TimeZoneInfo timeZone)
        {
            var edges = new List<KeyValuePair<DateTime, int>>();
            foreach (var session in sessions)
            {
                var start = ToLocal(session.StartTimeUTC, timeZone);
                var end = ToLocal(session.EndTimeUTC, timeZone);
                // An end equal to the start is kept: its two edges cancel in the same group.
                if (end < start)
                {
                    _logger.DebugFormat("Session ends ({0}) before it starts ({1}), skipped", end, start);
                    continue;
                }
                if (_workingHours == null)
                {
                    edges.Add(new KeyValuePair<DateTime, int>(start, session.NumOfLicenses));
                    edges.Add(new KeyValuePair<DateTime, int>(end, -session.NumOfLicenses));
                }
                else
                {
                    // With working hours a session adds one pair of edges per working interval, so
                    // time outside them is at level 0.
                    foreach (var part in _workingHours.GetWorkingIntervals(start, end))
                    {
                        edges.Add(new KeyValuePair<DateTime, int>(part.Item1, session.NumOfLicenses));
                        edges.Add(new KeyValuePair<DateTime, int>(part.Item2, -session.NumOfLicenses));
                    }
                }
            }

            // One point per moment the level changes, plus the last moment (where all sessions
            // have ended). For example, 10:00-10:05 x2 and 10:02-10:07 x1 give 10:00=2, 10:02=3,
            // 10:05=1, 10:07=0.
            var levels = new List<DateTimeQuant>();
            int level = 0;
            // Grouping by moment sums edges that coincide, e.g. one session ending and another
            // starting at 10:05 net to no change, and no point is added there.
            var groups = edges.GroupBy(e => e.Key).OrderBy(g => g.Key).ToList();
            for (int i = 0; i < groups.Count; i++)
            {
                level += groups[i].Sum(e => e.Value);
                // The last group is always added, even when its level equals the previous point's,
                // so the series' last date marks where it ends.
                if (levels.Count == 0 || levels[levels.Count - 1].Quant != level || i == groups.Count - 1)
                {
                    levels.Add(new DateTimeQuant(groups[i].Key, level));
                }
            }
            return levels;
        }

        private static DateTime ToLocal(DateTime utc, TimeZoneInfo timeZone)
        {
            if (timeZone == null)
            {
                return utc;
            }
            // The input is marked UTC first because ConvertTimeFromUtc rejects a Local kind; the
            // result is made Unspecified since it is a zone-local time.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The step series: each quant holds from its date to the next one's.
        /// </summary>
        public SessionsDateTimeQuantList GetDateQuants()
        {
            var toRet = new SessionsDateTimeQuantList(_levels.Count);
            toRet.AddRange(_levels);
            return toRet;
        }

        /// <summary>
        /// Max, min and time-weighted average level per period of the resolution (periods start
        /// at the hour, day, Monday, first of month or first of year). Periods without (working)
        /// time are left out. Real has no periods: null.
        /// </summary>
        public List<SessionsAggregate> GetAggregates(SeessionsAggregateResolution resolution)
        {
            if (resolution == SeessionsAggregateResolution.Real)
            {
                return null;
            }
            var toRet = new List<SessionsAggregate>();
            if (_levels.Count == 0)
            {
                return toRet;
            }
            var first = _levels[0].Date;
            var last = _levels[_levels.Count - 1].Date;
            // Periods run until the last point; the second condition lets a series whose only
            // point lies exactly on a period start still get that one period.
            for (var period = PeriodStart(first, resolution); period < last || (period == first && first == last); period = NextPeriod(period, resolution))
            {
                // The first and last periods are clipped to the series' span, so time before the
                // first point or after the last is not counted.
                var from = period < first ? first : period;
                var next = NextPeriod(period, resolution);
                var to = next > last ? last : next;
                IEnumerable<Tuple<DateTime, DateTime>> parts = _workingHours == null
                    ? new[] { Tuple.Create(from, to) }
                    : _workingHours.GetWorkingIntervals(from, to);

                var aggregate = new SessionsAggregate(period, _timeFormat);
                double weighted = 0;
                double totalHours = 0;
                foreach (var part in parts)
                {
                    // Each segment is clipped to the part. For the series 10:00=2, 10:02=3,
                    // 10:05=1, 10:07=0 and an hourly period from 10:00, this gives 2 for 2 min, 3
                    // for 3 min and 1 for 2 min, so the average is 15/7 ≈ 2.14 over 7/60 h.
                    for (int i = IndexAt(part.Item1); i < _levels.Count && _levels[i].Date < part.Item2; i++)
                    {
                        var segStart = _levels[i].Date < part.Item1 ? part.Item1 : _levels[i].Date;
                        var segEnd = i + 1 < _levels.Count && _levels[i + 1].Date < part.Item2 ? _levels[i + 1].Date : part.Item2;
                        var hours = (segEnd - segStart).TotalHours;
                        var quant = _levels[i].Quant;
                        aggregate.Max = Math.Max(aggregate.Max, quant);
                        aggregate.Min = Math.Min(aggregate.Min, quant);
                        weighted += quant * hours;
                        totalHours += hours;
                    }
                }
                // A Max still at int.MinValue is taken to mean no segment fell in the period, such
                // as a period holding no working time.
                if (aggregate.Max == int.MinValue)
                {
                    if (_workingHours == null && from == to)
                    {
                        // A series of one single moment.
                        aggregate.Max = aggregate.Min = _levels[IndexAt(from)].Quant;
                        aggregate.Avg = aggregate.Max;
                        toRet.Add(aggregate);
                    }
                    continue;
                }
                // With no measurable time the average falls back to Max; Hours rounds, so 7/60 h
                // becomes 0.
                aggregate.Avg = totalHours > 0 ? weighted / totalHours : aggregate.Max;
                aggregate.Hours = (int)Math.Round(totalHours);
                aggregate.Work = _workingHours != null;
                toRet.Add(aggregate);
            }
            return toRet;
        }

        /// <summary>
        /// Index of the point whose level holds at the moment (the last point at or before it).
        /// </summary>
        private int IndexAt(DateTime moment)
        {
            // Binary search for the last point at or before the moment; a moment earlier than
            // every point yields 0. For 10:03 in the series above it returns 1 (10:02).
            int lo = 0, hi = _levels.Count - 1, found = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (_levels[mid].Date <= moment)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return found;
        }

        private static DateTime PeriodStart(DateTime date, SeessionsAggregateResolution resolution)
        {
            switch (resolution)
            {
                case SeessionsAggregateResolution.Hours:
                    return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0, date.Kind);
                case SeessionsAggregateResolution.Days:
                    return date.Date;
                case SeessionsAggregateResolution.Weeks:
                    // Steps back to Monday: Sunday (0) becomes 6 days back, Monday (1) 0 days,
                    // Wednesday (3) 2 days.
                    return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
                case SeessionsAggregateResolution.Months:
                    return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
                // Any resolution not matched above, including Years, starts on January 1.
                default:
                    return new DateTime(date.Year, 1, 1, 0, 0, 0, date.Kind);
            }
        }

        private static DateTime NextPeriod(DateTime period, SeessionsAggregateResolution resolution)
        {
            switch (resolution)
            {
                case SeessionsAggregateResolution.Hours:
                    return period.AddHours(1);
                case SeessionsAggregateResolution.Days:
                    return period.AddDays(1);
                case SeessionsAggregateResolution.Weeks:
                    return period.AddDays(7);
                case SeessionsAggregateResolution.Months:
                    return period.AddMonths(1);
                default:
                    return period.AddYears(1);
            }
        }
    }
}
