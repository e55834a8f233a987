/*
 * Maps a second narrow entity onto the license servers table that carries only id, description and
 * MAX_FULL_LOGGING_TIME. It is used to work on logging settings apart from LicenseServer.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL.Mappings
{
    public class LicenseServerLogMap : ClassMap<LicenseServerLog>
    {
        public LicenseServerLogMap()
        {
            Table(Tables.JALDEREN_LICENSE_SERVERS);
            LazyLoad();
            Id(x => x.ID);
            Map(x => x.Description, "DESCRIPTION");
            // LicenseServerMap maps this column read-only, so this mapping is the shown way to
            // write it.
            Map(x => x.MaxFullLogTime, "MAX_FULL_LOGGING_TIME").Nullable();
        }
    }
}
