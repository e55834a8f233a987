/*
 * Maps LMLicenseFile to the license-files table, one row per license file path kept for a parent
 * license server. It records the file's CRC, when it was received, when it became obsolete, and
 * the full license text.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings
{
	public class LMLicenseFileMap : ClassMap<LMLicenseFile>
	{
        public LMLicenseFileMap()
		{
            var databaseType = Settings.Default.db_type;
            Table(Tables.JALDEREN_LM_LICENSE_FILES);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_FILE_ID").Column("ID");

            // The path is required and limited to 255 characters.
            Map(x => x.LicenseFilePath).Column("LICENSE_FILE_PATH").Length(255).Not.Nullable();
            Map(x => x.CRC).Column("CRC").Length(100);
            Map(x => x.ReceiveDateUTC).Column("RECEIVE_DATE_UTC");
            Map(x => x.ObsoletionDate).Column("OBSOLETION_DATE_UTC");
            // StringClob lets the text go past ordinary string limits. nvarchar(max) is the column
            // type used when the schema is generated.
            Map(x => x.LicenseText).Column("LICENSE_TEXT").CustomType("StringClob").CustomSqlType("nvarchar(max)");

            // No fetch or cascade options are given, so the server is loaded by NHibernate's
            // defaults.
            References(x => x.ParentServer).Column("LICENSE_SERVER_ID");
        }
	}
}
