/*
 * Maps default token families, each with a vendor, a token rate and a lazily loaded features
 * collection keyed by FAMILY_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings.TokenFlex
{
    public class TFlexFamilyDefaultMap : ClassMap<TFlexFamilyDefault>
    {
        public TFlexFamilyDefaultMap()
        {
            Table(Tables.TFLX_FAMILIES_DEFAULT);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_TFLX_FAMILY_DEFAULT_ID").Column("ID");
            Map(x => x.FamilyName, "FAMILY_NAME");
            Map(x => x.Vendor, "VENDOR");
            Map(x => x.TokenRate, "TOKEN_RATE");

            // Features are saved and deleted with the family, removed ones are deleted, and
            // FAMILY_ID is written from the feature side.
            HasMany(x => x.Features).KeyColumn("FAMILY_ID").Cascade.AllDeleteOrphan().Inverse().LazyLoad();
        }
    }
}
