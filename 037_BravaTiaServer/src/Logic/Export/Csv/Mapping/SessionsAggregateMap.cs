/*
 * Writes one CSV column per session aggregate field (PeriodUTC, Max, Min and Avg) under default
 * member-name headers.
 */
using CsvHelper.Configuration;
using BravaTia.Server.VO;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    internal class SessionsAggregateMap : ClassMap<SessionsAggregate>
    {
        public SessionsAggregateMap()
        {
            Map(m => m.PeriodUTC);
            Map(m => m.Max);
            Map(m => m.Min);
            Map(m => m.Avg);
        }
    }
}
