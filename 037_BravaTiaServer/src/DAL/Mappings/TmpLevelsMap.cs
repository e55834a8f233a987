/*
 * Maps TmpLevels rows, each a flat record of vendor, server, name and a UTC start and end. Group,
 * project and user ids and names are held as plain columns, not entity references.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for TmpLevels table
	/// </summary>
	internal class TmpLevelsMap : ClassMap<TmpLevels>
	{
		/// <summary>
		/// Mapping of TmpLevels table
		/// </summary>
		public TmpLevelsMap()
		{
			Table(Tables.JALDEREN_TMP_LEVELS);
			LazyLoad();
			// NHibernate generates no ID here; the caller must set it before saving.
			Id(x => x.ID).GeneratedBy.Assigned();
			Map(x => x.Vendor).Column("VENDOR");
			Map(x => x.Server).Column("SERVER");
			Map(x => x.Name).Column("NAME");
			Map(x => x.StartUTC).Column("START_UTC");
			Map(x => x.EndUTC).Column("END_UTC");
			Map(x => x.GroupId).Column("GROUP_ID");
			Map(x => x.GroupName).Column("GROUP_NAME");
			Map(x => x.ProjectId).Column("PROJECT_ID");
			Map(x => x.ProjectName).Column("PROJECT_NAME");
			Map(x => x.UserId).Column("USER_ID");
			Map(x => x.UserName).Column("USER_NAME");
		}
	}
}
