/*
 * Maps one token family feature, with its name and a pending flag. Family is a lazy many-to-one on
 * FAMILY_ID, the key column of TFlexFamilyMap's inverse Features collection.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings.TokenFlex
{
    public class TFlexFamilyFeatureMap : ClassMap<TFlexFamilyFeature>
    {
        public TFlexFamilyFeatureMap()
        {
            Table(Tables.TFLX_FAMILY_FEATS);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_TFLX_FAMILY_FEATURE_ID").Column("ID");
            References(x => x.Family).Column("FAMILY_ID").LazyLoad();
            Map(x => x.IsPending, "IS_PENDING");
            Map(x => x.FeatureName, "FEATURE_NAME");
        }
    }
}
