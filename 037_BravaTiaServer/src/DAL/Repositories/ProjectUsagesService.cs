/*
 * Keeps track of which project the current agent user's open license usages on one workstation
 * belong to, in the database of one customer. Every public operation builds an HQL filter through
 * the two WorkstationFilter overloads and runs it in its own session and transaction, opened for
 * CustomerName. A project switch goes through UpdateLicensesWithProjectId. First
 * UpdateProjectUsages closes the open project usage rows with SQL for the configured database and
 * inserts new rows, and only then do the license usages get the new project id. Selection times
 * and the existence of open usages are read or stamped separately.
 */
using log4net;
using NHibernate;
using NHibernate.Type;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using SeltaNo.DbCore.HqlLayer;
using System;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{    
    public sealed class ProjectUsagesService
    {
        /// <summary>
        /// All three required arguments are checked here because later members dereference
        /// ActiveAgentUser.Computer and ActiveAgentUser.User and open sessions by CustomerName
        /// without checking again.
        /// </summary>
        public ProjectUsagesService(ActiveAgentUserHeader activeAgentUser, ConfigService configService, string customerName, ILog logger = null)
        {
            if (activeAgentUser == null)
            {
                throw new ArgumentNullException(nameof(activeAgentUser));
            }

            if (configService == null)
            {
                throw new ArgumentNullException(nameof(configService));
            }

            if (customerName == null)
            {
                throw new ArgumentNullException(nameof(customerName));
            }

            CustomerName = customerName;
            ActiveAgentUser = activeAgentUser;
            // A missing setting gives -1, which WorkstationFilter subtracts from now. The cutoff
            // then lies one minute in the future, so every usage started before that passes the
            // lifetime check.
            MinimumProjectLifetimeInMinutes = configService.GetInt("minimum_project_lifetime_in_minutes", -1);
            Logger = logger ?? LogManager.GetLogger(typeof(ProjectUsagesService));
        }
        
        private string CustomerName { get; }

        private ActiveAgentUserHeader ActiveAgentUser { get; }

        /// <summary>
        /// Filters match this value exactly or as the prefix "hostname.%", so "PC1" also matches a
        /// stored fully qualified name such as "PC1.office".
        /// </summary>
        private string Workstation => ActiveAgentUser.Computer.Hostname;

        private int MinimumProjectLifetimeInMinutes { get; }

        private ILog Logger { get; }
        
        /// <summary>
        /// Determines whether open feature usages for the <see cref="ActiveAgentUser"/> exist.
        /// </summary>
        public bool FeaturesExistForUserWorkstation()
        {
            var items = Hql.Table<LicenseInUseHS>();
            // The bool argument selects the overload without the lifetime check, so a usage
            // started one second ago still counts as existing.
            var where = WorkstationFilter(items, false);
            var select = Hql.Select(
                items,
                new IHqlItem[] { Hql.Count() },
                where: where);

            // The HQL count comes back as a long, so the generic argument has to be long and not
            // int.
            var count = ExecuteSelect<long>(select);
            var result = count > 0;

            Logger.DebugFormatEx("Found {0} features for {1}", count, ActiveAgentUser);

            return result;
        }

        /// <summary>
        /// Each call opens a new session for the customer and commits its own transaction, even for
        /// reads. UniqueResult fits here because callers only pass aggregate selects that yield a
        /// single value.
        /// </summary>
        private TEntity ExecuteSelect<TEntity>(HqlSelect select)
        {
            TEntity result;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var tx = session.BeginTransaction())
            {
                result = session.UniqueResult<TEntity>(select);
                tx.Commit();
            }

            return result;
        }

        /// <summary>
        /// Updates the project selection time on all feature usages for the <see cref="ActiveAgentUser"/>.
        /// </summary>
        public int UpdateProjectSelectTime()
        {
            var usages = Hql.Table<LicenseInUseHS>();
            var where = WorkstationFilter(usages, false);
            var update = Hql.Update(usages, where)
                .Set(l => l.RecentProjectSelectTime, DateTime.Now);
            return ExecuteUpdate(update);
        }

        /// <summary>
        /// Runs a bulk HQL update or insert in its own session and transaction and returns the
        /// affected row count. Successive calls are therefore not atomic with each other.
        /// </summary>
        private int ExecuteUpdate(IHqlEntityUpdate update)
        {
            int result;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var tx = session.BeginTransaction())
            {
                result = session.ExecuteUpdate(update);
                tx.Commit();
            }

            return result;
        }

        public void UpdateLicensesWithProjectId(int? projectId)
        {
            // Without an explicit project, the user's default project is the one being switched
            // to.
            var actualProjectId = projectId ?? ActiveAgentUser.User.DefaultProjectId;
            var usages = Hql.Table<LicenseInUseHS>();
            // This picks license usages older than the minimum lifetime whose project differs from
            // the target or is unset.
            var where = WorkstationFilter(usages, actualProjectId, true);
            var update = Hql.Update(usages, where)
                .Set(usages.Column(item => item.LicenseProject.ID), actualProjectId);

            // The order matters. UpdateProjectUsages builds its insert from license usages whose
            // project still differs from the target, so updating the licenses first would leave
            // that insert with no rows. When nothing was closed or added, the licenses are left
            // unchanged.
            if (UpdateProjectUsages(actualProjectId) > 0)
            {
                ExecuteUpdate(update);
            }
        }

        /// <summary>
        /// Gets recent project selection time on feature usages for the <see cref="ActiveAgentUser"/> on the given <see cref="Workstation"/>.
        /// </summary>
        public DateTime? RecentProjectSelectTime()
        {
            var usages = Hql.Table<LicenseInUseHS>();
            var where = WorkstationFilter(usages);
            // The single-argument call resolves to the bool overload, which has the lifetime check
            // on. MAX over zero rows yields null, and that is logged as NEVER.
            var select = Hql.Select(usages, new IHqlItem[] { Hql.Max(usages.Column(item => item.RecentProjectSelectTime)) }, where: where);
            var result = ExecuteSelect<DateTime?>(select);

            Logger.DebugFormatEx(
                "Recent project selection time for {0} is: {1}",
                ActiveAgentUser,  
                result?.ToString("G") ?? "NEVER");

            return result;
        }

        private int UpdateProjectUsages(int? setProjectId)
        {
            var usages = Hql.Table<LicenseInUseHS>();

            usages.Column(item => item.ID);
            var where = WorkstationFilter(usages, setProjectId);
            // One UTC instant is shared by both steps. Old usages are closed just before it and
            // new usages start at it.
            var closeTime = DateTime.UtcNow;
            var closeExpression = Hql.Value(closeTime);
            int rowsUpdated;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var tx = session.BeginTransaction())
            {
                var adoQuery = session.CreateSQLQuery(CloseOpenProjectUsagesQuery());

                // The bound close time is one second earlier. For a closeTime of 12:00:00, old
                // rows end at 11:59:59 at the latest, while new rows start at 12:00:00, so the two
                // never overlap. If the license usage already ended at 11:50:00, that earlier time
                // is kept.
                adoQuery.SetDateTime("closeTime", closeTime.AddSeconds(-1));
                adoQuery.SetString("workstation", Workstation);
                // The same exact-or-FQDN hostname match as in WorkstationFilter, expressed as a
                // SQL LIKE pattern.
                adoQuery.SetString("workstationFQDN", Workstation + ".%");
                adoQuery.SetInt32("userID", Convert.ToInt32(ActiveAgentUser.User.ID));
                // The parameter is bound with an explicit Int32 type so that a nullable value can
                // be passed.
                adoQuery.SetParameter("projectID", setProjectId, NHibernateUtil.Int32);
                // The close statement has committed before the insert below starts, because the
                // insert runs in a separate session through ExecuteUpdate.
                rowsUpdated = adoQuery.ExecuteUpdate();

                tx.Commit();

                if (rowsUpdated > 0)
                    Logger.InfoFormatEx("Closed {0} project usages for {1} with project <> {2}",
                        rowsUpdated, 
                        ActiveAgentUser,
                        setProjectId);
            }
            

            var setProjectUsages = Hql.Table<ProjectUsage>();
            var projects = Hql.Table<Project>();
            var projectId = projects.Column(item => item.ID);
            var insertColumns = new HqlColumn<ProjectUsage>[]
            {
                setProjectUsages.Column(p => p.UsageSession),
                setProjectUsages.Column(p => p.Project),
                setProjectUsages.Column(p => p.StartDateUTC)
            };

            // New project usage rows are inserted only when a target project is given. A null
            // target only closes rows.
            if (setProjectId != null)
            {
                // The join on the project id supplies the Project entity for each row. The select
                // yields one new usage per matching license usage: its session, the target project
                // and closeTime as the start.
                var selectToInsert = Hql.Select(
                    usages,
                    new IHqlItem[]
                    {
                        usages.Alias(),
                        projects.Alias(),
                        closeExpression
                    },
                    where: where,
                    joins: new[] { Hql.Join(projects, projectId.Equal(setProjectId)) });
                var insert = Hql.Insert(insertColumns, selectToInsert);
                var added = ExecuteUpdate(insert);

                // The return value counts closed and inserted rows together, and the caller only
                // tests it for being above zero.
                rowsUpdated += added;

                if (added > 0)
                    Logger.InfoFormatEx(
                        "Added {0} project usages for {1} with project: {2} starting: {3}",
                        added,
                        ActiveAgentUser,
                        setProjectId,
                        closeExpression.Value
                    );
            }
            return rowsUpdated;
        }

        /// <summary>
        /// This adds a project condition to the base filter. A null excludeProjectId means "usage
        /// has some project"; otherwise it means "usage has another project or none".
        /// </summary>
        private IHqlItem WorkstationFilter(
            HqlTable<LicenseInUseHS> usage,
            int? excludeProjectId,
            bool checkMinimumProjectLifetime = true)
        {
            if (usage == null)
            {
                throw new ArgumentNullException(nameof(usage));
            }

            var usageProjectId = usage.Column(item => item.LicenseProject.ID);
            var isNotMatchingCheck = excludeProjectId == null
                ? (IHqlItem)Hql.IsNotNull(usageProjectId)
                : Hql.Or(
                    Hql.NotEqual(usageProjectId, Hql.Value(excludeProjectId)),
                    Hql.IsNull(usageProjectId));

            return Hql.And(
                WorkstationFilter(usage, checkMinimumProjectLifetime),
                isNotMatchingCheck);
        }

        /// <summary>
        /// Open usages are those of the active user on this workstation where neither EndTime nor
        /// EndTimeCandidate is set.
        /// </summary>
        private IHqlItem WorkstationFilter(
            HqlTable<LicenseInUseHS> usage,
            bool checkMinimumProjectLifetime = true)
        {
            if (usage == null)
            {
                throw new ArgumentNullException(nameof(usage));
            }

            HqlColumn<LicenseInUseHS, int?> userId = usage.Column(l => l.LicenseUser.ID);
            HqlColumn<LicenseInUseHS, DateTime?> endTime = usage.Column(l => l.EndTime);
            HqlColumn<LicenseInUseHS, DateTime?> endTimeCandidate = usage.Column(l => l.EndTimeCandidate);
            HqlColumn<LicenseInUseHS, string> workstation = usage.Column(l => l.Workstation);

            var hqlItem = Hql.And(
                Hql.Equal(userId, Hql.Value(ActiveAgentUser.User.ID)),
                Hql.IsNull(endTime),
                Hql.IsNull(endTimeCandidate),
                Hql.Or(
                    Hql.Equal(workstation, Hql.Value(Workstation)),
                    Hql.Like(workstation, Workstation + ".%")));

            // Only usages older than the configured lifetime pass this check. With a value of 5, a
            // usage started 3 minutes ago is excluded, and one started 6 minutes ago is included.
            if (checkMinimumProjectLifetime)
            {
                var minimumProjectLifetimeBeforeNow = DateTime
                    .UtcNow
                    .AddMinutes(-MinimumProjectLifetimeInMinutes);
                hqlItem = Hql.And(
                    hqlItem,
                    Hql.LessThan(usage.Column(l => l.StartTime), Hql.Value(minimumProjectLifetimeBeforeNow)));
            }

            return hqlItem;
        }

        private string CloseOpenProjectUsagesQuery()
        {
            string query;

            // The SQL dialect follows the session producer's database type. Any type not listed
            // falls back to the SQL Server statement.
            switch (SessionProducer.Instance.DBType)
            {
                case "Firebird":
                    query = CloseOpenProjectUsagesQueryFirebird();
                    break;
                case "SQLEXPRESS":
                case "SqlServer_WinAuth":
                case "SqlServer_SQLServerAuth":
                    query = CloseOpenProjectUsagesQuerySQLServer();
                    break;
                case "MySql":
                    query = CloseOpenProjectUsagesQueryMySQL();
                    break;
                default:
                    query = CloseOpenProjectUsagesQuerySQLServer();
                    break;
            }

            return query;
        }

        /// <summary>
        /// The MySQL statement closes the open project usages of the user and workstation whose
        /// project differs from the target. LEAST sets the end to the earlier of the close time and
        /// the license usage's own end, or its end candidate when that is set.
        /// </summary>
        private string CloseOpenProjectUsagesQueryMySQL()
        {
            return $@"
            UPDATE {Tables.JALDEREN_PROJECTS_USAGE}  p
                INNER JOIN
                   {Tables.JALDEREN_USED_LICENSES_HS}  h ON p.SESSION_ID = h.ID
            SET
                   p.END_DATE_UTC = LEAST(:closeTime,
                                            COALESCE(h.END_TIME_UTC, h.END_TIME_CANDIDATE, :closeTime))
            WHERE

                p.END_DATE_UTC IS NULL
                AND p.PROJECT_ID <> :projectID
                AND h.USER_ID = :userID
                AND(h.HOSTNAME = :workstation OR h.HOSTNAME LIKE :workstationFQDN)
            ";
        }

        /// <summary>
        /// The SQL Server statement has no LEAST function here, so the CASE picks the close time
        /// only when the license usage's end lies after it. Otherwise it keeps that end, which
        /// gives the same minimum as in the other dialects.
        /// </summary>
        private string CloseOpenProjectUsagesQuerySQLServer()
        {
            return $@"
                UPDATE p
                SET 
	                p.END_DATE_UTC = (CASE 
		                              WHEN 
				                            DATEDIFF(second, :closeTime, COALESCE(h.END_TIME_UTC, h.END_TIME_CANDIDATE, :closeTime)) > 0
				                      THEN
					                        :closeTime
				                      ELSE
					                        COALESCE(h.END_TIME_UTC, h.END_TIME_CANDIDATE, :closeTime)
				                      END)
                FROM {Tables.JALDEREN_PROJECTS_USAGE}  p
                        INNER JOIN
                    {Tables.JALDEREN_USED_LICENSES_HS}  h ON p.SESSION_ID = h.ID 
                WHERE
	                p.END_DATE_UTC IS NULL
                    AND p.PROJECT_ID <> :projectID
	                AND h.USER_ID = :userID
                    AND (h.HOSTNAME = :workstation OR h.HOSTNAME LIKE :workstationFQDN)
            ";
        }

        /// <summary>
        /// The Firebird statement uses MERGE with every filter placed in the ON clause so that only
        /// matching open rows are updated. MINVALUE takes the earlier of the two times.
        /// </summary>
        private string CloseOpenProjectUsagesQueryFirebird()
        {
            return $@"
                MERGE INTO {Tables.JALDEREN_PROJECTS_USAGE}  p
                USING {Tables.JALDEREN_USED_LICENSES_HS} h ON p.SESSION_ID = h.ID
                    AND p.END_DATE_UTC IS NULL
                    AND p.PROJECT_ID <> :projectID
	                AND h.USER_ID = :userID
                    AND (h.HOSTNAME = :workstation OR h.HOSTNAME LIKE :workstationFQDN)
                WHEN MATCHED THEN 
                    UPDATE  
                    SET p.END_DATE_UTC = MINVALUE(:closeTime, COALESCE(h.END_TIME_UTC, h.END_TIME_CANDIDATE, :closeTime))
            ";
        }
    }
}
