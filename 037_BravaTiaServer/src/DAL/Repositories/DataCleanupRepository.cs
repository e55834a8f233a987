/*
 * Stores and queries the records of data-cleanup processes, and runs the bulk deletes those
 * processes carry out, through NHibernate sessions for the customer given at construction. Simple
 * create, read, update and delete calls go through the RepositoryBase helpers. The history,
 * statistics and group and user purges run raw SQL, and each raw SQL statement uses the cleanup
 * timeout from the config. The history, statistics, denial and temp-level deletes take a session
 * from the caller, so the caller owns the transaction and the commit. DeleteGroups, DeleteUsers
 * and ClearProcesses open their own session and transaction. Rows in the TMP_NO_DELETE table,
 * keyed by process name, mark records a process must keep: DeleteUsers skips them, and
 * DeleteGroups and ClearProcesses remove them once their work is done.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using SeltaNo.Shared.AppConfig;
using BravaTia.Shared.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository for DataCleanup entities with int keys; it also hosts the purge statements the
    /// cleanup processes run against other tables.
    /// </summary>
    internal sealed class DataCleanupRepository: RepositoryBase<DataCleanup,int>
    {
        /// <summary>
        /// Logger for the whole class; DeleteGroups and DeleteUsers write their debug and error
        /// entries here.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of CleanupQueryTimeout, which is applied to every raw SQL statement below so that
        /// long deletes use the cleanup limit rather than the session default.
        /// </summary>
        private readonly IAppConfigJalderen _jalderenConfig;

        /// <summary>
        /// Only positive IDs are treated as valid keys. Without a config, the default AppConfigJalderen
        /// supplies the cleanup query timeout.
        /// </summary>
        public DataCleanupRepository(string custName, IAppConfigJalderen jalderenConfig = null) : base(custName, item => item.ID, null, key => key > 0)
        {
            // Falls back to a freshly built AppConfigJalderen when the caller passes no config, so
            // _jalderenConfig is never null after construction.
            _jalderenConfig = jalderenConfig ?? new AppConfigJalderen();
        }

        public void Add(DataCleanup dataCleanup)
        {
            AddInternal(dataCleanup);
        }

        public void Update(DataCleanup dataCleanup)
        {
            UpdateInternal(dataCleanup);
        }


        public void Remove(DataCleanup dataCleanup)
        {
            RemoveInternal(dataCleanup);
        }


        public DataCleanup GetByID(int dataCleanupID)
        {
            return GetByIdInternal(dataCleanupID);
        }

        public DataCleanup GetByName(string processName)
        {
            // SingleOrDefault returns null when no process has this name and throws when more than
            // one does; CheckProcessNameUnique is the check that keeps names distinct.
            return this.PerformOperation(session => session.Query<DataCleanup>().SingleOrDefault(d => d.ProcessName == processName));
        }

        public IList<DataCleanup> GetAll()
        {
            return GetAllInternal();
        }

        public IList<DataCleanup> GetOpenProcesses()
        {
            // A process counts as open while its EndTime is still null, whatever its record counts
            // show.
            return GetAllInternal(item => item.EndTime == null);
        }

        public int CalcHistoryRowCount(DateTime startDate, DateTime endDate)
        {
            // Opens its own session with the extra arguments true and 0 rather than going through
            // PerformOperation, and disposes it when the count is returned.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 0))
            {
                LicenseInUseHS licenseInUseHSAlias = null;
                // Counts history sessions that overlap [startDate, endDate] with the same rule
                // that DeleteLicenseUsageHistory applies. A closed session overlaps when it starts
                // by endDate and ends on or after startDate. An open session (EndTime null)
                // overlaps when it starts by endDate and its EndTimeCandidate is null or on or
                // after startDate. For example, with a range of 10:00–12:00, a session from 09:00
                // to 10:30 counts, one ending at 09:59 does not, and one started at 11:00 with no
                // end and no candidate counts.
                var query = session.QueryOver(() => licenseInUseHSAlias)
                    .Where(() => licenseInUseHSAlias.StartTime <= endDate)
                    .And(() =>
                        (licenseInUseHSAlias.EndTime != null && licenseInUseHSAlias.EndTime >= startDate)
                        || (licenseInUseHSAlias.EndTime == null && (licenseInUseHSAlias.EndTimeCandidate == null || licenseInUseHSAlias.EndTimeCandidate >= startDate))
                    );
                return query.RowCount();
            }
        }

        private int CalcGroupsRowCount(List<int> dontDeleteGroupsID)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                Group groupAlias = null;
                // Counts every group whose ID is not in dontDeleteGroupsID, which is the number of
                // groups a group purge would cover.
                var query = session.QueryOver(() => groupAlias)
                    .WhereNot(()=> groupAlias.ID.IsIn(dontDeleteGroupsID));
                return query.RowCount();
            }
        }

        public bool CheckProcessNameUnique(string processName)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                DataCleanup dataCleanupAlias = null;
                // Returns true only when no process, open or finished, already uses this name.
                return session.QueryOver(() => dataCleanupAlias)
                    .Where(() => dataCleanupAlias.ProcessName == processName)
                    .RowCount() == 0;
            }
        }

        public bool CheckProcessWithSameTypeIsRunning(BravaTia.Server.Enums.CleanupType processType)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                DataCleanup dataCleanupAlias = null;
                // CleanupType is stored as the enum's name, hence the ToString comparison. A
                // process of that type counts as running while it has handled fewer records than
                // its total or has no EndTime, so a finished EndTime with unhandled records still
                // blocks a new run.
                return session.QueryOver(() => dataCleanupAlias)
                    .Where(() => dataCleanupAlias.CleanupType == processType.ToString() 
                        && (dataCleanupAlias.NumberOfRecordsHandled < dataCleanupAlias.TotalRecords || dataCleanupAlias.EndTime == null))
                    .RowCount() > 0;
            }
        }

        /// <summary>
        /// Runs entirely inside the caller's session and transaction, so nothing is committed here.
        /// Each dependent table is purged before the history table because the deletes find their
        /// rows through a subquery on JALDEREN_USED_LICENSES_HS. If the history rows went first,
        /// those subqueries would match nothing and the dependent rows would stay behind.
        /// </summary>
        public void DeleteLicenseUsageHistory(DateTime startTime, DateTime endTime, ISession session)
        {
            // Every table is cleared in two passes. The first covers closed sessions that overlap
            // the range. An END_TIME_UTC >= :starttime test is never true for a NULL end time, so
            // open sessions need the second pass, which matches on END_TIME_CANDIDATE instead.
            // Together the two passes apply the same overlap rule as CalcHistoryRowCount.
            string sqlStr = @"Delete From " + Tables.JALDEREN_SESSION_IDLE_TIMES +
                            " Where HISTORY_SESSION_ID IN (Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                            " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = @"Delete From " + Tables.JALDEREN_SESSION_IDLE_TIMES + 
                     " Where HISTORY_SESSION_ID IN (Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime))";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

            sqlStr = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_USAGE
                     + " WHERE SESSION_ID IN (Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_USAGE +
                     " WHERE SESSION_ID IN (Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime))";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();


            sqlStr = @"DELETE FROM " + Tables.JALDEREN_SHUTDOWN_REQUESTS + " WHERE LICENSE_IN_USE_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = @"DELETE FROM " + Tables.JALDEREN_SHUTDOWN_REQUESTS + " WHERE LICENSE_IN_USE_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime))";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

            // TFLX_USAGE points to history sessions through three columns: the effective session
            // and the first and second double-charge sessions. Each column is cleared for both
            // closed and open sessions, making six statements, so no usage row is left pointing at
            // a history row that is about to be deleted.
            sqlStr = "DELETE FROM " + Tables.TFLX_USAGE + " WHERE EFFECTIVE_SESSION_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                    " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = "DELETE FROM " + Tables.TFLX_USAGE + " WHERE EFFECTIVE_SESSION_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime))";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = "DELETE FROM " + Tables.TFLX_USAGE + " WHERE FIRST_DBL_CHARGE_SESSION_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = "DELETE FROM " + Tables.TFLX_USAGE + " WHERE FIRST_DBL_CHARGE_SESSION_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime))";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = "DELETE FROM " + Tables.TFLX_USAGE + " WHERE SECOND_DBL_CHARGE_SESSION_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = "DELETE FROM " + Tables.TFLX_USAGE + " WHERE SECOND_DBL_CHARGE_SESSION_ID IN " +
                     "(Select ID From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime))";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();


            // The history rows themselves are deleted last, once nothing that is removed here
            // still refers to them. The two passes use the same closed and open conditions as the
            // dependent tables.
            sqlStr = @"Delete From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where START_TIME_UTC <= :endtime And END_TIME_UTC >= :starttime";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
            sqlStr = @"Delete From " + Tables.JALDEREN_USED_LICENSES_HS +
                     " Where END_TIME_UTC IS NULL And START_TIME_UTC <= :endtime And (END_TIME_CANDIDATE IS NULL OR END_TIME_CANDIDATE >= :starttime)";
            session.CreateSQLQuery(sqlStr).SetDateTime("starttime", startTime)
                .SetDateTime("endtime", endTime).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
        }

        /// <summary>
        /// The table and column names are placed into the SQL text by string replacement because
        /// identifiers cannot be bound as parameters, so callers must pass real identifiers.
        /// BETWEEN includes both ends, so rows stamped exactly at startTime or endTime are deleted
        /// too.
        /// </summary>
        internal void DeleteStatistics(string tableName, string dateColumnName, DateTime startTime, DateTime endTime, ISession session)
        {
            string sqlStr = @"Delete From [TableName] Where [DateColumnname] Between :starttime And :endtime";
            sqlStr = sqlStr.Replace("[TableName]", tableName);
            sqlStr = sqlStr.Replace("[DateColumnname]", dateColumnName);
            var query = session.CreateSQLQuery(sqlStr).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
            query.SetDateTime("starttime", startTime);
            query.SetDateTime("endtime", endTime);
            query.ExecuteUpdate();
        }

        internal void DeleteDenials(DateTime startTime, DateTime endTime, ISession session)
        {
            // Denials are single-timestamp rows, so the range test is an inclusive BETWEEN on
            // DATE_UTC rather than an overlap test.
            string sqlStr = @"Delete From " + Tables.JALDEREN_DENIALS + " Where DATE_UTC Between :starttime And :endtime";
            var query = session.CreateSQLQuery(sqlStr).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
            query.SetDateTime("starttime", startTime);
            query.SetDateTime("endtime", endTime);
            query.ExecuteUpdate();
        }

        internal void DeleteTempLevels(DateTime startTime, DateTime endTime, ISession session)
        {
            // Temp levels cover a span, so a row is deleted when its span overlaps the range at
            // all. For example, with a range of 10:00–12:00, a level running 11:30–13:00 is
            // deleted even though it ends after the range.
            string sqlStr = "Delete From " + Tables.JALDEREN_TMP_LEVELS + " Where START_UTC <= :endtime And END_UTC >= :starttime";
            var query = session.CreateSQLQuery(sqlStr).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
            query.SetDateTime("starttime", startTime);
            query.SetDateTime("endtime", endTime);
            query.ExecuteUpdate();
        }

        internal void DeleteTmpNoDelete(string processName, ISession session)
        {
            // Hands the work to DeleteFilterService, passing the database type from
            // SessionProducer so the service can build statements that fit the database in use.
            var deleteFilterService = new DeleteFilterService(session, SessionProducer.Instance.GetDatabaseType());
            deleteFilterService.Delete(processName);
        }

        internal void DeleteTmpNoDelete(string processName)
        {
            // Same as the overload above, but the session comes from PerformOperation rather than
            // from the caller.
            PerformOperation(session => DeleteTmpNoDelete(processName, session));
        }

        internal void DeleteTmpNoDelete()
        {
            PerformOperation(session =>
            {
                var deleteFilterService = new DeleteFilterService(session, SessionProducer.Instance.GetDatabaseType());
                // Calls DeleteAll rather than Delete, so no process name narrows what the service
                // removes.
                deleteFilterService.DeleteAll();
            });
        }

        private void DeleteMessageHistory()
        {
        }

        internal void DeleteGroups(IList<int> groupIDs, string processName, IList<EntityCreationSource> creationSources, ILog logger = null)
        {
            // A null logger is replaced with the class logger.
            logger = logger ?? _logger;

            // Opens its own session and transaction, so the whole group purge commits as one unit
            // or rolls back as one unit.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false, 0))
            {
                using (var transaction = session.BeginTransaction())
                {
                    try
                    {
                        // Rows in link and child tables that refer to the groups are deleted
                        // before the JALDEREN_GROUPS rows themselves, so no reference to a group
                        // ID is left once the group is gone. The same groupIDs list is bound as a
                        // parameter list in every statement.
                        var sqlStr = @"Delete FROM " + Tables.ACL_ENTITIES_TO_RESOURCES + @" 
                            Where ENTITY_TYPE = 2  And ENTITY_ID IN (:groupIDs)";
                        var query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from acl_entities_to_resources. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        sqlStr = @"Delete FROM " + Tables.ACL_GROUPS_TO_ROLES + @" Where GROUP_ID IN (:groupIDs)";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from acl_groups_to_roles. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        sqlStr = @"Delete FROM " + Tables.JALDEREN_GROUPS_COMPUTERS + @" Where GROUP_ID IN (:groupIDs) ";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from jalderen_groups_computers. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();
                        
                        sqlStr = @"Delete FROM " + Tables.JALDEREN_GROUPS_USERS + @" Where GROUP_ID IN (:groupIDs) ";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from jalderen_groups_users. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        sqlStr = @"Delete FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + @" Where GROUP_ID IN (:groupIDs) ";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from jalderen_option_file_group. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        sqlStr = @"Delete FROM " + Tables.JALDEREN_PROJECTS_GROUPS + @" Where GROUP_ID IN (:groupIDs)";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from jalderen_projects_groups. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        // Users whose default group is about to be deleted are moved to the
                        // built-in Everyone group instead of losing their default. This must
                        // happen before the groups are deleted.
                        sqlStr = @"UPDATE " + Tables.JALDEREN_USERS + " SET DEFAULT_GROUP_ID = :defaultGroupid "+
                            @" Where DEFAULT_GROUP_ID IN (:groupIDs)";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetInt32("defaultGroupid", GroupRepository.BravaTiaEveryoneGroup.ID.Value).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Update jalderen_users default group. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        // Removes hierarchy links in both directions, so a deleted group drops out
                        // both as a parent and as a child of groups that survive.
                        sqlStr = @"Delete FROM " + Tables.JALDEREN_GROUPS_RELATIONS + @" Where PARENT_ID IN (:groupIDs) OR CHILD_ID IN (:groupIDs)";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from JALDEREN_GROUPS_RELATIONS. SQL: {0}", sqlStr);
                        var rowsCount = query.ExecuteUpdate();
                        _logger.DebugFormat("{0} records deleted from JALDEREN_GROUPS_RELATIONS", rowsCount);

                        var ldapEntityRepository = new LdapEntityRepository(CustomerName);
                        // Entity records tied to the groups are removed inside this same session,
                        // so they are rolled back with everything else if a later step fails.
                        ldapEntityRepository.DeleteDeletedBravaTiaEntity(session, groupIDs.ToList(), BravaTiaObjectTypes.Group, true); 

                        sqlStr = @"Delete FROM " + Tables.JALDEREN_GROUPS + " Where ID IN (:groupIDs)";
                        query = session.CreateSQLQuery(sqlStr)
                            .SetParameterList("groupIDs", groupIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete from JALDEREN_GROUPS. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        // With the groups gone, the process's keep-list rows in TMP_NO_DELETE are
                        // cleared as part of the same transaction.
                        sqlStr = @"Delete From " + Tables.JALDEREN_TMP_NO_DELETE + " WHERE PROCESS_NAME = :process_name ";
                        query = session.CreateSQLQuery(sqlStr).SetString("process_name", processName).SetTimeout(_jalderenConfig.CleanupQueryTimeout);
                        _logger.DebugFormat("Delete TMP table records. SQL: {0}", sqlStr);
                        query.ExecuteUpdate();

                        transaction.Commit();
                    }
                    catch(Exception e)
                    {
                        // Any failure rolls back every delete and update above, is logged, and is
                        // rethrown to the caller.
                        transaction.Rollback();
                        _logger.Error("Failed to Delete groups data", e);
                        throw;
                    }
                } 
            }           
        }

        /// <summary>
        /// Deletes at most deleteCount users per call and returns the number of rows removed from
        /// JALDEREN_USERS, or 0 when no user qualifies. Unlike DeleteGroups, an exception is logged
        /// and not rethrown.
        /// </summary>
        internal int DeleteUsers(int deleteCount, string processName, ICollection<EntityCreationSource> creationSources = null)
        {
           var count = 0;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false, 0))
            {
                using (var transaction = session.BeginTransaction())
                {
                    try
                    {
                        // Users whose IDs are listed in TMP_NO_DELETE under this process name are
                        // excluded; the subquery stays an IQueryable, so the exclusion runs in the
                        // database.
                        var filter = session.Query<TmpNoDelete>()
                            .Where(item => item.ProcessName == processName).Select(item => item.RecordId);
                        var query = session.Query<User>().Where(item => !filter.Contains(item.ID));
                        // A creation-source filter applies only when the list is non-empty, so
                        // null and empty both mean users of any source qualify.
                        if (creationSources?.Count > 0)
                        {
                            query = query.Where(item => creationSources.Contains(item.CreationSource));
                        }
                        // Take limits the batch size. For example, with deleteCount 500 and 1,200
                        // qualifying users, this call deletes 500 of them.
                        var usersInfoGen = query.Select(item => new { item.ID, item.UserName}).Take(deleteCount);
                        var usersInfo = usersInfoGen.ToList();
                        var userIDs = usersInfo.Select(item => item.ID.Value).ToList();

                        // The user names are removed from the customer's header cache before any
                        // SQL runs, and a later rollback does not put them back.
                        var usersHeaderCache = CustomerMapper.Map[CustomerName].GetUserHeaderCache();
                        usersInfo.ForEach(info => usersHeaderCache.Remove(info.UserName));

                        // With no users selected, nothing is deleted and the transaction ends
                        // without a commit.
                        if (userIDs.Count > 0)
                        {
                            // Rows that refer to the users are removed from ACL, group,
                            // reservation, settings, project and feature-request tables before the
                            // users themselves, so the final delete leaves no child rows pointing
                            // at them.
                            var sqlStr = @"Delete FROM " + Tables.ACL_ENTITIES_TO_RESOURCES + @" 
                                   Where ENTITY_TYPE = 0 And ENTITY_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete From " + Tables.ACL_USERS_TO_ROLES + @" 
                                Where USER_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete From " + Tables.JALDEREN_GROUPS_USERS + @" 
                            Where USER_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete From " + Tables.JALDEREN_RESERVATIONS + @" 
                            Where USER_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs", userIDs)
                                .SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete From " + Tables.JALDEREN_USER_SETTINGS + @" 
                            Where USER_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete FROM " + Tables.JALDEREN_PROJECTS_USERS + @"
                            Where USER_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete FROM " + Tables.JALDEREN_FEATURE_USAGE_REQUEST + @"
                            Where USER_ID IN (:userIDs)";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            var ldapEntityRepository = new LdapEntityRepository(CustomerName);
                            ldapEntityRepository.DeleteDeletedBravaTiaEntity(session, userIDs, BravaTiaObjectTypes.User, true); 

                            // Password history is cleared through a subquery on JALDEREN_USERS.
                            // This has to run before the users delete below, or the subquery would
                            // find no IDs.
                            sqlStr = @"Delete From " + Tables.JALDEREN_USER_PASSWORD_HISTORY + @" Where USER_ID IN (SELECT ID FROM " +
                                        Tables.JALDEREN_USERS + @" Where ID IN (:userIDs) )";
                            session.CreateSQLQuery(sqlStr).SetParameterList("userIDs", userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            sqlStr = @"Delete From " + Tables.JALDEREN_USERS + @" 
                            Where ID IN (:userIDs)";
                            // count holds the number of rows this statement reports deleted, and
                            // it is what the method returns.
                            count = session.CreateSQLQuery(sqlStr).SetParameterList("userIDs"
                                , userIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                            // The commit goes through Retry.Do with a 20-second span and a count
                            // of 10.
                            Retry.Do(() => { transaction.Commit(); }, TimeSpan.FromSeconds(20), 10);
                        }                       
                    }
                    catch(Exception e)
                    {
                        // On failure the transaction is rolled back and the error logged. count
                        // stays 0 unless the failure happened after the users delete had set it.
                        transaction.Rollback();
                        _logger.Error("Failed to delete user history", e);
                    }
                }  
            }
            return count;
        }    

        /// <summary>
        /// Removes cleanup process records together with their TMP_NO_DELETE rows in one
        /// transaction. There is no catch block, so an exception leaves the commit unreached and
        /// passes to the caller.
        /// </summary>
        public void ClearProcesses(List<int> processesIDs)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // The keep-list rows go first because their subquery looks up process names in
                    // JALDEREN_DATA_CLEANUP. Deleting the process records first would leave those
                    // rows with no way to be matched.
                    var sqlStr = @"Delete From " + Tables.JALDEREN_TMP_NO_DELETE + 
                        " WHERE PROCESS_NAME in (SELECT PROCESS_NAME FROM " + Tables.JALDEREN_DATA_CLEANUP 
                        + " WHERE ID in (:processesIDs))";
                    session.CreateSQLQuery(sqlStr).SetParameterList("processesIDs", processesIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();

                    sqlStr = @"Delete From " + Tables.JALDEREN_DATA_CLEANUP + @" WHERE ID in (:processes_ids)";
                    session.CreateSQLQuery(sqlStr).SetParameterList("processes_ids", processesIDs).SetTimeout(_jalderenConfig.CleanupQueryTimeout).ExecuteUpdate();
                    transaction.Commit();                    
                }
            }
        }
    }
}
