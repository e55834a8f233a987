/*
 * Maps one delivery address of a sent alert, with its destination type, to the parent alert
 * through ALERT_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    internal class AlertDestinationMap : ClassMap<AlertDestination>
    {
        public AlertDestinationMap()
        {
            Table(Tables.JALDEREN_ALERTS_DESTINATIONS);

            LazyLoad();
            
            Id(x => x.ID).GeneratedBy.Native("GEN_ALERT_DESTINATION_ID");

            Map(x => x.DestinationAddress).Column("DESTINATION_ADDRESS");
            Map(x => x.DestinationType).Column("DESTINATION_TYPE");
            // The parent alert is join-fetched. A row whose ALERT_ID matches no alert throws on
            // load instead of leaving ParentAlert null.
            References(x => x.ParentAlert).Column("ALERT_ID").LazyLoad(Laziness.Proxy).Fetch.
                Join().
                NotFound.Exception();            
        }        
    }
}
