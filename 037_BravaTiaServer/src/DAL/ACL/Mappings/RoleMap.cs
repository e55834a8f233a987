/*
 * Maps Role to the ACL roles table with lazy loading, native ID generation given
 * Triggers.ACL_ROLES, and columns for name, description and the Enabled flag.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.ACL.Domain;

namespace BravaTia.Server.DAL.ACL.Mappings
{
    class RoleMap : ClassMap<Role>
    {
        public RoleMap()
        {
            Table(Tables.ACL_ROLES);
			LazyLoad();
			
			Id(x => x.ID).GeneratedBy.Native(Triggers.ACL_ROLES);
            Map(x => x.Name).Column("NAME");
            Map(x => x.Description).Column("DESCRIPTION");
            Map(x => x.Enabled).Column("ENABLED");
        }
    }
}
