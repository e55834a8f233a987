/*
 * Maps a license server row for NHibernate: LicenseServer carries the columns and LicenseServerMap
 * binds each property to its column, in a table whose name TableCase lowercases for MySQL. Flags
 * are single characters, and the constructor presets two of them for new objects.
 */
using FluentNHibernate.Mapping;
using System;

namespace BravaTia.Actions
{
    /// <summary>
    /// Every member is virtual because LazyLoad in the map lets NHibernate hand out proxies that
    /// override them.
    /// </summary>
    public class LicenseServer
    {
        /// <summary>
        /// New instances start with server-side sampling on ('1') and no license file ('0'); rows
        /// loaded from the database overwrite both.
        /// </summary>
        public LicenseServer()
        {
            this.ServerSideSampling = '1';
            this.HasLicenseFile = '0';
        }

        public virtual int ID { get; set; }

        public virtual string Description { get; set; }

        public virtual string TimeZone { get; set; }

        public virtual string Status { get; set; }

        public virtual string StatusDescription { get; set; }

        public virtual DateTime? StatusDateUTC { get; set; }

        public virtual char Enabled { get; set; }

        public virtual int SampleRate { get; set; }

        public virtual char IsTriad { get; set; }

        public virtual string ClusterName { get; set; }

        public virtual string LmType { get; set; }

        public virtual char HasLicenseFile { get; set; }

        public virtual char ServerSideSampling { get; set; }

        public virtual DateTime InsertDateUTC { get; set; }

        public virtual DateTime? RecentSuccessfulQueryDateUTC { get; set; }
    }

    public class LicenseServerMap : ClassMap<LicenseServer>
    {
        public LicenseServerMap()
        {
            Table(PreV3200Action.TableCase("JALDEREN_LICENSE_SERVERS"));
            LazyLoad();
            // Native uses the database's own key generation; the named generator applies where
            // that generation is a sequence or generator.
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_SERVER_ID");
            Map(x => x.Description, "DESCRIPTION");

            Map(x => x.TimeZone, "TIME_ZONE");
            // The property names differ from some columns, e.g. Status is stored in STATUS_CODE
            // and LmType in LICENSE_MANAGER.
            Map(x => x.Status, "STATUS_CODE");
            Map(x => x.StatusDescription, "STATUS_DESCRIPTION");
            Map(x => x.StatusDateUTC, "STATUS_DATE_UTC");
            Map(x => x.Enabled, "ENABLED");
            Map(x => x.SampleRate, "SAMPLE_RATE");
            Map(x => x.IsTriad, "IS_TRIAD");
            Map(x => x.ClusterName, "CLUSTER_NAME");
            Map(x => x.LmType, "LICENSE_MANAGER");
            Map(x => x.HasLicenseFile, "HAS_LICENSE_FILE");
            Map(x => x.ServerSideSampling, "SERVER_SIDE_SAMPLING");
            Map(x => x.InsertDateUTC, "INSERT_DATE_UTC");
            Map(x => x.RecentSuccessfulQueryDateUTC, "RECENT_SUCC_QUERY_DATE_UTC");
        }
    }
}
