/*
 * Maps token usage rows, each linking a server, a family, a session and a user. Each row also
 * holds a usage date, an effective feature and time, a token weight and the total session seconds.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings.TokenFlex
{
    class TFlexUsageMap : ClassMap<TFlexUsage>
    {
        public TFlexUsageMap()
        {
            Table(Tables.TFLX_USAGE);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_TFLX_USAGE_ID").Column("ID");
            References(x => x.Server).Column("SERVER_ID").LazyLoad();
            // Here the family key is in a column named FAMILY, not FAMILY_ID as in the feature
            // tables.
            References(x => x.Family).Column("FAMILY").LazyLoad();
            Map(x => x.UsageDate, "USAGE_DATE");
            Map(x => x.EffectiveFeature, "EFFECTIVE_FEATURE");
            References(x => x.EffectiveSession).Column("EFFECTIVE_SESSION_ID").LazyLoad();
            References(x => x.User).Column("USER_ID").LazyLoad();
            Map(x => x.TokensWeight, "TOKENS_WEIGHT");
            Map(x => x.EffectiveTime, "EFFECTIVE_TIME");
            Map(x => x.TotalSessionsDurationInSeconds, "TOTAL_SESS_DURATION_SEC");
            // Week, month and year are stored in their own columns, and nothing in this map keeps
            // them in line with UsageDate.
            Map(x => x.UsageWeekOfYear, "WEEK_OF_YEAR");
            Map(x => x.UsageMonthOfYear, "MONTH_OF_YEAR");
            Map(x => x.UsageYear, "USAGE_YEAR");
            Map(x => x.DoubleChargeSuspect, "DOUBLE_CHARGE_SUSPECT");

            // Like every reference in this map, the two double-charge session links are lazy
            // proxies that load on first access while the session is open.
            References(x => x.FirstDoubleChargeSession).Column("FIRST_DBL_CHARGE_SESSION_ID").LazyLoad();
            References(x => x.SecondDoubleChargeSession).Column("SECOND_DBL_CHARGE_SESSION_ID").LazyLoad();
        }
    }
}
