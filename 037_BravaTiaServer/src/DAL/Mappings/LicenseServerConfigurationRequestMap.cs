/*
 * Maps license server configuration requests to JALDEREN_LICENSE_SERVER_CONFIG_REQUEST. Each row
 * holds the target server id as a plain value, a UTC request time and the request itself.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for LicenseServersConfiguration table
	/// </summary>
	internal class LicenseServerConfigurationRequestMap : ClassMap<LicenseServerConfigurationRequest>
	{
		/// <summary>
		/// Mapping of LicenseServersConfiguration table
		/// </summary>
		public LicenseServerConfigurationRequestMap()
		{
			Table(Tables.JALDEREN_LICENSE_SERVER_CONFIG_REQUEST);
			LazyLoad();
			Id(x => x.ID).GeneratedBy.Native("GEN_LICSRV_CONFIG_REQUEST_ID");
			Map(x => x.LicenseServerId).Column("LICENSE_SERVER_ID");
			Map(x => x.RequestTimeUtc).Column("REQUEST_TIME_UTC");
			// The column value is converted through LicenseServerRequest as an NHibernate custom
			// type, so that type decides how the value is stored.
			Map(x => x.Request).Column("REQUEST").CustomType<LicenseServerRequest>();
		}
	}
}
