/*
 * Maps requests to shut down an application, each with a UTC request time and a used-license id.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    internal class AppShutdownRequestMap : ClassMap<AppShutdownRequest>
    {
        public AppShutdownRequestMap()
        {
            Table(Tables.JALDEREN_SHUTDOWN_REQUESTS);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_SHUTDOWN_REQUESTS");

            Map(x => x.RequestTimeUTC).Column("REQUEST_DATE_UTC");
            // The license is stored as a plain id rather than a reference, so no entity is loaded
            // or checked.
            Map(x => x.UsedLicenseID).Column("LICENSE_IN_USE_ID");            
        }        
    }
}
