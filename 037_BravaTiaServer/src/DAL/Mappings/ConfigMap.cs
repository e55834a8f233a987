/*
 * Maps Config rows as name, type, value and category entries.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class ConfigMap : ClassMap<Config>
	{
		public ConfigMap()
		{
			Table(Tables.JALDEREN_CONFIG);
			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_CONFIG_ID").Column("ID");

			Map(x => x.ConfigName, "CONFIG_NAME");
			Map(x => x.ConfigType, "CONFIG_TYPE");
			Map(x => x.ConfigVal, "CONFIG_VAL");
			// CustomType(typeof(int)) stores ConfigCategory in the column as an int.
			Map(x => x.ConfigCategory, "CONFIG_CATEGORY").CustomType(typeof(int));
		}
	}
}
