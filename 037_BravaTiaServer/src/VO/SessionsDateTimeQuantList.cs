/*
 * Defines list types for timestamped session counts and an aggregate holding the min, max and
 * average for a period. SessionsAggregate keeps the period both as UTC time and as a SlimDateTime
 * built with a time format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BravaTia.Shared.VO;

namespace BravaTia.Server.VO
{
    public class SessionsDateTimeQuantList : List<DateTimeQuant>
    {
        public SessionsDateTimeQuantList()
        {
        }

        public SessionsDateTimeQuantList(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// Returns a new list of date and count pairs in the same order, so later changes to this
        /// list do not affect it.
        /// </summary>
        public List<KeyValuePair<DateTime, int>> AsListOfParis()
        {
            return this.Select(item => new KeyValuePair<DateTime, int>(item.Date, item.Quant)).ToList();
        }
    }

    public class SessionsDateQuantList : List<SlimDateTimeQuant>
    {
        public SessionsDateQuantList()
        {
        }
    }

    [DataContract]
    public class SessionsAggregate
    {
        /// <summary>
        /// Only the SlimDateTime form of the period is in the contract; Hours and Work are not
        /// serialized either.
        /// </summary>
        [IgnoreDataMember]
        public readonly DateTime PeriodUTC;

        [DataMember]
        public readonly SlimDateTime Period;

        /// <summary>
        /// Max and Min start at the extreme int values so any other count replaces them; untouched,
        /// ToString prints max:-2147483648 min:2147483647.
        /// </summary>
        [DataMember]
        public int Max = Int32.MinValue;

        [DataMember]
        public int Min = Int32.MaxValue;

        [DataMember]
        public double Avg;

        public int Hours;

        public bool Work;

        public SessionsAggregate(DateTime period, string timeFormat)
        {
            PeriodUTC = period;
            Period = new SlimDateTime(period, timeFormat);
            Work = false;
        }

        public override string ToString()
        {
            return $"max:{Max} min:{Min} avg:{Avg}";
        }
    }
}
