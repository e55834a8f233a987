/*
 * Maps TmpAdGroupUsers rows pairing a group name with a user name.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for TmpAdGroupUsers table
	/// </summary>
	internal class TmpAdGroupUsersMap : ClassMap<TmpAdGroupUsers>
	{
		/// <summary>
		/// Mapping of TmpAdGroupUsers table
		/// </summary>
		public TmpAdGroupUsersMap()
		{
			Table(Tables.JALDEREN_TMP_AD_GRP_USRS);
			LazyLoad();
			// The caller must set ID before saving. Sharing one unique-key name puts ID,
			// GROUP_NAME and USER_NAME into a single composite unique constraint in the generated
			// schema.
			Id(x => x.ID).GeneratedBy.Assigned().UniqueKey("PK_JALDEREN_TMP_AD_GRP_USRS");
			Map(x => x.GroupName).Column("GROUP_NAME").UniqueKey("PK_JALDEREN_TMP_AD_GRP_USRS");
			Map(x => x.UserName).Column("USER_NAME").UniqueKey("PK_JALDEREN_TMP_AD_GRP_USRS");
		}
	}
}
