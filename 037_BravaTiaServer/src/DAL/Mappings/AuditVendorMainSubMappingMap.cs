/*
 * Maps each sub vendor name to its main vendor name, lazily loaded.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class AuditVendorMainSubMappingMap : ClassMap<AuditVendorMainSubMapping>
	{
		public AuditVendorMainSubMappingMap()
		{
			Table(Tables.JALDEREN_AUDIT_MAIN_SUB_VENDORS);

			LazyLoad();
			
			// Keyed by sub vendor name, so one sub vendor has one main vendor.
			Id(x => x.SubVendorName).Column("SUB_VENDOR_NAME").Length(100).Not.Nullable();
			Map(x => x.MainVendorName).Column("MAIN_VENDOR_NAME").Length(100).Not.Nullable();
		}
	}
}
