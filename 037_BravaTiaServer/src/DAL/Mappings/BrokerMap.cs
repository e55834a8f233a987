/*
 * Maps Broker to the brokers table with scalar columns only and no associations; IDs come from the
 * native generator, which uses the GEN_BROKERS_ID generator on databases that have one.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	class BrokerMap : ClassMap<Broker>
	{
		public BrokerMap()
		{
			Table(Tables.JALDEREN_BROKERS);
			LazyLoad();

			///////////////
			//// Identity
			///////////////
			Id(x => x.ID).GeneratedBy.Native("GEN_BROKERS_ID");

			///////////////
			//// Simple Properties
			///////////////
			Map(x => x.BrokerVersion, "BROKER_VERSION").Length(20).Not.Nullable();
			Map(x => x.Hostname, "HOSTNAME").Length(50).Not.Nullable();
			Map(x => x.InstallationPath, "INSTALLATION_PATH").Length(250);
			Map(x => x.Ip, "IP").Length(20).Not.Nullable();
			Map(x => x.JavaVersion, "JAVA_VERSION").Length(20);
			// LatestStatusDatetime is one of four non-nullable columns, along with BrokerVersion,
			// Hostname and Ip, so all four must be set before a Broker is saved.
			Map(x => x.LatestStatusDatetime, "LATEST_STATUS_DATETIME").Not.Nullable();
			Map(x => x.LocalTime, "LOCAL_TIME");
			Map(x => x.State, "BROKER_STATE").Length(30);
			Map(x => x.TimeZone, "TIME_ZONE").Length(50);
		}
	}
}
