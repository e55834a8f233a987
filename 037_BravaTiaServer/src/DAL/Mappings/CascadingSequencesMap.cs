/*
 * Maps CascadingSequence rows as product, feature and vendor triples, with IDs from the native
 * generator GEN_JALDEREN_CASCADING_SEQUENCES_ID and no associations.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class CascadingSequencesMap : ClassMap<CascadingSequence>
	{
		public CascadingSequencesMap()
		{
			this.Table(Tables.JALDEREN_CASCADING_SEQUENCES);
			LazyLoad();

			this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_CASCADING_SEQUENCES_ID").Column("ID");

			this.Map(x => x.Product).Column("PRODUCT");
			this.Map(x => x.Feature).Column("FEATURE");
			this.Map(x => x.Vendor).Column("VENDOR");
		}
	}
}
