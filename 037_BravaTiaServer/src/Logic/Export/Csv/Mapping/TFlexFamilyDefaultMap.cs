/*
 * Writes token-flex family defaults as Vendor, Family Name, Token Rate and Features columns, using
 * the string form of the feature list.
 */
using CsvHelper.Configuration;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    public class TFlexFamilyDefaultMap : ClassMap<TFlexFamilyDefault>
    {
        public TFlexFamilyDefaultMap()
        {
            Map(fd => fd.Vendor);
            Map(fd => fd.FamilyName).Name("Family Name");
            Map(fd => fd.TokenRate).Name("Token Rate");
            Map(fd => fd.FeaturesString).Name("Features");
           
        }
    }
}
