/*
 * Column maps for the two license-usage export records. Each writes its own fields first and then
 * the FeatureUserGroup columns picked by the grouping value, which is passed on to
 * FeatureUserGroupMap.
 */
using CsvHelper.Configuration;
using BravaTia.Server.Logic.Export.Csv.Converters;
using BravaTia.Server.Logic.Export.VO;
using BravaTia.Server.VO;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    internal class LicenseUsageAggregateMap : ClassMap<LicenseUsageAggregateExport>
    {
        public LicenseUsageAggregateMap(FilterGroupingItem fgi)
        {
            Map(m => m.Time);
            Map(m => m.Max);
            Map(m => m.Min);
            Map(m => m.Total);
            // Avg goes through DoubleConverter, so it is written in the culture's N format; the
            // int columns use the default conversion.
            Map(m => m.Avg).TypeConverter<DoubleConverter>();

            References<FeatureUserGroupMap>(m => m.FeatureUserGroup, fgi);
        }
    }

    internal class LicenseUsageChangePointsMap : ClassMap<LicenseUsageChangePointsExport>
    {
        public LicenseUsageChangePointsMap(FilterGroupingItem fgi)
        {
            Map(m => m.Date);
            Map(m => m.Level);
            Map(m => m.Total);

            References<FeatureUserGroupMap>(m => m.FeatureUserGroup, fgi);
        }
    }
}
