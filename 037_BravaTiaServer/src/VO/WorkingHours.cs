using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The customer's working time per weekday, built from the JALDEREN week-day table. With
    /// workdaysOnly, every work day counts whole (only weekends are left out); otherwise only
    /// FromHour..ToHour of each work day counts. All times are local (client) times.
    /// </summary>
    public class WorkingHours
    {
        private readonly Dictionary<DayOfWeek, List<Tuple<TimeSpan, TimeSpan>>> _days =
            new Dictionary<DayOfWeek, List<Tuple<TimeSpan, TimeSpan>>>();

        private WorkingHours()
        {
        }

        public static WorkingHours Create(IList<JALDERENWeekDay> weekDays, bool workdaysOnly)
        {
            var toRet = new WorkingHours();
            if (weekDays == null)
            {
                return toRet;
            }
            foreach (var day in weekDays.Where(d => d.IsWorkDay == '1'))
            {
                var dayOfWeek = day.GetDayOfWeek();
                var from = workdaysOnly ? TimeSpan.Zero : day.GetStartTime();
                var to = workdaysOnly ? TimeSpan.FromDays(1) : day.GetEndTime();
                if (!toRet._days.TryGetValue(dayOfWeek, out var ranges))
                {
                    toRet._days[dayOfWeek] = ranges = new List<Tuple<TimeSpan, TimeSpan>>();
                }
                if (to > from)
                {
                    ranges.Add(Tuple.Create(from, to));
                }
            }
            return toRet;
        }

        /// <summary>
        /// True when the moment falls in working time.
        /// </summary>
        public bool IsWorkingTime(DateTime date)
        {
            return GetWorkingIntervals(date, date.AddTicks(1)).Any();
        }

        /// <summary>
        /// The working parts of [from, to), in time order. A range that runs past midnight (e.g.
        /// 22:00 to 06:00, or from = to meaning 24 h) continues into the next day.
        /// </summary>
        public IEnumerable<Tuple<DateTime, DateTime>> GetWorkingIntervals(DateTime from, DateTime to)
        {
            if (to <= from)
            {
                yield break;
            }
            // One day earlier, so that a range starting the day before and running past midnight
            // is seen.
            for (var day = from.Date.AddDays(-1); day < to; day = day.AddDays(1))
            {
                if (!_days.TryGetValue(day.DayOfWeek, out var ranges))
                {
                    continue;
                }
                foreach (var range in ranges.OrderBy(r => r.Item1))
                {
                    var start = day.Add(range.Item1);
                    var end = day.Add(range.Item2);
                    if (start < from)
                    {
                        start = from;
                    }
                    if (end > to)
                    {
                        end = to;
                    }
                    if (end > start)
                    {
                        yield return Tuple.Create(start, end);
                    }
                }
            }
        }

        /// <summary>
        /// Working hours between two local times; 0 when to is not after from.
        /// </summary>
        public double TotalHoursBetweenDates(DateTime from, DateTime to)
        {
            return GetWorkingIntervals(from, to).Sum(i => (i.Item2 - i.Item1).TotalHours);
        }
    }
}
