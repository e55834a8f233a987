/*
 * Maps sent alerts: title, severity and UTC delivery time.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class AlertMap : ClassMap<Alert>
    {
        public AlertMap()
        {
            Table(Tables.JALDEREN_ALERTS);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_ALERT_ID");

            Map(x => x.AlertTitle).Column("ALERT_TITLE");
            Map(x => x.Severity).Column("ALERT_SEVERITY");            
            Map(x => x.DeliveryTimeUTC).Column("DELIVERY_TIME_UTC");

            // Destinations load lazily and are owned by AlertDestination's ALERT_ID reference.
            // Deleting an alert, or dropping a destination from the bag, deletes those rows.
            HasMany(x => x.Destinations).AsBag().LazyLoad().KeyColumn("ALERT_ID").Inverse().
            Cascade.AllDeleteOrphan();
        }        
    }
}
