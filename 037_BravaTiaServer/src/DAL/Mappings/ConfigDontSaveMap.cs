/*
 * Maps ConfigDontSave entries, each holding one DIR_PATH value, with IDs from the native generator
 * GEN_JALDEREN_CONFIG_DO_NOT_SAVE_ID and no associations.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class ConfigDontSaveMap : ClassMap<ConfigDontSave>
	{
        public ConfigDontSaveMap()
		{
            Table(Tables.JALDEREN_CONFIG_DO_NOT_SAVE);
			LazyLoad();

			/////////////
			// IDs
			/////////////
            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_CONFIG_DO_NOT_SAVE_ID").Column("ID");

			/////////////
			// properties
			/////////////
            Map(x => x.DirPath, "DIR_PATH");
        }
    }
}
