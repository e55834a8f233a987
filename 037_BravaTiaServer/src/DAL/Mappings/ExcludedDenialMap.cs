/*
 * Maps ExcludeDenial rows holding a license server ID, error message and major error code, all as
 * plain columns with no associations.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	class ExcludedDenialMap : ClassMap<ExcludeDenial>
	{
		public ExcludedDenialMap()
		{
			Table(Tables.JALDEREN_CONFIG_EXCLUDE_DENIALS);
			LazyLoad();

			Id(x => x.ID, "ID").GeneratedBy.Native("GEN_CONFIG_EXCLUDE_DENIALS_ID");
			Map(x => x.LicenseServerID, "LICENSE_SERVER_ID");
			Map(x => x.DenialErrorMsg, "ERR_MESSAGE");
			Map(x => x.DenialMajorErr, "MAJOR_ERR");
		}
	}
}
