/*
 * Maps BrokerLmPortStatus to its table with NHibernate: six scalar columns plus the parent host,
 * which is always join-fetched eagerly on HOST_ID and throws if that host row is missing.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using System;

namespace BravaTia.Server.DAL.Mappings
{
	class BrokerLmPortStatusMap : ClassMap<BrokerLmPortStatus>
	{
		public BrokerLmPortStatusMap()
		{
			Table(Tables.BROKER_LM_PORT_STATUS);
			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_BROKER_LM_STATUS_ID");

			// properties
			Map(x => x.LatestStartTime, "LATEST_START_TIME");
			Map(x => x.OfflineHandledTimeUTC, "OFFLINE_HANDLED_TIME_UTC");
			Map(x => x.SampleInterval, "SAMPLE_INTERVAL");
			Map(x => x.SendTimeUtc, "SEND_TIME_UTC");
			Map(x => x.Status, "STATUS");
			Map(x => x.VendorStatusMessage, "VENDORS_STATUS_MESSAGE");

			// many-to-one references
			References(x => x.ParentHost).Column("HOST_ID").Not.LazyLoad().Fetch.Join().NotFound.Exception();
		}
	}
}
