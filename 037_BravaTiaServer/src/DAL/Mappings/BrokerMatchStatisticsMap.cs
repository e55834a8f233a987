/*
 * Maps BrokerMatchStatistics with three counter columns; the ID generator is Assigned, so callers
 * must set ID before saving because NHibernate generates none.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class BrokerMatchStatisticsMap : ClassMap<BrokerMatchStatistics>
	{
		public BrokerMatchStatisticsMap()
		{
			Table(Tables.BROKER_MATCH_STATISTICS);
			LazyLoad();

			/////////////
			// mappings
			/////////////
			Id(x => x.ID).GeneratedBy.Assigned().Column("ID");

			Map(x => x.FailureCounter, "FAILURE_COUNT");
			Map(x => x.InsertCounter, "INSERT_COUNT");
			Map(x => x.UpdateCounter, "UPDATE_COUNT");
		}
	}
}
