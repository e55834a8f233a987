/*
 * Maps one feature name of a default token family. Its lazy Family link on FAMILY_ID writes the
 * key for TFlexFamilyDefaultMap's inverse Features collection.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Mappings.TokenFlex
{
    public class TFlexFamilyFeatureDefaultMap : ClassMap<TFlexFamilyFeatureDefault>
    {
        public TFlexFamilyFeatureDefaultMap()
        {
            Table(Tables.TFLX_FAMILY_FEATS_DEFAULT);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_TFLX_FAMILY_FEATURE_DEF_ID").Column("ID");
            References(x => x.Family).Column("FAMILY_ID").LazyLoad();
            Map(x => x.FeatureName, "FEATURE_NAME");
        }
    }
}
