/*
 * Writes a token-flex family as Vendor, Family Name, Token Rate and Features, the last taken from
 * its feature list string.
 */
using CsvHelper.Configuration;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    public class TFlexFamilyMap : ClassMap<TFlexFamily>
    {
        public TFlexFamilyMap()
        {
            Map(fd => fd.Vendor);
            Map(fd => fd.FamilyName).Name("Family Name");
            Map(fd => fd.TokenRate).Name("Token Rate");
            Map(fd => fd.FeaturesString).Name("Features");
        }
    }
}
