/*
 * Persists LDAP domain settings and their sync definitions, and updates write only the columns
 * that changed.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class ConfigLdapDomainMap : ClassMap<ConfigLdapDomain>
	{
		public ConfigLdapDomainMap()
		{
			Table(Tables.JALDEREN_CONFIG_LDAP_DOMAINS);
			LazyLoad();
			DynamicUpdate();
			Id(x => x.Id).GeneratedBy.Native("GEN_CONFIG_LDAP_DOMAINS_ID").Column("ID");
			Map(x => x.Username).Column("USERNAME").Length(50).Not.Nullable();
			// Password may be null, but username may not.
			Map(x => x.Password).Column("PASSWORD").Length(50).Nullable();
			Map(x => x.DomainName).Column("DOMAIN_NAME").Length(255).Not.Nullable();
			Map(x => x.LdapServerType).Column("LDAP_SERVER_TYPE").Not.Nullable();
			Map(x => x.LdapOverSSL).Column("LDAP_OVER_SSL").Not.Nullable();

			// Definitions own DOMAIN_ID. Saves and deletes cascade to them, and definitions
			// removed from the collection are deleted.
			HasMany(x => x.LdapSyncDefs).KeyColumn("DOMAIN_ID").Inverse().Cascade.AllDeleteOrphan();
		}
	}
}
