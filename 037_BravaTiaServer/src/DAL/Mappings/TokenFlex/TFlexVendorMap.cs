/*
 * Maps token vendors with a description, an initialised flag, a grace time, the last init date and
 * the UTC date of the latest successful computation.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings.TokenFlex
{
    public class TFlexVendorMap : ClassMap<TFlexVendor>
    {
        public TFlexVendorMap()
        {
            Table(Tables.TFLX_VENDORS);
            // Class-level lazy loading can return proxies, so the entity's mapped members must be
            // overridable.
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_TFLX_VENDORS_ID").Column("ID");
            Map(x => x.Vendor, "VENDOR");
            Map(x => x.Description, "DESCRIPTION");
            Map(x => x.IsInitialized, "IS_INITIALIZED");
            Map(x => x.GraceTime, "GRACE_TIME");
            Map(x => x.LastInitDate, "LAST_INIT_DATE");
            Map(x => x.RecentSuccessfulComputationDateUTC, "RECENT_SUCC_COMP_DATE_UTC");

        }
    }
}
