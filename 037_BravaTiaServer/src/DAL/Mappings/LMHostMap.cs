/*
 * Maps the LMHost entity to its host table with Fluent NHibernate, taking new ids from the
 * GEN_LM_HOST_ID native generator. Each host row must point at a license server, which is loaded
 * with it in a join. The host owns four child collections keyed on its id, and the children are
 * saved and deleted along with it.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL.Mappings
{
	public class LMHostMap : ClassMap<LMHost>
	{
		public LMHostMap()
		{
			Table(Tables.JALDEREN_LM_HOSTS);
			LazyLoad();
			Id(x => x.ID).GeneratedBy.Native("GEN_LM_HOST_ID");
			Map(x => x.Hostname, "HOSTNAME");
			Map(x => x.Port, "PORT");
			Map(x => x.LoginPassword, "LOGIN_PASSWORD");
			// SERVER_ID must be set, and a missing server row throws instead of giving null.
			// Saving a host never cascades to its server.
			References(x => x.LicServer, "SERVER_ID")
				.Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.False).Not.Nullable();
			// Inverse means each uptime row writes HOST_ID itself. AllDeleteOrphan deletes a row
			// once it is taken out of the bag or its host is deleted. The three bags below follow
			// the same rule.
			HasMany(x => x.LmUptimes).AsBag().KeyColumn("HOST_ID").Inverse().Cascade.AllDeleteOrphan();
			HasMany(x => x.BrokerLmPortStatuses).AsBag().KeyColumn("HOST_ID").Inverse().Cascade.AllDeleteOrphan();
			HasMany(x => x.FilesForDownload).AsBag().KeyColumn("LMHOST_ID").Inverse().Cascade.AllDeleteOrphan();
			HasMany(x => x.BrokerLmCommands).AsBag().KeyColumn("HOST_ID").Inverse().Cascade.AllDeleteOrphan();
		}
	}
}
