/*
 * Maps an option file onto its table, covering its settings and full file text, its license server
 * and its groups. The owning license server is fetched eagerly in the same query. Host groups and
 * groups are linked through two join tables and stay unloaded until they are touched.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Основная таблица - Параметры лицензиий
    /// </summary>
    class OptionFileMap : ClassMap<Domain.OptionFile>
    {
        /// <summary>
        /// Rows live in the table named by Tables.JALDEREN_OPTION_FILES; ids come from the
        /// GEN_OPTION_FILE_ID generator through the native strategy.
        /// </summary>
        public OptionFileMap()
        {
            Table(Tables.JALDEREN_OPTION_FILES);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPTION_FILE_ID");

            Map(x => x.Vendor, "VENDOR");
            Map(x => x.Description, "FILE_DESCRIPTION");
            Map(x => x.FilePath, "LOCAL_PATH");
            Map(x => x.RecentUploadTimeUTC, "RECENT_UPLOAD_TIME_UTC");
            Map(x => x.CrcCheckTimeUTC, "CRC_CHECK_TIME_UTC");
            Map(x => x.IsModified, "IS_MODIFIED");
            Map(x => x.EnableAutoUpdate, "ENABLE_AUTO_UPDATE");
            Map(x => x.UpdateTime, "UPDATE_TIME");
            Map(x => x.LastModified, "LAST_MODIFIED");
            Map(x => x.OverrideOnLicenseServer, "OVERRIDE_ON_LICENSE_SERVER");
            // StringClob handles the text as a large object, and nvarchar(max) sets the column
            // type used when the schema is generated.
            Map(x => x.FileText).Column("FILE_TEXT").CustomType("StringClob").CustomSqlType("nvarchar(max)");
            Map(x => x.Crc, "CRC");
            // If LICENSE_SERVER_ID points at no server row, loading throws instead of leaving
            // ParentServer null.
            References(x => x.ParentServer, "LICENSE_SERVER_ID")
                .Fetch
                .Join()
                .NotFound
                .Exception()
                .LazyLoad(Laziness.False);
                
            // Cascade none means that saving or deleting a file writes only the link rows and
            // never the host groups themselves.
            HasManyToMany(x => x.HostGroups)
                .Table(Tables.JALDEREN_OPTION_FILE_HOSTGROUP)
                .ParentKeyColumn("OPT_FILE_ID")
                .ChildKeyColumn("HOSTGROUP_ID")
                .LazyLoad()
                .Cascade
                .None();

            // The same rule holds for groups: only the link rows in this join table follow the
            // file.
            HasManyToMany(x => x.Groups)
                .Table(Tables.JALDEREN_OPTION_FILE_GROUP)
                .ParentKeyColumn("OPT_FILE_ID")
                .ChildKeyColumn("GROUP_ID")
                .LazyLoad()
                .Cascade
                .None();
        }
    }
}
