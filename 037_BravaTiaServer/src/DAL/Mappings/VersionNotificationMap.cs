/*
 * Records when a new version notification was given and which version it named.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class VersionNotificationMap : ClassMap<VersionNotification>
	{
		public VersionNotificationMap()
		{
			Table(Tables.JALDEREN_NEW_VER_NOTIFICATIONS);
			LazyLoad();
			// The key column defaults to the property name ID.
			Id(x => x.ID).GeneratedBy.Native("GEN_NEW_VER_NOTIFICATIONS");
			Map(x => x.NotificationDate).Column("NOTIFICATION_DATE_UTC");
			Map(x => x.Version).Column("VER");
		}
	}
}
