/*
 * Maps users with their profile, login-lockout and password fields, default group and project,
 * group, project and role memberships, and license history. Also maps the queries each user has
 * saved.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	public class UserMap : ClassMap<User>
	{
		public UserMap()
		{
			Table(Tables.JALDEREN_USERS);

			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_USERS_ID").Column("ID");

			Map(x => x.UserName).Column("USER_NAME");
			Map(x => x.FirstName).Column("FIRST_NAME").Length(50);
			Map(x => x.LastName).Column("LAST_NAME").Length(50);
			Map(x => x.DisplayName).Column("DISPLAY_NAME").Length(100);
			Map(x => x.Title).Column("TITLE").Length(250);
			Map(x => x.Department).Column("DEPARTMENT").Length(250);
			Map(x => x.PhoneNumber).Column("PHONE_NUMBER").Length(50);
			Map(x => x.Description).Column("DESCRIPTION").Length(250);
			Map(x => x.Office).Column("OFFICE").Length(250);
			Map(x => x.Email).Column("EMAIL").Length(250);
			Map(x => x.IsValid).Column("IS_VALID");
			Map(x => x.Password).Column("PWD");
			Map(x => x.IsBlocked).Column("IS_BLOCKED");
			Map(x => x.LoginFailuresCount).Column("LOGIN_FAILURES_COUNT");
			Map(x => x.TemporaryBlockedTime).Column("TEMPORARY_BLOCKED_TIME");
			Map(x => x.MustChangePWD).Column("MUST_CHANGE_PWD");
			Map(x => x.LastPwdUpdate).Column("LAST_PWD_UPDATE");
			Map(x => x.CreationSource).Column("SOURCE");

			// Default group and project load eagerly with the user. A default group id with no
			// matching row yields null, while a missing default project raises an error.
			References(x => x.DefaultGroup).Column("DEFAULT_GROUP_ID").LazyLoad(Laziness.False).NotFound.Ignore();
			References(x => x.DefaultProject).Column("DEFAULT_PROJECT_ID").LazyLoad(Laziness.False);

			// The user side owns the join-table rows. Cascade.None means linked groups, projects
			// and roles are never saved or deleted through the user.
			HasManyToMany<global::BravaTia.Server.DAL.Domain.Group>(x => x.Groups).Table(Tables.JALDEREN_GROUPS_USERS).ParentKeyColumn("USER_ID").ChildKeyColumn("GROUP_ID").LazyLoad().Cascade.None();
			HasManyToMany<global::BravaTia.Server.DAL.Domain.Project>(x => x.Projects).Table(Tables.JALDEREN_PROJECTS_USERS).ParentKeyColumn("USER_ID").ChildKeyColumn("PROJECT_ID").LazyLoad().Cascade.None();
			HasManyToMany<global::BravaTia.Server.DAL.ACL.Domain.Role>(x => x.Roles).Table(Tables.ACL_USERS_TO_ROLES).ParentKeyColumn("USER_ID").ChildKeyColumn("ROLE_ID").LazyLoad().Cascade.None();


			// License history rows own USER_ID. Deleting a user deletes them, and so does removing
			// one from the bag.
			HasMany(x => x.UsedLicensesHs).AsBag().KeyColumn("USER_ID").Inverse().LazyLoad().Cascade.AllDeleteOrphan();
		}
	}

	public class UserSaveQueryMap : ClassMap<UserSaveQuery>
	{
		public UserSaveQueryMap()
		{
			Table(Tables.JALDEREN_PERMANENT_QUERIES);
			LazyLoad();
			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_QUERY_ID").Column("ID");
			Map(x => x.QueryName).Column("QUERY_NAME").Length(50);
			Map(x => x.TabName).Column("TAB_NAME").Length(25);
			// XML query data is unbounded Unicode text, stored as a CLOB.
			Map(x => x.XmlQueryData).Column("XML_DATA").CustomType("StringClob").CustomSqlType("nvarchar(max)");
			// UserID is a plain column, not a reference to the user entity.
			Map(x => x.UserID).Column("USER_ID");
		}
	}
}
