/*
 * Maps router groups, which have unique names. Each group has two child bags, routers and
 * instructions, both keyed by GROUP_ID in their own tables.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.Router;

namespace BravaTia.Server.DAL.Mappings.Router
{
    public class RouterGroupMap : ClassMap<RouterGroup>
    {
        public RouterGroupMap()
        {
            Table(Tables.JALDEREN_ROUTER_GROUPS);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_ROUTERGROUP_ID").Column("ID");
            Map(x => x.Name).Column("NAME").Not.Nullable().Unique();
            Map(x => x.Description).Column("DESCRIPTION").Nullable();
            Map(x => x.LastConfigurationUpdatedUTC).Column("INSTRUCTIONS_UPDATED");

            // Deleting a group deletes its routers and instructions, and removing an item from a
            // bag deletes its row. Each child's own reference writes GROUP_ID.
            HasMany(x => x.Routers).AsBag().KeyColumn("GROUP_ID").Inverse().Cascade.AllDeleteOrphan().LazyLoad();
            HasMany(x => x.Instructions).AsBag().KeyColumn("GROUP_ID").Inverse().Cascade.AllDeleteOrphan().LazyLoad();
        }
    }
}
