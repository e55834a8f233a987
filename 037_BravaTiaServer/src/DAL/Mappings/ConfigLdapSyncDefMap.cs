/*
 * Maps the LDAP sync definition entity onto its configuration table with Fluent NHibernate.
 * Settings become columns, and the domain is a many-to-one link on DOMAIN_ID. The sync entities
 * form a child collection that is saved and deleted with the definition.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO.LDAP;

namespace BravaTia.Server.DAL.Mappings
{
    public class ConfigLdapSyncDefMap : ClassMap<ConfigLdapSyncDef>
    {
        public ConfigLdapSyncDefMap()
        {
            Table(Tables.JALDEREN_CONFIG_LDAP_SYNC_DEF);
            LazyLoad();
            // Dynamic update puts only the changed columns into an UPDATE, so editing one setting
            // leaves the rest of the row untouched.
            DynamicUpdate();

            // The native generator takes keys from the named sequence where the database has
            // sequences, and from identity columns otherwise.
            Id(x => x.Id).GeneratedBy.Native("GEN_CONFIG_LDAP_SYNC_DEF_ID").Column("ID");

            Map(x => x.Name).Column("NAME").Not.Nullable().Length(50);
            References<ConfigLdapDomain>(x => x.LdapDomain).Column("DOMAIN_ID");
            Map(x => x.StartNodePath).Column("START_NODE_PATH").Not.Nullable().Length(500);
            Map(x => x.SyncInterval).Column("SYNC_INTERVAL").Not.Nullable();
            Map(x => x.BravatiaUsersOnly).Column("BRAVATIA_USERS_ONLY").Not.Nullable();
            Map(x => x.UsernameAttribute).Column("USERNAME_ATTRIBUTE").Not.Nullable().Length(50);
            Map(x => x.RecentSyncUtc).Column("RECENT_SYNC_UTC").Nullable();
            Map(x => x.CreatedUtc).Column("CREATED_UTC").Not.Nullable();
            Map(x => x.SyncType).Column("SYNC_TYPE").Not.Nullable();
            Map(x => x.Enabled).Column("ENABLED").Not.Nullable().Length(1);
            Map(x => x.UserSyncDepth).Column("USER_SYNC_DEPTH").Not.Nullable();
            Map(x => x.GroupSyncDepth).Column("GROUP_SYNC_DEPTH").Not.Nullable();
            Map(x => x.UserMembershipFilter).Column("USER_MEMBERSHIP_FILTER").Not.Nullable().CustomType(typeof(LdapSyncUserMembership));
            Map(x => x.FlatFixGroupName).Column("FLAT_FIX_GROUP_NAME").Length(100);
            Map(x => x.GroupAttribute).Column("GROUP_ATTRIBUTE").Length(100);
            Map(x => x.GroupAttributePattern).Column("GROUP_ATTRIBUTE_PATTERN").Length(50);
            Map(x => x.CreateGroupFromStartNode).Column("CREATE_GROUP_FROM_START_NODE").Not.Nullable().Length(1);
            Map(x => x.ObjectsTypeToSync).Column("OBJECTS_TYPE_TO_SYNC").Not.Nullable().CustomType(typeof(LdapObjectsTypeToSync));
            // Inverse means SYNC_DEF_ID is written from each child's side, so a child must point
            // back at its definition. AllDeleteOrphan also deletes any child that is removed from
            // the collection.
            HasMany(x => x.SyncEntities).KeyColumn("SYNC_DEF_ID").Inverse().Cascade.AllDeleteOrphan();

            Map(x => x.SetDefaultGroup).Column("SET_DEFAULT_GROUP").Not.Nullable().Length(1);
            Map(x => x.DuringReset).Column("DURING_RESET").Not.Nullable().Length(1);
            Map(x => x.ByInterval).Column("BY_INTERVAL").Not.Nullable().Length(1);
            Map(x => x.StartFrom).Column("START_FROM").Not.Nullable().Length(2);
            Map(x => x.NextRunTime).Column("NEXT_RUN_TIME").Nullable();
        }
    }
}
