/*
 * Maps ProjectToSessionRequest rows, each tying a project and a user to a workstation and a
 * process start time, with an optional process and feature name.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	/// <summary>
	/// Mapping for ProjectToSessionRequest table
	/// </summary>
	public class ProjectToSessionRequestMap : ClassMap<ProjectToSessionRequest>
	{
		/// <summary>
		/// Mapping of ProjectToSessionRequest table
		/// </summary>
		public ProjectToSessionRequestMap()
		{
			Table(Tables.JALDEREN_PROJECT_TO_SESSION_REQUEST);
			LazyLoad();
			Id(x => x.ID).GeneratedBy.Native("GEN_PRJ_TO_SSSN_RQST_ID").Column("ID");
			References(x => x.Project).Column("PROJECT_ID").Not.Nullable();
			References(x => x.User).Column("USER_ID").Not.Nullable();
			// Process and FeatureName may be null, so a request can be stored without them, while
			// project, user, workstation and start time are required.
			References(x => x.Process).Column("PROCESS_ID").Nullable();
			Map(x => x.FeatureName).Column("FEATURE_NAME").Nullable();
			Map(x => x.Workstation).Column("WORKSTATION").Not.Nullable();
			Map(x => x.ProcessStartTime).Column("PROCESS_START_TIME").Not.Nullable();
		}
	}
}
