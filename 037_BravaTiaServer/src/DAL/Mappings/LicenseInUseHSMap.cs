/*
 * Maps license usage sessions onto the used-licenses table. A session records who used a license
 * (user, group, project, host), its start, end and idle times, how its feature was resolved, and
 * server details. Its four references are join-fetched and proxy-capable, and each session owns a
 * bag of used-project rows that are saved and deleted with it.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    class LicenseInUseHSMap : ClassMap<LicenseInUseHS>
    {
        public LicenseInUseHSMap()
        {
            Table(Tables.JALDEREN_USED_LICENSES_HS);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_USED_LICENSES_HS_ID");

            Map(x => x.Workstation, "HOSTNAME");
            Map(x => x.StartTime, "START_TIME_UTC");
            Map(x => x.EndTime, "END_TIME_UTC");
            Map(x => x.Borrowed, "BORROWED");
            Map(x => x.NumOfLicenses, "NUM_OF_LICENSES");
            Map(x => x.EndTimeEstimated, "END_TIME_ESTIMATED");
            Map(x => x.HostID, "HOST_ID");
            Map(x => x.IdleTime, "IDLE_TIME");
            Map(x => x.CreationSource, "SOURCE");
            Map(x => x.FeatureIsAccurate, "FEATURE_IS_ACCURATE");
            Map(x => x.CandidateFeatures, "CANDIDATE_FEATURES");
            Map(x => x.ResolveStatus, "RESOLVE_STATUS").CustomType<UsageResolveStatus>();
            Map(x => x.ResolveStatusDate, "RESOLVE_STATUS_DATE");
            Map(x => x.Handle, "HANDLE");
            Map(x => x.EndTimeExecutionDateUTC, "END_TIME_EXECUTION_DATE_UTC");
            Map(x => x.LogUpdateTimeStart, "LOG_UPDATE_TIME_START");
            Map(x => x.LogUpdateTimeEnd, "LOG_UPDATE_TIME_END");

            // Each reference throws if its foreign key points at a missing row. Saving a session
            // does not save the license, group or project.
            References(x => x.ParentLicense, "LICENSE_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
            References(x => x.LicenseUser, "USER_ID").Fetch.Join().NotFound.Exception().LazyLoad(Laziness.Proxy);
            References(x => x.LicenseGroup, "GROUP_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
            References(x => x.LicenseProject, "PROJECT_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
            // Mapped as not-null, so NHibernate rejects a session that lacks this value when it
            // flushes.
            Map(x => x.OutputExecutionTimeUtc, "OUTPUT_EXECUTION_DATE_UTC").Not.Nullable();
            // Inverse bag keyed by SESSION_ID: the child rows own the link, and Cascade.All saves,
            // updates and deletes them along with the session.
            HasMany(x => x.UsedProjects)
                .AsBag()
                .KeyColumn("SESSION_ID")
                .LazyLoad()
                .Inverse()
                .Cascade.All();

            //Extended part
            Map(x => x.Password, "PSWD").Length(100);
            Map(x => x.LmStartTime, "LM_START_TIME_UTC");
            Map(x => x.LingerTime, "LINGER_TIME");
            Map(x => x.RecentProjectSelectTime, "RECENT_PROJECT_SLCT_TIME");
            Map(x => x.ServerName, "SERVER_NAME");
            Map(x => x.ServerPort, "SERVER_PORT");
            Map(x => x.EndTimeCandidate, "END_TIME_CANDIDATE");
            Map(x => x.GroupByValue, "GROUP_BY_VALUE");
            Map(x => x.CurrentIdleTime, "CURRENT_IDLE_TIME");
        }
    }
}
