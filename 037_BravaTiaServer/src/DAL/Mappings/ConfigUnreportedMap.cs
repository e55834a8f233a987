/*
 * Maps ConfigUnreported entries, each holding a single NAME value, with IDs from the native
 * generator GEN_JALDEREN_CONFIG_UNREPORTED_ID and no associations.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class ConfigUnreportedMap : ClassMap<ConfigUnreported>
	{
        public ConfigUnreportedMap()
		{
            Table(Tables.JALDEREN_CONFIG_UNREPORTED);
			LazyLoad();

			/////////////
			// IDs
			/////////////
            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_CONFIG_UNREPORTED_ID").Column("ID");

			/////////////
			// properties
			/////////////
            Map(x => x.Name, "NAME");
        }
    }
}
