/*
 * Sets fixed headers and column positions for NNU usage and allocation exports. Index sets each
 * column's position explicitly, so the order of the Map calls does not decide where a column
 * lands.
 */
using BravaTia.Server.Services.DataContracts.NNU;
using CsvHelper.Configuration;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    public class NNUUsageExportMap : ClassMap<NNUUsage>
    {
        public NNUUsageExportMap()
        {
            // Usage rows lead with the user name, followed by vendor, server, feature, version,
            // asset info, formatted usage and quantity at positions 0 to 7.
            Map(nnu => nnu.UserName).Name("User Name").Index(0);
            Map(nnu => nnu.Vendor).Name("Vendor").Index(1);
            Map(nnu => nnu.ServerName).Name("Server Name").Index(2);
            Map(nnu => nnu.FeatureName).Name("Feature").Index(3);
            Map(nnu => nnu.Version).Name("Version").Index(4);
            Map(nnu => nnu.AssetInfo).Name("Asset Info").Index(5);
            Map(nnu => nnu.UsageInDateFormat).Name("Usage").Index(6);
            Map(nnu => nnu.Quantity).Name("Quantity").Index(7);
        }
    }

    public class NNUAllocationExportMap : ClassMap<NNUAllocation>
    {
        public NNUAllocationExportMap()
        {
            // Allocation rows have no user column, so vendor starts at position 0.
            Map(nnu => nnu.Vendor).Name("Vendor").Index(0);
            Map(nnu => nnu.ServerName).Name("Server").Index(1);
            Map(nnu => nnu.FeatureName).Name("Feature").Index(2);
            Map(nnu => nnu.Version).Name("Version").Index(3);
            Map(nnu => nnu.AssetInfo).Name("Asset Info").Index(4);
            Map(nnu => nnu.Quantity).Name("Quantity").Index(5);
            Map(nnu => nnu.Allocated).Name("Allocated").Index(6);
            // The Available member appears under the header "Available Licenses".
            Map(nnu => nnu.Available).Name("Available Licenses").Index(7);
        }
    }
}
