/*
 * Maintains the live session tables for one customer and reads per-session project usage. It can
 * wipe the session tables in one transaction and can flip EndTimeCandidate on current
 * license-in-use rows in batches of 100 IDs. It also selects sessions that overlap a time window
 * for TFlex computations. Methods without an ISession parameter open their own session for
 * CustomerName and begin a transaction. Overloads that take an ISession run inside the caller's
 * session and never commit, so the caller owns the transaction. The live-monitoring variant logs a
 * failure and calls LicenseTermsBreached instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using log4net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using NHibernate.Criterion;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using System.Data;
using Newtonsoft.Json.Linq;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {

        /// <summary>
        /// Removes every row from five tables in the order shown, all in one transaction. If any
        /// delete throws, the commit is never reached, and disposing the uncommitted transaction
        /// rolls back the earlier deletes.
        /// </summary>
        public async Task ClearSessionTables()
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                // Table names cannot be bound as SQL parameters, so each constant from Tables is
                // formatted into the statement text.
                string deleteSql = "DELETE FROM {0}";
                string tableName = Tables.JALDEREN_SESSION_IDLE_TIMES;
                int numEffected = await session.CreateSQLQuery(string.Format(deleteSql, tableName)).ExecuteUpdateAsync();
                _logger.InfoFormat("{0} records deleted from: {1}", numEffected, tableName);
                tableName = Tables.JALDEREN_PROJECTS_USAGE;
                numEffected = await session.CreateSQLQuery(string.Format(deleteSql, tableName)).ExecuteUpdateAsync();
                _logger.InfoFormat("{0} records deleted from: {1}", numEffected, tableName);
                tableName = Tables.JALDEREN_SHUTDOWN_REQUESTS;
                numEffected = await session.CreateSQLQuery(string.Format(deleteSql, tableName)).ExecuteUpdateAsync();
                _logger.InfoFormat("{0} records deleted from: {1}", numEffected, tableName);
                tableName = Tables.TFLX_USAGE;
                numEffected = await session.CreateSQLQuery(string.Format(deleteSql, tableName)).ExecuteUpdateAsync();
                _logger.InfoFormat("{0} records deleted from: {1}", numEffected, tableName);
                tableName = Tables.JALDEREN_USED_LICENSES_HS;
                numEffected = await session.CreateSQLQuery(string.Format(deleteSql, tableName)).ExecuteUpdateAsync();
                _logger.InfoFormat("{0} records deleted from: {1}", numEffected, tableName);
                // Commits only after all five deletes have succeeded.
                await transaction.CommitAsync();
            }
        }

        /// <summary>
        /// Standalone form that opens its own session and transaction and commits after every batch
        /// has run.
        /// </summary>
        internal async Task DeleteCurrentSessions(List<int> licenseInUseIDs)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName)) 
            using (var transaction = session.BeginTransaction())
            {
                await DeleteCurrentSessions(licenseInUseIDs, session);
                await transaction.CommitAsync();
            }
        }

        /// <summary>
        /// Rows are updated, not removed. For each matched row, a null EndTimeCandidate becomes
        /// 2099-01-01 01:01:01 UTC and any other value becomes null. IDs go to the database in
        /// chunks of at most 100. For 250 IDs, loops is 2, giving ranges 0–99 and 100–199, and then
        /// GetRange(200, 50) for the rest. For 200 IDs, the remainder is GetRange(200, 0), which is
        /// empty and skipped. An empty list runs no update and logs 0.
        /// </summary>
        internal async Task DeleteCurrentSessions(List<int> licenseInUseIDs, ISession session)
        {
            int count = licenseInUseIDs.Count;
            int loops = count / 100; //limitation of windows parameters count, IN operator
            List<int> tempList = null;
            int numEffected = 0;

            // This local function reads tempList and adds to numEffected through the closure. Each
            // caller must assign tempList before calling it.
            async Task UpdateTempList()
            {
                // The conditional Set is evaluated per row, so one call can move some rows to the
                // 2099 value and clear others in the same batch.
                numEffected += await session.Query<LicenseInUseHS>()
                                   .Where(lu => tempList.Contains(lu.ID.Value))
                                   .UpdateBuilder()
                                   .Set(lu => lu.EndTimeCandidate, licenseInUse => licenseInUse.EndTimeCandidate == null ? new DateTime(2099, 1, 1, 1, 1, 1, DateTimeKind.Utc) : (DateTime?)null)
                                   .UpdateAsync();
            }

            for (int i = 0; i < loops; i++)
            {
                tempList = licenseInUseIDs.GetRange(i * 100, 100);
                await UpdateTempList();
            }
            tempList = licenseInUseIDs.GetRange(loops * 100, count % 100);
            if (tempList.Count > 0)
            {
                await UpdateTempList();
            }
            // numEffected is the total number of rows updated across all batches.
            _logger.InfoFormat("{0} records deleted from current table", numEffected);
        }

        /// <summary>
        /// Uses the caller's session. Any exception is logged and turned into a license-terms
        /// breach for this customer instead of being rethrown. What happens to the caller's
        /// transaction is left to the caller.
        /// </summary>
        internal async Task DeleteCurrentSessionsForLiveMonitoring(List<int> licenseInUseIDs, ISession session)
        {
            try
            {
                await DeleteCurrentSessions(licenseInUseIDs, session);
            }
            catch (Exception err)
            {
                _logger.Error($"LiveMonitoring - Delete current records failed. Restarting in error mode", err);
                Logic.Licensing.BravaTiaLicensingManager.Instance(this.CustomerName).LicenseTermsBreached("LiveMonitoring - Delete current records failed");
            }
        }

        /// <summary>
        /// Returns the project periods of one usage session, joined to Project and ordered by start
        /// time ascending. AliasToBean fills ProjectUsageVO through the WithAlias names. The null
        /// locals serve only as alias targets inside expression trees and are never dereferenced.
        /// </summary>
        internal IList<ProjectUsageVO> GetProjectsUsage(ISession session, int usedLicenseId)
        {
            ProjectUsage projectUsage = null;
            ProjectUsageVO projectUsageVO = null;
            Project project = null;
            return session.QueryOver<ProjectUsage>(() => projectUsage)
                             .JoinQueryOver(pu => pu.Project, () => project)
                             .SelectList(list => list
                                .Select(() => projectUsage.StartDateUTC).WithAlias(() => projectUsageVO.StartDateUTC)
                                .Select(() => projectUsage.EndDateUTC).WithAlias(() => projectUsageVO.EndDateUTC)
                                .Select(() => project.ID).WithAlias(() => projectUsageVO.ProjectID)
                                .Select(() => project.ProjectName).WithAlias(() => projectUsageVO.ProjectName)
                             ).Where(() => projectUsage.UsageSession.ID == usedLicenseId)
                             .OrderBy(() => projectUsage.StartDateUTC).Asc
                             .TransformUsing(NHibernate.Transform.Transformers.AliasToBean<ProjectUsageVO>())
                             .List<ProjectUsageVO>();

        }

        /// <summary>
        /// Wraps the query above in a session of its own.
        /// </summary>
        internal IList<ProjectUsageVO> GetProjectsUsage(int usedLicenseId)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            using (var transaction = session.BeginTransaction())
            {
                return GetProjectsUsage(session, usedLicenseId);
            }
        }

        internal int GetProjectsUsageCount(int usedLicenseId)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            using (var transaction = session.BeginTransaction())
            {
                // RowCount issues a COUNT query instead of loading the ProjectUsage rows.
                return session.QueryOver<ProjectUsage>().Where(pu => pu.UsageSession.ID == usedLicenseId).RowCount();
            }
        }
        
        /// <summary>
        /// Groups ProjectUsage rows by session ID and counts each group. A session ID with no
        /// project usage produces no IdCount at all, so callers must treat a missing ID as zero.
        /// </summary>
        internal IList<IdCount> GetProjectsUsageCount(List<int> sessionIDs)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            using (var transaction = session.BeginTransaction())
            {
                IdCount idCount = null;

                return session.QueryOver<ProjectUsage>()
                    .SelectList(list => list.SelectCount(p => p.Id).WithAlias(() => idCount.Count)
                                            .SelectGroup(p => p.UsageSession.ID).WithAlias(()=> idCount.ID))
                    .WhereRestrictionOn(pu => pu.UsageSession.ID).IsIn(sessionIDs)
                    .TransformUsing(NHibernate.Transform.Transformers.AliasToBean<IdCount>())
                    .List<IdCount>();
            }
        }

        /// <summary>
        /// Calls Update for each detected session in the caller's session. Nothing is committed
        /// here.
        /// </summary>
        internal void UpdateSessions(ISession session, HashSet<LicenseInUseHS> updatedSessionsDetected)
        {
            foreach (LicenseInUseHS lu in updatedSessionsDetected)
            {
                this.Update(lu, session);
            }
        }

        /// <summary>
        /// Keeps sessions with this vendor and server that overlap [startTime, endTime]. A session
        /// overlaps if it started by endTime and either ended at or after startTime, or is still
        /// open with a candidate end at or after startTime or no candidate. The duration is clipped
        /// to the window: it runs from max(StartTime, startTime) to min(EndTime ?? EndTimeCandidate
        /// ?? endTime, endTime). For a 10:00–12:00 window, a session started at 9:30 with no end
        /// gives 12:00 − 10:00 = 2 h. A 2099 candidate set by DeleteCurrentSessions is clipped the
        /// same way. EndTimeUTC is null when both end fields are null.
        /// </summary>
        public async Task<IList<SessionForTFlexComputations>> GetSessionsForTFlexComputation(DateTime startTime, DateTime endTime, int licenseServerID, string vendor, ISession session)
        {
            return await session.Query<LicenseInUseHS>()
                                .Where(r => r.StartTime <= endTime && (r.EndTime >= startTime || r.EndTime == null && (r.EndTimeCandidate >= startTime || r.EndTimeCandidate == null)))
                                .Where(s => s.ParentLicense.Vendor == vendor)
                                .Where(s => s.ParentLicense.ParentServer.ID == licenseServerID)
                                .Select(s => new SessionForTFlexComputations()
                                {
                                    SessionID = s.ID.Value,
                                    Feature = s.ParentLicense.Name,
                                    UserID = s.LicenseUser.ID.Value,
                                    StartTimeUTC = s.StartTime,
                                    EndTimeUTC = s.EndTime ?? s.EndTimeCandidate,
                                    SessionDurationWithinFilter = ((s.EndTime ?? s.EndTimeCandidate ?? endTime) > endTime ? endTime : (s.EndTime ?? s.EndTimeCandidate ?? endTime))
                                         .Subtract(s.StartTime > startTime ? s.StartTime : startTime)
                                }).ToListAsync();

        }
    }
}
