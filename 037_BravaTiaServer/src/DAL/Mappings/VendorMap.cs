/*
 * Persists vendors with a generated ID and a required name of up to 100 characters.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class VendorMap : ClassMap<Vendor>
	{
		public VendorMap()
		{
			Table(Tables.JALDEREN_VENDORS);
			LazyLoad();
			Id(x => x.Id).GeneratedBy.Native("GEN_VENDOR_ID").Column("ID");
			Map(x => x.Name).Column("NAME").Length(100).Not.Nullable();
		}
	}
}
