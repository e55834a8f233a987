/*
 * Maps Resource to the ACL resources table with lazy loading, native ID generation given
 * Triggers.ACL_RESOURCES, and one named column per property.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.ACL.Domain;

namespace BravaTia.Server.DAL.ACL.Mappings
{
	class ResourceMap : ClassMap<Resource>
	{
		public ResourceMap()
		{
			Table(Tables.ACL_RESOURCES);
			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native(Triggers.ACL_RESOURCES);
			Map(x => x.Name).Column("NAME");
			Map(x => x.Description).Column("DESCRIPTION");
			Map(x => x.DefaultPermission).Column("DEFAULT_PERMISSION");
			Map(x => x.ServerID).Column("SERVER_ID");
		}
	}
}
