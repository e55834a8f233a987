/*
 * Reads license usage records from a customer's database through NHibernate, covering current
 * sessions (null EndTime), finished sessions (EndTime set) and aggregated license-activity totals.
 * Every method except GetCurrentByLicenseType opens its own session for CustomerName from
 * SessionProducer and runs its query before the session is disposed. Workstations are matched
 * either exactly or as the given name followed by a dot and any suffix. The two activity methods
 * first build SQL text with BuildLicenseActivity2Request and then bind it with
 * UpdateLicenseActivityQuery for the same request type. They report failure through a flag or a -1
 * value instead of throwing.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Mappings;
using BravaTia.Server.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo;
using static SeltaNo.Shared.LicenseServerPlugin.LMPluginsManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Runs on the caller's session and opens no transaction of its own, so the query sees
        /// whatever that session already holds. It returns open usages, meaning EndTime is null,
        /// whose parent license has the given type.
        /// </summary>
        public IList<LicenseInUseHS> GetCurrentByLicenseType(ISession session, LicenseTypes licenseType)
        {
            // These null locals are only targets for the QueryOver expressions and are never
            // dereferenced. NHibernate reads their names to form aliases.
            License licenseAlias = null;
            LicenseInUseHS licenseInUseAlias = null;

            return session.QueryOver(() => licenseInUseAlias)
                          .JoinAlias(() => licenseInUseAlias.ParentLicense, () => licenseAlias)
                          .Where(() => licenseInUseAlias.EndTime == null)
                          .Where(() => licenseAlias.LicenseType == licenseType)
                          .List();
        }

        /// <summary>
        /// Find current usages, specific to user/workstation, where License server is enabled.
        /// Usages on floating (ex. VT) and unmanaged license servers would be considered only if they recently had a successful query
        /// </summary>
        internal IList<CurrentSessionHeader> GetCurrentPerUserWorkstation(
            DateTime agentReportTimeUtc, UserHeader userHeader, string workstation)
        {
            // Builds a window of Interval.Minutes on each side of the agent report time. For
            // example, a report at 10:00 with 5 minutes accepts server query dates from 9:55
            // through 10:05 inclusive.
            DateTime recentQueryTimeMin = agentReportTimeUtc.AddMinutes(-ActiveAgentUser.Interval.Minutes);
            DateTime recentQueryTimeMax = agentReportTimeUtc.AddMinutes(ActiveAgentUser.Interval.Minutes);
            _logger.Info(string.Format("RecentSuccessfulQueryDateUTC of session's server should be between {0} and {1}", recentQueryTimeMin, recentQueryTimeMax));

            // The second argument is passed positionally and matches the readOnly argument that
            // other methods here name explicitly.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            using (session.BeginTransaction())
            {
                // The header alias is never assigned. It only supplies property names to WithAlias
                // in the projection below.
                LicenseInUseHS usage = null; License parentLicense = null; LicenseServer parentServer = null; CurrentSessionHeader header = null;
                // Workstation matches either exactly or as a prefix followed by a dot, so "PC1"
                // matches "PC1" and "PC1.corp" but not "PC10". Usages that have an
                // EndTimeCandidate are excluded even while EndTime is still null. Enabled is
                // compared to the char '1'. Unmanaged servers skip the recency window, while all
                // other server types must fall inside it. AliasToBean fills CurrentSessionHeader
                // by alias name, so each WithAlias target must be a settable property on that
                // type.
                return session.QueryOver(() => usage)
                    .JoinAlias(() => usage.ParentLicense, () => parentLicense)
                    .JoinAlias(() => parentLicense.ParentServer, () => parentServer)
                  .Where(Restrictions.Eq("LicenseUser", userHeader.ToUser()))
                  .Where(Restrictions.Or(Restrictions.Eq("Workstation", workstation),
                  Restrictions.Like("Workstation", workstation + ".", MatchMode.Start)))
                  .Where(Restrictions.IsNull("EndTime"))
                  .Where(Restrictions.IsNull("EndTimeCandidate"))
                  .Where(Restrictions.Eq(Projections.Property(() => parentServer.Enabled), '1'))
                  .Where(Restrictions.Or(
                      // Unmanaged (node locked) license server -> no recent query date is checked
                      Restrictions.Eq(Projections.Property(() => parentServer.LmType), LicenseServerTypeUnmanaged.Type),
                      // Managed license server with successful query -> check recent query date
                      Restrictions.And(
                          Restrictions.Ge(Projections.Property(() => parentServer.RecentSuccessfulQueryDateUTC), recentQueryTimeMin),
                          Restrictions.Le(Projections.Property(() => parentServer.RecentSuccessfulQueryDateUTC), recentQueryTimeMax)))
                  )
                  .SelectList(list => list
                                .Select(() => usage.ID).WithAlias(() => header.SessionID)
                                .Select(() => usage.CurrentIdleTime).WithAlias(() => header.CurrentIdleTime)
                                .Select(() => usage.IdleTime).WithAlias(() => header.IdleTime)
                                .Select(() => usage.StartTime).WithAlias(() => header.StartTime)
                                .Select(() => usage.Workstation).WithAlias(() => header.Workstation)
                                .Select(() => usage.Handle).WithAlias(() => header.Handle)
                                .Select(() => usage.LicenseUser.ID).WithAlias(() => header.LicenseUserID)
                                .Select(() => parentLicense.ID).WithAlias(() => header.LicenseID)
                                .Select(() => parentLicense.Name).WithAlias(() => header.LicenseName)
                                .Select(() => parentLicense.LicenseType).WithAlias(() => header.LicenseType)
                                .Select(() => parentLicense.PackageID).WithAlias(() => header.PackageID)
                                .Select(() => parentLicense.Vendor).WithAlias(() => header.Vendor)
                                .Select(() => parentLicense.DupGroup).WithAlias(() => header.FeatureDupGroup)
                                .Select(() => parentLicense.Version).WithAlias(() => header.Version)
                                .Select(() => parentServer.ID).WithAlias(() => header.ServerID)
                                .Select(() => parentServer.Description).WithAlias(() => header.ServerDescription)
                                .Select(() => parentServer.RecentSuccessfulQueryDateUTC).WithAlias(() => header.ServerRecentSuccessful)
                                .Select(() => parentServer.LmType).WithAlias(() => header.LmType)
                                .Select(() => parentServer.IsTokenEnabled).WithAlias(() => header.ServerTokenFlexEnabled)
                                .Select(() => parentServer.TimeZone).WithAlias(() => header.ServerTimeZone)
                        ).TransformUsing(Transformers.AliasToBean<CurrentSessionHeader>())
                  .List<CurrentSessionHeader>();
            }
        }

        /// <summary>
        /// Finds open usages for the request's user whose LmStartTime lies strictly within
        /// usageToleranceInterval seconds of the process start. For example, a tolerance of 30 and
        /// a start at 12:00:00 accepts 11:59:30 to 12:00:30, excluding both ends. UsedProjects is
        /// fetched eagerly, so the collection can be read after the session is closed.
        /// </summary>
        public IList<LicenseInUseHS> GetCurrentByProjectToSessionRequest(ProjectToSessionRequest request, int usageToleranceInterval)
        {
            IList<LicenseInUseHS> results = null;
            License licenseAlias = null;
            LicenseInUseHS licenseInUseAlias = null;
            MonitoredProcFeature monitoredProcFeatureAlias = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, readOnly: true))
            {
                // proc.featureList
                QueryOver<MonitoredProcFeature, MonitoredProcFeature> subquery = QueryOver.Of(() => monitoredProcFeatureAlias)
                    .Where(() => monitoredProcFeatureAlias.ParentProc.ID == request.Process.ID)
                    .Select(_ => monitoredProcFeatureAlias.FeatureName);

                // This method filters on LmStartTime, while the historic variant below filters on
                // StartTime.
                IQueryOver<LicenseInUseHS, LicenseInUseHS> qoverCurrent = session.QueryOver<LicenseInUseHS>(() => licenseInUseAlias)
                    .Fetch(liu => liu.UsedProjects)
                    .Eager
                    .JoinAlias(() => licenseInUseAlias.ParentLicense, () => licenseAlias)
                    .Where(() => licenseInUseAlias.LicenseUser == request.User)
                    .Where(() => licenseInUseAlias.EndTime == null)
                    .Where(() => licenseInUseAlias.LmStartTime > request.ProcessStartTime.AddSeconds(-usageToleranceInterval) &&
                                 licenseInUseAlias.LmStartTime < request.ProcessStartTime.AddSeconds(usageToleranceInterval));
                // With a process, the license vendor must equal the process vendor and the license
                // name must be one of that process's monitored feature names from the subquery.
                // Without a process, only the request's FeatureName is matched.
                if (request.Process != null)
                {
                    // QueryOver adds each restriction to the same underlying criteria, so the
                    // returned builder can be discarded.
                    qoverCurrent
                        .Where(() => licenseAlias.Vendor == request.Process.Vendor)
                        .WithSubquery.WhereProperty(() => licenseAlias.Name).In(subquery);
                }
                else
                {
                    qoverCurrent.Where(() => licenseAlias.Name == request.FeatureName);
                }

                // The Disjunction ORs an exact workstation match with a LIKE on "workstation.%",
                // giving the same exact-or-dotted-suffix rule used in
                // GetCurrentPerUserWorkstation.
                Disjunction junction = new Disjunction();
                junction.Add(() => licenseInUseAlias.Workstation == request.Workstation);
                junction.Add(Restrictions.On(() => licenseInUseAlias.Workstation).IsLike(request.Workstation + ".%"));
                qoverCurrent.Where(junction);

                // List must run inside the using block because the session is disposed when the
                // block ends.
                results = qoverCurrent.List();
            }
            
            return results;
        }

        /// <summary>
        /// This is the finished-usage counterpart of GetCurrentByProjectToSessionRequest. It
        /// requires EndTime to be set and applies the tolerance window to StartTime instead of
        /// LmStartTime. The process or feature-name branch and the workstation rule are identical.
        /// </summary>
        public IList<LicenseInUseHS> GetHistoricByProjectToSessionRequest(ProjectToSessionRequest request, int usageToleranceInterval)
        {
            IList<LicenseInUseHS> results = null;
            License licenseAlias = null;
            LicenseInUseHS licenseInUseHSAlias = null;
            MonitoredProcFeature monitoredProcFeatureAlias = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, readOnly: true))
            {
                // proc.featureList
                QueryOver<MonitoredProcFeature, MonitoredProcFeature> subquery = QueryOver.Of(() => monitoredProcFeatureAlias)
                    .Where(() => monitoredProcFeatureAlias.ParentProc.ID == request.Process.ID)
                    .Select(_ => monitoredProcFeatureAlias.FeatureName);

                var qoverHistoric = session.QueryOver<LicenseInUseHS>(() => licenseInUseHSAlias)
                    .Fetch(liu => liu.UsedProjects)
                    .Eager
                    .JoinAlias(() => licenseInUseHSAlias.ParentLicense, () => licenseAlias)
                    .Where(() => licenseInUseHSAlias.LicenseUser == request.User)
                    .Where(() => licenseInUseHSAlias.EndTime != null)
                    .Where(() => licenseInUseHSAlias.StartTime > request.ProcessStartTime.AddSeconds(-usageToleranceInterval) &&
                                 licenseInUseHSAlias.StartTime < request.ProcessStartTime.AddSeconds(usageToleranceInterval));
                // With a process, the license must share the process vendor and its name must be
                // in the process's monitored feature list. Otherwise the license name must equal
                // the request's FeatureName.
                if (request.Process != null)
                {
                    qoverHistoric
                        .Where(() => licenseAlias.Vendor == request.Process.Vendor)
                        .WithSubquery.WhereProperty(() => licenseAlias.Name).In(subquery);
                }
                else
                {
                    qoverHistoric.Where(() => licenseAlias.Name == request.FeatureName);
                }

                // The OR of an exact workstation name and a "name." prefix accepts fully qualified
                // hostnames of the same machine.
                Disjunction junction = new Disjunction();
                junction.Add(() => licenseInUseHSAlias.Workstation == request.Workstation);
                junction.Add(Restrictions.On(() => licenseInUseHSAlias.Workstation).IsLike(request.Workstation + ".%"));
                qoverHistoric.Where(junction);

                // The query runs while the session is open, and the eagerly fetched UsedProjects
                // stay usable afterwards.
                results = qoverHistoric.List();
            }
            
            return results;
        }

        /// <summary>
        ///     Returns a historic usage given a set of attributes and the datetime that needs to be contained within that usage.
        /// </summary>
        /// <remarks>
        ///     No guarantees that only ONE usage will be retrieved is made. If there are more than one historic usages matching
        ///     the search criteria the first one is returned.
        /// </remarks>
        public LicenseInUseHS GetHistoricByAttributes(LicenseHeader license, User user, 
            DateTime dateUTC, string workstation)
        {
            // Stays null when nothing matches, and the caller receives null.
            LicenseInUseHS result = null;

            // The containment test is StartTime < dateUTC <= EndTime. For a usage from 9:00 to
            // 10:00, a dateUTC of 10:00 matches but 9:00 does not. Here the workstation must match
            // exactly, with no dotted-suffix form. Rows are ordered by ascending ID, so the first
            // match is the one with the lowest ID.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, readOnly: false))
            {
                IList<LicenseInUseHS> listResult = session.QueryOver<LicenseInUseHS>()
                    .Where(l => l.ParentLicense.ID == license.ID)
                    .And(l => l.LicenseUser == user)
                    .And(l => l.Workstation == workstation)
                    .And(l => l.StartTime < dateUTC)
                    .And(l => l.EndTime >= dateUTC)
                    .OrderBy(l => l.ID)
                    .Asc
                    .List();

                // FirstOrDefault yields null for an empty list, so no matches and the null check
                // both leave result as null.
                if (listResult != null)
                {
                    result = listResult.FirstOrDefault();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null together with hasException true when building, binding or running the query
        /// throws. The exception is logged. This lets callers tell a failure apart from an empty
        /// result.
        /// </summary>
        public IList<LicenseActivityTotalDurationResponse> GetTotalLicenseActivityDuration(List<int> deniedServersIds, UserUsageRequest request, out bool hasException)
        {
            IList<LicenseActivityTotalDurationResponse> retVal = null;
            // The out flag is cleared first so that every path leaves it assigned, and it is set
            // to true only in the catch block.
            hasException = false;
            try
            {
                // The SQL text and the later parameter binding both take the same request type,
                // Duration. Binding with a different type could leave parameters that the text
                // does not contain.
                string buildLicenseActivity2Request = BuildLicenseActivity2Request(deniedServersIds, request, LicenseActivityRequestType.Duration);
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
                using (session.BeginTransaction())
                {
                    ISQLQuery query = session.CreateSQLQuery(buildLicenseActivity2Request);
                    // Parameters are bound on the created query before List executes it.
                    UpdateLicenseActivityQuery(query, deniedServersIds, request, LicenseActivityRequestType.Duration);

                    retVal = query
                        .List<LicenseActivityTotalDurationResponse>();
                }
            }
            catch (Exception ex)
            {
                hasException = true;
                _logger.Error("Error retrieving license activity duration", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Returns -1 when an exception occurs or the query yields no value. Otherwise it returns
        /// the single scalar result.
        /// </summary>
        public long GetTotalLicenseActivityCount(List<int> deniedServersIds, UserUsageRequest request, bool isGroupBy = false)
        {
            long retVal = -1;
            LicenseActivityRequestType type;
            // isGroupBy selects the CountDurationByGroup form of the SQL; otherwise the plain
            // Count form is used.
            if (isGroupBy)
                type = LicenseActivityRequestType.CountDurationByGroup;
            else
                type = LicenseActivityRequestType.Count;

            try
            {
                string buildLicenseActivity2Request = BuildLicenseActivity2Request(deniedServersIds, request, type);
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
                using (session.BeginTransaction())
                {
                    ISQLQuery query = session.CreateSQLQuery(buildLicenseActivity2Request);
                    UpdateLicenseActivityQuery(query, deniedServersIds, request, type);

                    // UniqueResult expects at most one row. NHibernate throws when there are more,
                    // and the catch below then leaves retVal at -1.
                    var result = query.UniqueResult();
                    if (result != null)
                    {
                        // Convert.ToInt64 accepts whatever numeric type the database driver
                        // returns for the count, such as int, long or decimal.
                        retVal = Convert.ToInt64(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the duration method, no flag is set here, so the -1 return value is the
                // only sign of failure.
                _logger.Error("Error retrieving license activity count", ex);
            }

            return retVal;
        }
    }
}
