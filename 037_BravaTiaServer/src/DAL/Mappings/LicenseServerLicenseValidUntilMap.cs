/*
 * Maps a narrow entity onto the license servers table that carries only the id and the
 * LICENSES_VALID_UNTIL date. That date can then be read or set without loading the whole
 * LicenseServer.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL.Mappings
{
    public class LicenseServerLicenseValidUntilMap : ClassMap<LicenseServerLicenseValidUntil>
    {
        public LicenseServerLicenseValidUntilMap()
        {
            Table(Tables.JALDEREN_LICENSE_SERVERS);
            LazyLoad();
            Id(x => x.ID);
            // Nullable, so a server with no stored date gives null here.
            Map(x => x.ValidUntil, "LICENSES_VALID_UNTIL").Nullable();
        }
    }
}
