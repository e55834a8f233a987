/*
 * Maps a header view of the license inventory table that holds vendor, name, version and DupGroup,
 * plus the license server header it belongs to.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    class LicenseHeaderMap : ClassMap<LicenseHeader>
    {
        public LicenseHeaderMap()
        {
            Table(Tables.JALDEREN_LICENSE_INVENTORY);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_ID");

            Map(x => x.Vendor, "VENDOR");
            Map(x => x.Name, "NAME");
            Map(x => x.Version, "VERSION");
            Map(x => x.DupGroup, "DUP_GROUP").CustomType<FLEXlmDupGroup>().Nullable();
            // Fetched in the same query through a join and never proxied. A LICENSE_SERVER_ID with
            // no matching server row throws instead of yielding null.
            References(x => x.ParentServerHeader)
                .Column("LICENSE_SERVER_ID")
                .Fetch.Join()
                .NotFound.Exception()
                .LazyLoad(Laziness.False)
                .Cascade.None();
        }
    }
}
