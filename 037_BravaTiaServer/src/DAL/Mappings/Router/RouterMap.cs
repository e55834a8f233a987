/*
 * Maps the router entity to its table, with a required parent group, a one-to-one status, and
 * child collections of port statistics and activity logs keyed by ROUTER_ID. Saving or deleting a
 * router cascades to its status and children.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.Router;

namespace BravaTia.Server.DAL.Mappings.Router
{
    /// <summary>
    /// Map router params
    /// </summary>
    public class RouterMap : ClassMap<DAL.Domain.Router.Router>
    {
        public RouterMap()
        {
            Table(Tables.JALDEREN_ROUTERS);
            LazyLoad();

            // Native uses the database's own identity strategy, passing the named generator for
            // dialects that need a sequence.
            Id(x => x.ID).GeneratedBy.Native("GEN_ROUTER_ID").Column("ID");
            Map(x => x.Hostname, "HOSTNAME").Not.Nullable();
            Map(x => x.IP, "IP").Not.Nullable();
            Map(x => x.Description, "DESCRIPTION");
            Map(x => x.Enabled, "IS_ENABLED");
            Map(x => x.ConfiguredDate, "CONFIGURED_DATE").Not.Nullable();
            Map(x => x.RouterVersion, "ROUTER_VERSION");
            Map(x => x.ActivityLogInterval, "ACTIVITY_LOG_INTERVAL");
            Map(x => x.KeepAliveInterval, "KEEPALIVE_INTERVAL");
            Map(x => x.StatisticsInterval, "STATISTICS_INTERVAL");

            References(x => x.ParentGroup).Column("GROUP_ID").Not.Nullable().LazyLoad();
            
            // The one-to-one is matched through the ParentRouter property on the status side,
            // whose ROUTER_ID column RouterStatusMap marks unique.
            HasOne(x => x.RouterStatus).PropertyRef(x => x.ParentRouter).LazyLoad().Cascade.All();
            // Inverse means the ROUTER_ID foreign key is written from each child's ParentRouter
            // reference, so that reference must be set before saving.
            HasMany(x => x.PortStatistics).KeyColumn("ROUTER_ID").LazyLoad().Inverse().Cascade.All();
            HasMany(x => x.ActivityLogs).KeyColumn("ROUTER_ID").LazyLoad().Inverse().Cascade.All();
        }
    }
}
