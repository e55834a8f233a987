/*
 * Maps LicenseQuantity, a quantity for a license that holds over a UTC date range, to its table.
 * It links back to the owning License through LICENSE_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL.Mappings
{
    public class LicenseQuantityMap : ClassMap<LicenseQuantity>
    {
        public LicenseQuantityMap()
        {
            Table(Tables.JALDEREN_LICENSE_QUANTITIES);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_QUANTITY_ID");
            Map(x => x.Quantity, "QUANTITY");
            Map(x => x.DateFromUTC, "DATE_FROM_UTC");
            Map(x => x.DateToUTC, "DATE_TO_UTC");
            // The license is joined or proxied the same way as for procurements. A dangling
            // LICENSE_ID throws when loaded.
            References(x => x.ParentLicense, "LICENSE_ID")
                .Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
        }
    }
}
