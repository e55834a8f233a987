/*
 * Maps the router status row to its table: keep-alive, local, activity, restart and instruction
 * timestamps plus a status enum. Each row belongs to exactly one router, pairing with the HasOne
 * in RouterMap.
 */
using NHibernate.Mapping;
using BravaTia.Server.DAL.Domain.Router;

namespace BravaTia.Server.DAL.Mappings.Router
{
    /// <summary>
    /// Route status mapping
    /// </summary>
    public class RouterStatusMap : FluentNHibernate.Mapping.ClassMap<RouterStatus>
    {
        /// <summary>
        /// ctor
        /// </summary>
        public RouterStatusMap()
        {
            Table(Tables.JALDEREN_ROUTER_STATUS);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_ROUTER_STATUS_ID").Column("ID");
            Map(x => x.LastKeepAliveUtc).Column("LAST_KEEPALIVE_UTC");
            Map(x => x.LocalTimeUtc).Column("ROUTER_LOCAL_TIME_UTC");
            Map(x => x.LastActivityUtc).Column("LAST_ACTIVITY_UTC");
            Map(x => x.LastRestartedUtc).Column("LAST_RESTARTED_UTC");
            Map(x => x.RouteInstructionsLastSentUtc).Column("INST_LAST_SENT_UTC");
            Map(x => x.RouteInstructionsLastAppliedUtc).Column("INST_LAST_APPLIED_UTC");
            // Fully qualified because the domain class being mapped shares the name RouterStatus
            // with this enum.
            Map(x => x.Status).Column("STATUS").CustomType<BravaTia.Shared.Public.Enums.RouterStatus>();
            // Unique keeps at most one status row per router, and SaveUpdate makes saving a status
            // also save its router.
            References(x => x.ParentRouter).Column("ROUTER_ID").Not.Nullable().LazyLoad().Unique().Cascade.SaveUpdate();
        }
    }
}
