/*
 * Maps ConsoleAlert rows: title, severity, delivery time, description, source and message type,
 * plus the owning license server.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using System;

namespace BravaTia.Server.DAL.Mappings
{
    public class ConsoleAlertMap : ClassMap<ConsoleAlert>
	{
		public ConsoleAlertMap()
		{
			this.Table(Tables.JALDEREN_EASYADMIN_ALERTS);
			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_EASYADMIN_ALERT_ID").Column("ID");

			Map(x => x.AlertTitle).Column("ALERT_TITLE");
			Map(x => x.Severity).Column("ALERT_SEVERITY");
			Map(x => x.DeliveryTimeUTC).Column("DELIVERY_TIME_UTC");
			// Description is a lazy property, read by a separate query on first access.
			Map(x => x.Description).LazyLoad().Column("DESCRIPTION");
			// AlertSource and ConsoleAlertMessageType are stored as their underlying numeric
			// values.
			Map(x => x.Source).CustomType<AlertSource>().Column("SOURCE");
			Map(x => x.MessageType).CustomType<ConsoleAlertMessageType>().Column("MESSAGE_TYPE");

			// The server is join-fetched eagerly with every alert; a LICENSE_SERVER_ID with no row
			// throws.
			References(x => x.ParentServer).Column("LICENSE_SERVER_ID").LazyLoad(Laziness.False).Fetch.Join().NotFound.Exception();
		}
	}
}
