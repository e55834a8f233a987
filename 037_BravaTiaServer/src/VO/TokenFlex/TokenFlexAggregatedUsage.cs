using BravaTia.Server.Utils;
using BravaTia.Shared.VO;
using System;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// TokenFlex usage summed per product family or per user (and per period when grouped by
    /// one); filled by name from the usage query's projection aliases. Tokens is the rate-weighted
    /// sum, TokensWeight the raw weight sum, ConsumptionTime the sessions' total seconds.
    /// </summary>
    public class TokenFlexAggregatedUsage
    {
        [IgnoreDataMember]
        public DateTime UsageDate { get; set; }

        [IgnoreDataMember]
        public DateTime UsageWeekOfYear { get; set; }

        [IgnoreDataMember]
        public int UsageMonthOfYear { get; set; }

        [IgnoreDataMember]
        public int UsageYear { get; set; }

        /// <summary>
        /// The period label shown to clients ("March 2024", a week's first and last day...).
        /// </summary>
        public string GroupByPeriod { get; set; }

        public string ProductFamilyName { get; set; }

        /// <summary>
        /// When the family was deprecated (UTC); server side only, clients get DeprecatedDate.
        /// </summary>
        [IgnoreDataMember]
        public DateTime? DateTo { get; set; }

        public SlimDateTime DeprecatedDate { get; set; }

        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Vendor { get; set; }
        public long TokensWeight { get; set; }
        public long Tokens { get; set; }
        public long ConsumptionTime { get; set; }

        /// <summary>
        /// ConsumptionTime (seconds) as a readable duration.
        /// </summary>
        public string ConsumptionTimeInDateFormat => ServerTools.GetTimeSpanDescription(TimeSpan.FromSeconds(ConsumptionTime));
    }
}
