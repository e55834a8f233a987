/*
 * Reads and updates license-usage history rows (LicenseInUseHS) and related cascading sequences
 * for the repository's CustomerName, opening a separate NHibernate session and transaction in each
 * public method except GetCurrentByAttributes. UpdateEndTimeCandidate and its async twin stamp a
 * provisional end time on many rows at once, using a database-specific SQL expression from
 * GetIfClause and sending ids in batches of 100. MoveUnmanagedOldProcessesInUseToHistory finds the
 * open rows of a dead process through GetCurrentByAttributes inside its own session, sets their
 * end time, closes them with CloseSessions and commits. Only then does it call
 * RefreshStatisticsClosedSessions to lower the cached feature counts. GetOpenSessions flattens
 * every still-open usage into OpenSession objects.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using SeltaNo.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI.WebControls;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using Parameter = System.Data.SqlClient.SqlParameter;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Loads the CascadingSequence rows for the given product names and vendor, sorted by
        /// product and then ID, and groups them per product; GroupBy keeps that ID order inside
        /// each list. Each group is keyed by the input ProcessProduct with the same ProductName, so
        /// two input products sharing a name make Single throw. Products with no sequences are
        /// simply absent from the result.
        /// </summary>
        public Dictionary<DAL.Domain.ProcessProduct, List<CascadingSequence>> GetCascadingSequenceSeries(List<DAL.Domain.ProcessProduct> products, string vendor)
        {
            Dictionary<DAL.Domain.ProcessProduct, List<CascadingSequence>> dict = new Dictionary<DAL.Domain.ProcessProduct, List<CascadingSequence>>();
            // When the list is reported empty, the empty dictionary is returned without opening a
            // session.
            if (products.IsNullOrEmpty()) return dict;
         
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    dict = session.QueryOver<CascadingSequence>()
                        .WhereRestrictionOn(c => c.Product).IsIn(products.Select(p => p.ProductName).ToList())
                        .Where(c => c.Vendor == vendor)
                        .OrderBy(o => o.Product).Asc
                        .ThenBy(o => o.ID).Asc
                        .List()
                        .GroupBy(s => s.Product)
                        .ToDictionary(
                        p => products.Where(pp => pp.ProductName == p.Key).Single() ,
                        p => p.ToList()
                        );
                }
            }

            return dict;
        }
        /// <summary>
        /// Builds the SQL expression assigned to END_TIME_CANDIDATE: if the row's START_TIME_UTC is
        /// later than the candidate, it uses one second after the start, otherwise the candidate
        /// itself, so the stored value always falls after the start. Example: start 10:00:05 and
        /// candidate 10:00:00 give 10:00:06; candidate 10:00:10 stays 10:00:10. The result is
        /// matched against the configured DBType string.
        /// </summary>
        private string GetIfClause()
        {
            string ifClause = "";
            if (SessionProducer.Instance.DBType == DBTypes.Firebird.ToString())
            {
                ifClause = "IIF(  START_TIME_UTC > :endTimeCandidate , dateadd (second, 1,  START_TIME_UTC), :endTimeCandidate )";
            }
            else if (SessionProducer.Instance.DBType == DBTypes.SQLEXPRESS.ToString() || 
                     SessionProducer.Instance.DBType == DBTypes.SqlServer_WinAuth.ToString() || 
                     SessionProducer.Instance.DBType == DBTypes.SqlServer_SQLServerAuth.ToString())
            {
                ifClause = "CASE WHEN   START_TIME_UTC  > :endTimeCandidate THEN  DATEADD(ss,1, START_TIME_UTC)  ELSE :endTimeCandidate END";
            }
            else if (SessionProducer.Instance.DBType == DBTypes.Oracle.ToString())
            {
                // Oracle date arithmetic counts in days, so 1/86400 of a day adds one second.
                ifClause = "(CASE WHEN  START_TIME_UTC > :endTimeCandidate THEN   START_TIME_UTC + 1/86400  ELSE :endTimeCandidate END)";

            }
            else if (SessionProducer.Instance.DBType == DBTypes.MySql.ToString())
            {
                ifClause = "IF ( START_TIME_UTC  > :endTimeCandidate , DATE_ADD( START_TIME_UTC,INTERVAL 1 SECOND) , :endTimeCandidate)";

            }
            else { ifClause = ":endTimeCandidate"; }

            return ifClause;
        }

        /// <summary>
        /// Calls Get once per id inside a single session, so the result keeps the input order. An
        /// id with no row adds null instead of being skipped, and a repeated id adds the same
        /// tracked instance again.
        /// </summary>
        internal List<LicenseInUseHS> GetByIds(IEnumerable<int> sessionsIds)
        {
            List<LicenseInUseHS> list = new List<LicenseInUseHS>();

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (session.BeginTransaction())
                {
                    foreach (int sessionId in sessionsIds)
                    {
                        list.Add(session.Get<LicenseInUseHS>(sessionId));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Sets END_TIME_CANDIDATE on the given rows, all batches in one transaction that is
        /// committed only after every batch and the log lines have run. Example with 250 ids: loops
        /// = 2 covers indexes 0–99 and 100–199, then GetRange(200, 50) covers the rest. With 200
        /// ids the remainder range is empty and is skipped. An empty list runs no query, logs 0 and
        /// still commits.
        /// </summary>
        public void UpdateEndTimeCandidate(List<int> licenseInUseIDs, DateTime endTimeCandidate)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    string ifClauseEndTimeCandidate = GetIfClause();
                    // The statement is built once and reused by every batch; SetParameterList
                    // expands :ids into one placeholder per id.
                    string sql = $"UPDATE " + Tables.JALDEREN_USED_LICENSES_HS + $" SET END_TIME_CANDIDATE = {ifClauseEndTimeCandidate}" +
                                 $@" WHERE ID IN (:ids)";
                    int idsCount = licenseInUseIDs.Count;

                    // The batch size of 100 caps how many values each IN list holds.
                    int loops = idsCount / 100;
                    List<int> ids;
                    int rowsAffected = 0;
                    for (int i = 0; i < loops; i++)
                    {
                        ids = licenseInUseIDs.GetRange(i * 100, 100);
                        ISQLQuery query = session.CreateSQLQuery(sql);
                        query.SetParameterList("ids", ids);
                        query.SetDateTime("endTimeCandidate", endTimeCandidate);
                        rowsAffected += query.ExecuteUpdate();
                    }
                    // GetRange(loops * 100, idsCount % 100) always stays within the list, because
                    // the start plus the count equals idsCount.
                    ids = licenseInUseIDs.GetRange(loops * 100, idsCount % 100);
                    if (ids.Count > 0)
                    {
                        ISQLQuery query = session.CreateSQLQuery(sql);
                        query.SetParameterList("ids", ids);
                        query.SetDateTime("endTimeCandidate", endTimeCandidate);
                        rowsAffected += query.ExecuteUpdate();
                    }

                    // rowsAffected is the sum reported by every batch, so ids with no matching row
                    // lower the logged count.
                    _logger.Info(string.Format("{0} current sessions updated end time candidate (utc) to: {1}", rowsAffected, endTimeCandidate.ToString("G")));
                    BravaTia_Services.LoggerServiceStartup.Info(string.Format("{0} current sessions updated end time candidate (utc) to: {1}", rowsAffected, endTimeCandidate.ToString("G")));
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Same batching, SQL and logging as UpdateEndTimeCandidate, but each batch is awaited in
        /// turn on the same session; batches never run in parallel, and the commit stays
        /// synchronous.
        /// </summary>
        public async Task UpdateEndTimeCandidateAsync(List<int> licenseInUseIDs, DateTime endTimeCandidate)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    string ifClauseEndTimeCandidate = GetIfClause();
                    string sql = $"UPDATE " + Tables.JALDEREN_USED_LICENSES_HS + $" SET END_TIME_CANDIDATE = {ifClauseEndTimeCandidate}" +
                                 $@" WHERE ID IN (:ids)";
                    int idsCount = licenseInUseIDs.Count;

                    int loops = idsCount / 100;
                    List<int> ids;
                    int rowsAffected = 0;
                    for (int i = 0; i < loops; i++)
                    {
                        ids = licenseInUseIDs.GetRange(i * 100, 100);
                        ISQLQuery query = session.CreateSQLQuery(sql);
                        query.SetParameterList("ids", ids);
                        query.SetDateTime("endTimeCandidate", endTimeCandidate);
                        rowsAffected += await query.ExecuteUpdateAsync();
                    }

                    ids = licenseInUseIDs.GetRange(loops * 100, idsCount % 100);
                    if (ids.Count > 0)
                    {
                        ISQLQuery query = session.CreateSQLQuery(sql);
                        query.SetParameterList("ids", ids);
                        query.SetDateTime("endTimeCandidate", endTimeCandidate);
                        rowsAffected += await query.ExecuteUpdateAsync();
                    }

                    _logger.Info(string.Format("{0} current sessions updated end time candidate (utc) to: {1}", rowsAffected, endTimeCandidate.ToString("G")));
                    BravaTia_Services.LoggerServiceStartup.Info(string.Format("{0} current sessions updated end time candidate (utc) to: {1}", rowsAffected, endTimeCandidate.ToString("G")));
                    transaction.Commit();
                }
            }
        }


        /// <summary>
        /// Closes the still-open usage rows of a process that is no longer running, using its last
        /// heartbeat as the end time. Any exception, including one from reading Products[0] for the
        /// first log line, is logged and rethrown.
        /// </summary>
        public void MoveUnmanagedOldProcessesInUseToHistory(AgentProcess processToHistory, log4net.ILog logger)
        {
            try
            {
                logger.DebugFormatEx($"Closing unmamanged usage for process name: {processToHistory.ProcessName}, vendor: {processToHistory.Vendor}, license: {processToHistory.Products[0].ParentLicense.Name}, user: {processToHistory.ProcessUser?.UserName}, workstation: {processToHistory.Workstation}, handle: {processToHistory.ProcessID}");
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // The lookup runs in this session, so the rows it returns are tracked here
                        // and can be changed and saved by CloseSessions within the same
                        // transaction.
                        HashSet<LicenseInUseHS> usageToClose = GetCurrentByAttributes(session, processToHistory.ProcessID, processToHistory.ProcessUser, processToHistory.Workstation, processToHistory.StartTimeUTC);
                        if (!usageToClose.IsNullOrEmpty())
                        {
                            logger.Debug($"Found {usageToClose.Count} unmanaged sessions of old (dead) process");
                            // The end time is the last heartbeat seen for the process, not the
                            // current time.
                            DateTime endTimeUtc = processToHistory.LastHeartbeatUTC;
                            usageToClose.ToList().ForEach(sessionToClose => sessionToClose.EndTime = endTimeUtc);
                            CloseSessions(session, usageToClose);
                            // The commit happens before the statistics refresh, so the cached
                            // counts drop only after the close has been saved.
                            transaction.Commit();
                            RefreshStatisticsClosedSessions(logger, usageToClose);
                        }
                        else
                        {
                            logger.Debug($"Could not find related license in use (for archiving) by handle:[{processToHistory.ProcessID}] user: [{processToHistory.ProcessUser.UserName}], workstation [{processToHistory.Workstation}], started in (UTC): {processToHistory.StartTimeUTC}....");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Move Unmanaged old processes in use method failed", ex);
                throw ex;
            }

        }
        /// <summary>
        /// Groups the closed sessions by their parent license ID and passes each license's negated
        /// total NumOfLicenses to the customer's statistics cache, one call per license. Example:
        /// two sessions on license 7 holding 1 and 2 licenses give RefreshFeatureStatistics(7, -3,
        /// logger).
        /// </summary>
        public void RefreshStatisticsClosedSessions(log4net.ILog logger, HashSet<LicenseInUseHS> sessionsToClose)
        {
            logger.Debug("Refresh statistics closed sessions");
            var sessionsByLicense = sessionsToClose.GroupBy(usage => usage.ParentLicense.ID, usage => usage.NumOfLicenses).ToList();
            sessionsByLicense.ForEach(group =>
            {
                CustomerMapper.Map[CustomerName].CustomerFeaturesStatisticsCache.RefreshFeatureStatistics(group.Key, -group.Sum(), logger);
            });
        }

        /// <summary>
        /// Finds open usage rows by process handle, by user ID through a join on LicenseUser, and
        /// by workstation. The workstation matches either exactly or as a prefix followed by a dot,
        /// so "ws1" also matches "ws1.x". The caller supplies and owns the session and its
        /// transaction, and user must not be null because user.ID is read.
        /// </summary>
        public HashSet<LicenseInUseHS> GetCurrentByAttributes(NHibernate.ISession session, int handle, UserHeader user, string workstation, DateTime? startDate = null)
        {
            LicenseInUseHS usageAlias = null;
            User userAlias = null;

            var query = session.QueryOver<LicenseInUseHS>(() => usageAlias).JoinAlias(() => usageAlias.LicenseUser, () => userAlias)
                .Where(Restrictions.Eq("Handle", handle))
                .Where(Restrictions.Or(
                    Restrictions.Eq("Workstation", workstation),
                    Restrictions.Like("Workstation", workstation + ".", MatchMode.Start)))
                .Where(Restrictions.Eq(
                    Projections.Property(() => userAlias.ID),
                    user.ID));

            // Only open rows qualify: no end time and no end-time candidate. Rows already given a
            // provisional end by UpdateEndTimeCandidate are therefore not picked up.
            query.Where(Restrictions.IsNull("EndTime"))
                .Where(Restrictions.IsNull("EndTimeCandidate"));

            // The start time is compared only when one is given, and then it must match exactly.
            if (startDate.HasValue)
            {
                query.Where(Restrictions.Eq("StartTime", startDate));
            }

            return query.List().ToHashSet();
        }

        /// <summary>
        /// Returns every usage with no end time and no end-time candidate whose license server is
        /// switched ON. License, server, user, group and project fields are copied into OpenSession
        /// objects. Because of the inner join with Computer on hostname, a usage whose workstation
        /// has no Computer row is left out, and a hostname shared by several Computer rows yields
        /// one entry per row.
        /// </summary>
        public IList<OpenSession> GetOpenSessions()
        {

            IList<OpenSession> currentUsages = new List<OpenSession>();

            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    currentUsages =
                        (from usage in session.Query<LicenseInUseHS>()
                         where usage.EndTime == null
                         && usage.EndTimeCandidate == null
                         && usage.ParentLicense.ParentServer.Enabled == (char)SwitchState.ON
                         join comp in session.Query<Computer>() on usage.Workstation equals comp.Hostname
                         select new OpenSession()
                         {
                             // Usage and user IDs are converted to int in the projection. IP is
                             // the only field taken from the joined Computer.
                             SessionID = System.Convert.ToInt32(usage.ID),
                             StartTimeUTC = usage.StartTime,
                             LmStartTimeUTC = usage.LmStartTime,
                             NumOfLics = usage.NumOfLicenses,
                             LingerTime = usage.LingerTime,
                             Borrowed = usage.Borrowed,
                             HostIds = usage.HostID,
                             HostName = usage.Workstation,
                             Handle = usage.Handle,
                             IdleTime = usage.IdleTime,
                             RecentIdleTime = usage.CurrentIdleTime,
                             IsFeatureAccurate = usage.FeatureIsAccurate,
                             Password = usage.Password,

                             FeatureName = usage.ParentLicense.Name,
                             Version = usage.ParentLicense.Version,
                             Vendor = usage.ParentLicense.Vendor,
                             AdditionalKey = usage.ParentLicense.AdditionalKey,
                             LicenseType = usage.ParentLicense.LicenseType,
                             Quantity = usage.ParentLicense.Quantity,
                             ShowInStatistics = usage.ParentLicense.ShowInStatistics,
                             ProductName = usage.ParentLicense.DescriptionObj.Description,

                             LicenseServerId = usage.ParentLicense.ParentServer.ID,
                             ServerName = usage.ParentLicense.ParentServer.Description,
                             LicenseServerType = usage.ParentLicense.ParentServer.LmType,

                             UserID = System.Convert.ToInt32(usage.LicenseUser.ID),
                             UserName = usage.LicenseUser.UserName,
                             FirstName = usage.LicenseUser.FirstName,
                             LastName = usage.LicenseUser.LastName,
                             PhoneNumber = usage.LicenseUser.PhoneNumber,
                             Email = usage.LicenseUser.Email,

                             GroupID = usage.LicenseGroup.ID,
                             GroupName = usage.LicenseGroup.GroupName,
                             ProjectName = usage.LicenseProject.ProjectName,
                             IP = comp.IP,
                         }).ToList();
                }
            }
            // With no matching rows the list is empty, never null.
            return currentUsages;
        }

    }
}
