/*
 * Maps a FeatureUserGroup to CSV columns for a single grouping choice. The constructor adds only
 * the referenced map that matches the given FilterGroupingItem, so a row carries feature, user or
 * group columns, never more than one of these sets. FeatureVendorServerMap and GroupMap supply the
 * nested columns for the feature and group cases.
 */
using CsvHelper.Configuration;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    internal class FeatureUserGroupMap : ClassMap<FeatureUserGroup>
    {
        public FeatureUserGroupMap(FilterGroupingItem fgi)
        {
            // Any other FilterGroupingItem value adds no reference, so the object contributes no
            // columns at all.
            switch (fgi)
            {
                case FilterGroupingItem.Feature:
                    References<FeatureVendorServerMap>(m => m.FeatureVendorServer);
                    break;
                case FilterGroupingItem.User:
                    References<UserMap>(m => m.User);
                    break;
                case FilterGroupingItem.Group:
                    References<GroupMap>(m => m.Group);
                    break;
            }
        }
    }

    internal class FeatureVendorServerMap : ClassMap<FeatureVendorServer>
    {
        public FeatureVendorServerMap()
        {
            Map(m => m.Feature);
            Map(m => m.Version);
            Map(m => m.Vendor);
            Map(m => m.Server);
            Map(m => m.LicenseType);
            Map(m => m.AdditionalKey);
        }
    }

    internal class GroupMap : ClassMap<GroupVO>
    {
        public GroupMap()
        {
            // ID is left out of the output, so only the group name and enabled flag are written.
            Map(m => m.ID).Ignore();
            Map(m => m.Name).Name("Group Name");
            Map(m => m.Enabled).Name("Enabled");
        }
    }
}
