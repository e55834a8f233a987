/*
 * Persists LDAP entries seen by sync, the BravaTia object each one maps to, and the sync entities
 * that refer to them.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
	public class LdapEntityMap : ClassMap<LdapEntity>
	{
		public LdapEntityMap()
		{
			Table(Tables.JALDEREN_LDAP_ENTITIES);
			LazyLoad();
			Id(x => x.Id).GeneratedBy.Native("GEN_LDAP_ENT_ID").Column("ID");
			Map(x => x.LdapUniqueId).Column("LDAP_UNIQUE_ID").Length(900).Not.Nullable();
			Map(x => x.Name).Column("NAME").Length(500).Not.Nullable();
			Map(x => x.EntityType).CustomType(typeof(LdapEntityType)).Column("ENTITY_TYPE").Not.Nullable();
			Map(x => x.ShouldBeSync).Column("SHOULD_BE_SYNC").Length(1).Not.Nullable();
			Map(x => x.BravatiaObjectType).CustomType(typeof(BravaTiaObjectTypes)).Column("BRAVATIA_OBJECT_TYPE").Not.Nullable();
			// BravatiaObjectId may be null, unlike the other columns.
			Map(x => x.BravatiaObjectId).Column("BRAVATIA_OBJECT_ID");
			Map(x => x.LastSyncDate).Column("LAST_SYNC_DATE").Not.Nullable();

			// Cascade is delete-orphan only. New sync entities must be saved on their own, but
			// ones removed from the collection are deleted.
			HasMany(x => x.SyncEntities).KeyColumn("ENTITY_ID").Inverse().Cascade.DeleteOrphan();
		}
	}
}
