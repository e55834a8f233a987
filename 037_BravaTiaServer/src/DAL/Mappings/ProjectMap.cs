/*
 * Maps projects to JALDEREN_PROJECTS and links them to users and groups through two join tables,
 * each keyed by PROJECT_ID plus the member's id.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for Project table
	/// </summary>
	public class ProjectMap : ClassMap<Project>
	{
		/// <summary>
		/// Mapping of Project table
		/// </summary>
		public ProjectMap()
		{
			Table(Tables.JALDEREN_PROJECTS);
			LazyLoad();
			Id(x => x.ID).GeneratedBy.Native("GEN_PROJECT_ID");
			Map(x => x.ProjectName).Column("NAME");
			Map(x => x.IsValid).Column("IS_VALID");
			Map(x => x.StartDate).Column("START_TIME_UTC");
			Map(x => x.EndDate).Column("END_TIME_UTC");
			Map(x => x.CreatedDate).Column("CREATED_DATE");
			Map(x => x.CreationSource).Column("CREATED_IN");
			Map(x => x.AllocatedTime).Column("ALLOCATED_TIME");
			Map(x => x.Priority).Column("PRIORITY");
			Map(x => x.PercentDone).Column("PERCENT_DONE");
			// Users are loaded together with the project rather than on first access. Saving or
			// updating a project also saves or updates the linked users, but deleting it does not
			// delete them.
			HasManyToMany(x => x.Users).Table(Tables.JALDEREN_PROJECTS_USERS).ParentKeyColumn("PROJECT_ID").ChildKeyColumn("USER_ID").Not.LazyLoad().Cascade.SaveUpdate();
			HasManyToMany(x => x.Groups).Table(Tables.JALDEREN_PROJECTS_GROUPS).ParentKeyColumn("PROJECT_ID").ChildKeyColumn("GROUP_ID").Not.LazyLoad().Cascade.SaveUpdate();
		}
	}
}
