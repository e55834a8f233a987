/*
 * Maps LicenseServer, the full record for one license server, to its table. The row covers its
 * identity and time zone, last status, sampling and triad or cluster settings, license manager
 * type, and several flags. Loading a server loads its hosts at once. Those hosts in turn bring
 * their own child collections, so deleting a server cascades down through hosts to their uptimes,
 * port statuses, commands and download files.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL.Mappings
{
    public class LicenseServerMap : ClassMap<LicenseServer>
    {
        public LicenseServerMap()
        {
            Table(Tables.JALDEREN_LICENSE_SERVERS);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_SERVER_ID");
            Map(x => x.Description, "DESCRIPTION");
            Map(x => x.TimeZone, "TIME_ZONE");
            Map(x => x.Status, "STATUS_CODE");
            Map(x => x.StatusDescription, "STATUS_DESCRIPTION");
            Map(x => x.StatusDateUTC, "STATUS_DATE_UTC");
            Map(x => x.Enabled, "ENABLED");
            Map(x => x.SampleRate, "SAMPLE_RATE");
            Map(x => x.IsTriad, "IS_TRIAD");
            Map(x => x.ClusterName, "CLUSTER_NAME");
            Map(x => x.VendorName, "VENDOR");
            Map(x => x.LmType, "LICENSE_MANAGER");
            Map( x => x.HasLicenseFile, "HAS_LICENSE_FILE");
            Map(x => x.ServerSideSampling, "SERVER_SIDE_SAMPLING");
            Map(x => x.InsertDateUTC, "INSERT_DATE_UTC");
            Map(x => x.RecentSuccessfulQueryDateUTC, "RECENT_SUCC_QUERY_DATE_UTC");
            Map(x => x.ShowAllocations, "SHOW_ALLOCATIONS");
            // The same column is also mapped by LicenseServerLicenseValidUntilMap. Changes made
            // through both entities in one session can overwrite each other.
            Map(x => x.LicensesValidUntil, "LICENSES_VALID_UNTIL");
            Map(x => x.ConfigurationIsDirty, "CONFIGURATION_IS_DIRTY");
            Map(x => x.RelatedServersExist, "RELATED_SERVERS_EXIST");
            // ReadOnly keeps inserts and updates of LicenseServer from touching this column.
            // Changes go through LicenseServerLog instead.
            Map(x => x.MaxFullLogTime, "MAX_FULL_LOGGING_TIME").Nullable().ReadOnly();
            Map(x => x.IsTokenEnabled, "IS_TOKEN_ENABLED");
            // Not.LazyLoad fills the bag whenever a server loads. Each host writes SERVER_ID
            // itself. A host removed from the bag is deleted.
            HasMany(x => x.LMHosts).Not.LazyLoad().AsBag().KeyColumn("SERVER_ID").Inverse().Cascade.AllDeleteOrphan();
        }
    }
}
