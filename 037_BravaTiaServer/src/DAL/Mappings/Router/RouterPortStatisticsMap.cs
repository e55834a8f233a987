/*
 * Maps per-port router statistics rows to their table: port, protocol, timestamp, routing and
 * denial counts, status and error text. Protocol and status are stored through enum custom types,
 * and each row must reference a router.
 */
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings.Router
{
    public class RouterPortStatisticsMap : FluentNHibernate.Mapping.ClassMap<RouterPortStatistics>
    {
        public RouterPortStatisticsMap()
        {
            Table(Tables.JALDEREN_ROUTER_PORT_STATISTICS);
            LazyLoad();

            // Ids come from the database's native strategy with the named generator.
            Id(x => x.ID).GeneratedBy.Native("GEN_ROUTER_STATISTIC_ID").Column("ID");
            Map(x => x.ReportingPort).Column("REPORTING_PORT");
            // CustomType stores the enum through NHibernate's enum type rather than as a plain
            // column value.
            Map(x => x.ReportingPortProtocol).Column("REPORTING_PORT_PROTOCOL").CustomType<RouterListenerPortProtocol>();
            Map(x => x.TimestampUtc).Column("TIMESTAMP_UTC");
            Map(x => x.RoutingInInterval).Column("ROUTES_IN_INTERVAL");
            Map(x => x.DenialsInInterval).Column("DENIALS_IN_INTERVAL");
            Map(x => x.PortStatus).Column("PORT_STATUS").CustomType<RouterListenerPortStatus>();
            Map(x => x.ErrorMsg).Column("ERROR_MSG");
            // Many statistics rows may reference one router, matching the collection on
            // RouterMap.
            References(x => x.ParentRouter).Column("ROUTER_ID").Not.Nullable().LazyLoad().Cascade.SaveUpdate();
        }
    }
}
