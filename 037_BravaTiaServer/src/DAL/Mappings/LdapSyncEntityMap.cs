/*
 * Persists synced LDAP paths as a tree, with each node tied to a sync definition and an entity.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class LdapSyncEntityMap : ClassMap<LdapSyncEntity>
	{
		public LdapSyncEntityMap()
		{
			Table(Tables.JALDEREN_LDAP_SYNC_ENTITIES);
			LazyLoad();
			// The key is the assigned LDAP path, so it must be set before saving.
			Id(x => x.Path).GeneratedBy.Assigned().Column("LDAP_PATH").Length(250);
			// A parent path with no matching row loads as null instead of failing.
			References(x => x.ParentLdapSyncEntity).NotFound.Ignore().Column("PARENT_LDAP_PATH");
			References(x => x.LdapSyncDef).Column("SYNC_DEF_ID").Not.Nullable();
			References(x => x.Entity).Column("ENTITY_ID").Not.Nullable();
			Map(x => x.ShouldBeSync).Column("SHOULD_BE_SYNC").Not.Nullable().Length(1);
			Map(x => x.LastSyncDate).Column("LAST_SYNC_DATE").Not.Nullable();
			Map(x => x.RelationBuiltInBravaTia).Column("RELATION_BUILT").Not.Nullable().Length(1);
			
			HasMany(x => x.ChildSyncEntities).KeyColumn("PARENT_LDAP_PATH").Inverse();
		}
	}
}
