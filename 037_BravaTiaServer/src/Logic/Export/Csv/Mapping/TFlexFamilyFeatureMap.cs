/*
 * Writes each family feature with its family's columns, taken from TFlexFamilyMap, plus the
 * feature name.
 */
using CsvHelper.Configuration;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    public class TFlexFamilyFeatureMap : ClassMap<TFlexFamilyFeature>
    {
        public TFlexFamilyFeatureMap()
        {
            References<TFlexFamilyMap>(ff => ff.Family);

            Map(ff => ff.FeatureName);
            
        }
    }
}
