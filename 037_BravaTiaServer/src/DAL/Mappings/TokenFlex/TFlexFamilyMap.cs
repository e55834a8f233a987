/*
 * Maps token families with a vendor, a token rate, default, unassigned and pending flags, and a
 * DATE_FROM to DATE_TO period.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings.TokenFlex
{
    public class TFlexFamilyMap : ClassMap<TFlexFamily>
    {
        public TFlexFamilyMap()
        {
            Table(Tables.TFLX_FAMILIES);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_TFLX_FAMILY_ID").Column("ID");
            Map(x => x.FamilyName, "FAMILY_NAME");
            Map(x => x.Vendor, "VENDOR");
            Map(x => x.TokenRate, "TOKEN_RATE");
            Map(x => x.IsDefault, "IS_DEFAULT");
            Map(x => x.IsUnassigned, "IS_UNASSIGNED");
            Map(x => x.IsPending, "IS_PENDING");
            Map(x => x.DateFrom, "DATE_FROM");
            Map(x => x.DateTo, "DATE_TO");

            // Every operation cascades to the features, and a feature removed from the collection
            // is deleted. FAMILY_ID is written from each feature's Family reference.
            HasMany(x => x.Features).KeyColumn("FAMILY_ID").Cascade.AllDeleteOrphan().Inverse().LazyLoad();
        }
    }
}
