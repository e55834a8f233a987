/*
 * Maps ConfigLdapSyncDays rows, each tying an LDAP sync definition (SYNC_DEF_ID) to a non-null
 * one-character WEEK_DAY.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class ConfigLdapSyncDaysMap : ClassMap<ConfigLdapSyncDays>
	{
		public ConfigLdapSyncDaysMap()
		{
			this.Table(Tables.JALDEREN_CONFIG_LDAP_SYNC_DAYS);
			// DynamicUpdate makes UPDATE statements list only changed columns.
			DynamicUpdate();
			LazyLoad();

			this.Id(x => x.Id).GeneratedBy.Native("GEN_CONF_LDAP_SYN_DAYS_ID").Column("ID");

			this.References(x => x.LdapSyncDef).Column("SYNC_DEF_ID");
			this.Map(x => x.WeekDay).Column("WEEK_DAY").Not.Nullable().Length(1);
		}
	}
}
