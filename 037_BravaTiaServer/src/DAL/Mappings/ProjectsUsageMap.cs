/*
 * Maps ProjectUsage rows, each a time span in which a project was used within a usage session.
 * Only EndDateUTC may be left null.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for ProjectUsage table
	/// </summary>
	public class ProjectsUsageMap : ClassMap<ProjectUsage>
	{
		/// <summary>
		/// Mapping of ProjectUsage table
		/// </summary>
		public ProjectsUsageMap()
		{
			Table(Tables.JALDEREN_PROJECTS_USAGE);
			LazyLoad();
			Id(x => x.Id).GeneratedBy.Native("GEN_JALDEREN_PROJECTS_USAGE_ID").Column("ID");
			// Session and project are fetched in the same joined query. A missing referenced row
			// throws instead of yielding null, and with no cascade both must be saved first.
			References(x => x.UsageSession, "SESSION_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
			References(x => x.Project, "PROJECT_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
			Map(x => x.StartDateUTC).Column("START_DATE_UTC");
			Map(x => x.EndDateUTC).Nullable().Column("END_DATE_UTC");
		}
	}
}
