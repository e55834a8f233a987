/*
 * Persists session idle periods, whose end time may be null.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class SessionIdleTimeMap : ClassMap<SessionIdleTime>
	{
		public SessionIdleTimeMap()
		{
			Table(Tables.JALDEREN_SESSION_IDLE_TIMES);
			LazyLoad();
			Id(x => x.ID).GeneratedBy.Native("GEN_IDLE_ID").Column("ID");
			// Both columns share one key name, which makes a single composite unique constraint. A
			// session can therefore have only one idle period per start time.
			Map(x => x.UsedLicenseID).Column("HISTORY_SESSION_ID").Not.Nullable().UniqueKey("UNQ_JALDEREN_SESSION_IDLE_TIMES");
			Map(x => x.StartIdleUtc).Column("START_IDLE_UTC").Not.Nullable().UniqueKey("UNQ_JALDEREN_SESSION_IDLE_TIMES");
			Map(x => x.EndIdleUtc).Column("END_IDLE_UTC").Nullable();
		}
	}
}
