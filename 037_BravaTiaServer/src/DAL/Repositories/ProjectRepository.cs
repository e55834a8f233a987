/*
 * Gives data access to Project records of one customer database through NHibernate. Basic create,
 * read, update and delete calls and simple lookups are passed to the RepositoryBase helpers.
 * Listing, membership and deletion work builds QueryOver, Criteria, Hql or raw SQL statements
 * directly against the mapped tables. GetProjectsList filters, counts, sorts (through
 * SortProjectsList) and pages one query built from a request object. Delete and DeleteProjects
 * clear or remove rows in user, license-usage and membership tables that refer to a project,
 * inside one transaction, before they delete the project row itself.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using SeltaNo.Shared;
using SeltaNo.DbCore.HqlLayer;
using System.Linq.Expressions;
using log4net;
using BravaTia.Server.VO;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// The repository is keyed by a nullable int ID, so ID.Value is used wherever a plain int is
    /// needed.
    /// </summary>
    public sealed class ProjectRepository : RepositoryBase<Project, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ProjectRepository));

        /// <summary>
        /// The selector item =&gt; item.ID tells the base class how to read a Project's key, and
        /// the customer name chooses the database the sessions are made for.
        /// </summary>
        public ProjectRepository(String custName, ISession session = null)
            : base(custName, item => item.ID, session)
        {
        }

        public void Add(Project project)
        {
            AddInternal(project);
        }

        public void Update(Project project)
        {
            UpdateInternal(project);
        }

        public void Remove(Project project)
        {
            RemoveInternal(project);
        }

        public Project GetById(int projectId)
        {
            return GetByIdInternal(projectId);
        }

        public IList<Project> GetByIds(ICollection<int> projectIds)
        {
            // The membership test on projectIds is passed to GetAllInternal as a predicate, so
            // projectIds must not be null.
            return GetAllInternal(project => projectIds.Contains(project.ID.Value));
        }

        public Project GetByProjectName(String projectName)
        {
            // The name match ignores case, so "Alpha" finds a project stored as "ALPHA". Get
            // returns the single match for the criterion.
            var criterion = Restrictions.Eq(
                Projections.Property<Project>(p => p.ProjectName),
                projectName
                )
                .IgnoreCase();

            return Get(criterion);
        }

        public IList<Project> GetAll()
        {
            return GetAllInternal();
        }

        public IList<Project> GetAllEnabled()
        {
            // "Enabled" means the IsValid flag equals '1'. IsEnabled and the default filter of
            // GetProjectsList use the same test.
            return GetAllInternal(p => p.IsValid == '1');
        }

        public IList<Project> GetProjectsList(ProjectsListRequest request, out int rowCount)
        {
            // rowCount starts at 0 and stays 0 for export or unpaged requests, because only the
            // paging branch counts rows.
            rowCount = 0;
            try
            {
                using (var session = GetCurrentSession())
                {
                    // The null alias is only read from inside lambda expressions. NHibernate uses
                    // it to name the query root and never dereferences it.
                    Project prjList = null;

                    var query = session.Value.QueryOver<Project>(() => prjList);

                    // A null or empty ID list adds no ID restriction at all, rather than matching
                    // nothing.
                    if (request.ProjectIDs != null && request.ProjectIDs.Count > 0)
                    {
                        query.Where(Restrictions.In(Projections.Property(() => prjList.ID).PropertyName, request.ProjectIDs.ToList()));
                    }
                        

                    // With ShowDisabled set, rows flagged '0' or '1' are both returned. Rows with
                    // any other IsValid value are still left out.
                    if (request.ShowDisabled)
                    {
                        var IsValidValues = new char[] { '0', '1' };
                        query.Where(Restrictions.In(Projections.Property(() => prjList.IsValid).PropertyName, IsValidValues));
                    }
                    else
                    {
                        query.Where(() => prjList.IsValid == '1');
                    }

                    if (request.Priority.HasValue)
                        query.And(() => prjList.Priority == request.Priority);

                    // Unlike GetByProjectName, this name filter is a plain equality, with no case
                    // folding.
                    if (!String.IsNullOrEmpty(request.ProjectName))
                        query.And(() => prjList.ProjectName == request.ProjectName);

                    if (request.CreationSource != null)
                        query.And(() => prjList.CreationSource == request.CreationSource);

                    // Start and end are copied to locals so the query lambdas capture fixed
                    // values. Together the two filters keep projects whose date span overlaps the
                    // window. For example, a window of 10–20 keeps a project running 1–12, because
                    // 12 >= 10 and 1 <= 20.
                    var startTimeUTC = request.StartTimeUTC;
                    // The start filter applies only when a start later than DateTime.MinValue is
                    // given.
                    if (request.StartTimeUTC > DateTime.MinValue)
                        query.And(() => prjList.EndDate >= (startTimeUTC == DateTime.MinValue ? DateTimeExtension.MinSupportedDateTime : startTimeUTC));

                    var endTimeUTC = request.EndTimeUTC;
                    // An end of DateTime.MaxValue is swapped for
                    // DateTimeExtension.MaxSupportedDateTime before the comparison is built.
                    if (request.EndTimeUTC > DateTime.MinValue)
                        query.And(() => prjList.StartDate <= (endTimeUTC == DateTime.MaxValue ? DateTimeExtension.MaxSupportedDateTime : endTimeUTC));

                    // Paging applies only to non-export requests that carry PagingData. The row
                    // count is taken before ordering and Skip/Take, so it counts every filtered
                    // row and not just one page. With StartRecord 20 and NumOfRecord 10, rows
                    // 21–30 of the sorted result are returned.
                    if (!request.BaseInfo.IsExport && request.BaseInfo.PagingData != null)
                    {
                        rowCount = query.RowCount();

                        SortProjectsList(query, request.BaseInfo.PagingData);

                        query.Skip(request.BaseInfo.PagingData.StartRecord);
                        query.Take(request.BaseInfo.PagingData.NumOfRecord);
                    }

                    return query.List();

                }
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into a null result. rowCount keeps whatever value
                // it had reached, so callers must test for null.
                _logger.Error("", ex);
                return null;
            }
        }

        /// <summary>
        /// Each recognised sort name adds an ordering in list order, so the first entry is the
        /// primary key. Unrecognised names are ignored, and a null Sort list leaves the query
        /// unordered. The direction value 1 means ascending and 2 means descending.
        /// </summary>
        private void SortProjectsList(IQueryOver<Project, Project> query, PagingData pagingData)
        {
            Project prjList = null;
            int direction = 1;
            List<string> sortVal = pagingData.Sort;

            // A missing or blank direction keeps ascending order. Any other text besides "asc"
            // (trimmed, any case) gives descending order, so both "DESC" and "down" sort
            // descending.
            if (pagingData.Direction != null && pagingData.Direction.Trim() != "")
            {
                if (pagingData.Direction.Trim().ToLower() == "asc")
                    direction = 1;
                else
                    direction = 2;
            }

            if (sortVal != null)
            {
                foreach (var sortcol in sortVal)
                {
                    // Names are trimmed but matched case-sensitively. Each column accepts a
                    // snake_case alias and a property-style name, so "name" works but "Name" does
                    // not.
                    switch (sortcol.Trim())
                    {
                        case "name":
                        case "ProjectName":
                            if (direction == 1)
                                query.OrderBy(() => prjList.ProjectName).Asc();
                            else
                                query.OrderBy(() => prjList.ProjectName).Desc();
                            break;

                        case "created_in":
                        case "CreationSource":
                            if (direction == 1)
                                query.OrderBy(() => prjList.CreationSource).Asc();
                            else
                                query.OrderBy(() => prjList.CreationSource).Desc();
                            break;

                        case "start_date":
                        case "StartTime":
                            if (direction == 1)
                                query.OrderBy(() => prjList.StartDate).Asc();
                            else
                                query.OrderBy(() => prjList.StartDate).Desc();
                            break;

                        case "end_date":
                        case "EndTime":
                            if (direction == 1)
                                query.OrderBy(() => prjList.EndDate).Asc();
                            else
                                query.OrderBy(() => prjList.EndDate).Desc();
                            break;

                        case "priority":
                        case "Priority":
                            if (direction == 1)
                                query.OrderBy(() => prjList.Priority).Asc();
                            else
                                query.OrderBy(() => prjList.Priority).Desc();
                            break;
                    }
                }
            }
        }

        public IList<Project> GetUserProjects(int userId)
        {
            // Returns each project whose Users collection holds a user with the given ID.
            return GetAllInternal(project => project.Users.Any(item => item.ID == userId));
        }

        /// <summary>
        /// Gets the projects with usages.
        /// </summary>
        /// <param name="projectIds">The project ids.</param>
        public ICollection<int> ProjectsWithUsages(ICollection<int> projectIds)
        {
            // Stub Project objects carrying only an ID are built so the In restriction can compare
            // the LicenseProject association by entity. Grouping by LicenseProject.ID returns each
            // used project once. For example, IDs {1,2,3} with usage rows for 1, 1 and 3 yield
            // {1,3}.
            var criterionValue = projectIds.Select(id => new Project { ID = id }).ToList();

            LicenseInUseHS usage = null;
            var predicate = Restrictions.In(Projections.Property(() => usage.LicenseProject), criterionValue);

            return PerformOperation(session =>
                session
                .QueryOver(() => usage)
                .Where(predicate)
                .SelectList(item => item.SelectGroup(x => x.LicenseProject.ID))
                .List<int>()
                );
        }

        /// <summary>
        /// Replaces the whole member list: every existing membership row for the project is
        /// deleted, then one row is inserted per given user. An empty sequence leaves the project
        /// with no members.
        /// </summary>
        public void UpdateProjectUsers(int projectID, IEnumerable<int> userIDs)
        {
            // The null check runs before any session or transaction is opened, so a null argument
            // changes nothing.
            if (userIDs == null)
            {
                throw new ArgumentNullException("userIDs");
            }

            using (var session = GetCurrentSession())
            using (var tx = session.BeginTransaction())
            {
                var query = session.Value.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_PROJECTS_USERS + " WHERE PROJECT_ID = :projectid");
                query.SetInt32("projectid", projectID);
                query.ExecuteUpdate();

                foreach (var userId in userIDs)
                {
                    var insert = session.Value.CreateSQLQuery("INSERT INTO " + Tables.JALDEREN_PROJECTS_USERS + " (PROJECT_ID , USER_ID) VALUES (:projectid, :userid)");
                    insert.SetInt32("projectid", projectID);
                    insert.SetInt32("userid", userId);
                    insert.ExecuteUpdate();
                }

                // The transaction is finished through CommitIfInternal only after the delete and
                // all inserts have run.
                tx.CommitIfInternal();
            }
        }

        /// <summary>
        /// The order matters. Users' default-project references and license-usage references are
        /// set to NULL, and membership rows are removed, before the project row is deleted, so no
        /// rows in those tables still point at the deleted project.
        /// </summary>
        public void Delete(int projectid)
        {
            using (var session = GetCurrentSession())
            using (var tx = session.BeginTransaction())
            {
                var qText = @"UPDATE " + Tables.JALDEREN_USERS + " SET DEFAULT_PROJECT_ID = NULL WHERE DEFAULT_PROJECT_ID = :projectid";
                var query = session.Value.CreateSQLQuery(qText);
                query.SetInt32("projectid", projectid);
                query.ExecuteUpdate();

                qText = @"UPDATE " + Tables.JALDEREN_USED_LICENSES_HS + " SET PROJECT_ID = NULL WHERE PROJECT_ID = :projectid";
                var query1 = session.Value.CreateSQLQuery(qText);
                query1.SetInt32("projectid", projectid);
                query1.ExecuteUpdate();

                qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_USERS + " WHERE PROJECT_ID = :projectid";
                var query2 = session.Value.CreateSQLQuery(qText);
                query2.SetInt32("projectid", projectid);
                query2.ExecuteUpdate();

                qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS + " WHERE ID = :projectid";
                var Query3 = session.Value.CreateSQLQuery(qText);
                Query3.SetInt32("projectid", projectid);
                Query3.ExecuteUpdate();

                tx.CommitIfInternal();

            }
        }

        public void EnableOrDisableProjects(ICollection<int> projectIDs, char isValid)
        {
            // A null or empty ID collection returns at once, without touching the database.
            if (projectIDs.IsNullOrEmpty())
                return;

            // One HQL bulk update sets IsValid to the given character on every listed project. The
            // value is not checked, so '1' makes the projects pass the enabled filters and '0'
            // makes them pass only when ShowDisabled is set.
            var project = Hql.Table<Project>();
            var inCriteria = Hql.In(project.Column(item => item.ID), Hql.Value(projectIDs));
            var hqlUpdate =
                Hql.Update(project, inCriteria)
                .Set(project.Column(item => item.IsValid), Hql.Value(isValid));

            PerformOperation(session => session.ExecuteUpdate(hqlUpdate));
        }

        /// <summary>
        /// Opens its own session from SessionProducer for this customer instead of using
        /// GetCurrentSession, and commits directly. Compared with Delete, it also clears rows in
        /// the project usage and project groups tables, all through one IN list. Any exception is
        /// logged and reported as false, and Commit is then never reached.
        /// </summary>
        public bool DeleteProjects(List<int> projectIDs)
        {
            bool success = false;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                using (ITransaction tx = session.BeginTransaction())
                {
                    string qText = @"UPDATE " + Tables.JALDEREN_USERS + " SET DEFAULT_PROJECT_ID = NULL WHERE DEFAULT_PROJECT_ID in (:projectids)";
                    var query = session.CreateSQLQuery(qText);
                    // The list is cast to the non-generic IEnumerable so the collection overload
                    // of SetParameterList binds it to the IN clause.
                    query.SetParameterList("projectids", projectIDs as System.Collections.IEnumerable);
                    query.ExecuteUpdate();

                    qText = @"UPDATE " + Tables.JALDEREN_USED_LICENSES_HS + " SET PROJECT_ID = NULL WHERE PROJECT_ID in (:projectids)";
                    var query1 = session.CreateSQLQuery(qText);
                    query1.SetParameterList("projectids", projectIDs as System.Collections.IEnumerable);
                    query1.ExecuteUpdate();

                    qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_USAGE + " WHERE PROJECT_ID in (:projectids)";
                    var query2 = session.CreateSQLQuery(qText);
                    query2.SetParameterList("projectids", projectIDs as System.Collections.IEnumerable);
                    query2.ExecuteUpdate();

                    qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_USERS + " WHERE PROJECT_ID in (:projectids)";
                    var query3 = session.CreateSQLQuery(qText);
                    query3.SetParameterList("projectids", projectIDs as System.Collections.IEnumerable);
                    query3.ExecuteUpdate();

                    qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_GROUPS + " WHERE PROJECT_ID in (:projectids)";
                    var query4 = session.CreateSQLQuery(qText);
                    query4.SetParameterList("projectids", projectIDs as System.Collections.IEnumerable);
                    query4.ExecuteUpdate();


                    qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS + " WHERE ID in (:projectids)";
                    var query5 = session.CreateSQLQuery(qText);
                    query5.SetParameterList("projectids", projectIDs as System.Collections.IEnumerable);
                    query5.ExecuteUpdate();

                    tx.Commit();
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete projects", ex);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Only the listed users whose default project is this one have that default cleared. Then
        /// their membership rows for this project are removed.
        /// </summary>
        public void DeleteUsersFromProject(int projectID, List<int> usersIds)
        {
            using (var session = GetCurrentSession())
            using (var tx = session.BeginTransaction())
            {
                string qText = @"Update " + Tables.JALDEREN_USERS +
                    " Set DEFAULT_PROJECT_ID = NULL Where DEFAULT_PROJECT_ID = :projectid and ID in (:users)";

                try
                {
                    var query = session.Value.CreateSQLQuery(qText);
                    query.SetInt32("projectid", projectID);
                    query.SetParameterList("users", usersIds as System.Collections.IEnumerable);
                    query.ExecuteUpdate();

                    qText = @"DELETE FROM " + Tables.JALDEREN_PROJECTS_USERS + " WHERE PROJECT_ID = :projectid and USER_ID in (:users)";

                    var query2 = session.Value.CreateSQLQuery(qText);
                    query2.SetInt32("projectid", projectID);
                    query2.SetParameterList("users", usersIds as System.Collections.IEnumerable);
                    query2.ExecuteUpdate();

                    tx.CommitIfInternal();
                }
                catch (Exception exc)
                {
                    // On failure the transaction is rolled back through RollbackIfInternal, the
                    // project ID is logged, and the exception is thrown again to the caller.
                    tx.RollbackIfInternal();
                    _logger.ErrorFormatEx($"ProjectRepository->DeleteUsersFromProject(): Failed to remove users from Project ID {projectID}", exc);
                    throw exc;
                }
                
            }
        }

        /// <summary>
        /// Adds each listed user only when no membership row exists yet, so users who are already
        /// members are skipped and not duplicated. No explicit transaction is opened here.
        /// </summary>
        public void AddUsersToProject(int projectID, List<int> usersIds)
        {
            using (var session = GetCurrentSession())
            {
                int count = 0;
                foreach (var userid in usersIds)
                {
                    count = 0;
                    var query = session.Value.CreateSQLQuery(@"SELECT count(*) FROM " + Tables.JALDEREN_PROJECTS_USERS + " where PROJECT_ID = :projectid and USER_ID = :userid ");
                    query.SetInt32("projectid", projectID);
                    query.SetInt32("userid", userid);
                    var res = query.UniqueResult();
                    // A null count result is treated as zero, which leads to an insert.
                    if (res == null)
                    {
                        count = 0;
                    }
                    else
                    {
                        count = Convert.ToInt32(res);
                    }
                    if (count == 0)
                    {
                        var qText = @"INSERT INTO " + Tables.JALDEREN_PROJECTS_USERS + " (PROJECT_ID, USER_ID) VALUES (:projectid , :userid)";
                        var query1 = session.Value.CreateSQLQuery(qText);
                        query1.SetInt32("projectid", projectID);
                        query1.SetInt32("userid", userid);
                        query1.ExecuteUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a project with this ID exists and its IsValid flag is '1'. An
        /// unknown ID gives false.
        /// </summary>
        public bool IsEnabled(int projectID)
        {
            Project project = null;

            var predicate =
                 Restrictions.And(
                 Restrictions.Eq(Projections.Property(() => project.ID), projectID),
                 Restrictions.Eq(Projections.Property(() => project.IsValid), '1'));

            return ExistsInternal(() => project, predicate);
        }

        public bool CheckProjectUserExist(int userID, int prjID)
        {
            bool exist = false;
            using (var session = GetCurrentSession())
            {
                // The count column is declared as an Int32 scalar so that UniqueResult<int> can
                // read it. Any count above zero means the user is a member.
                var query = session.Value.CreateSQLQuery(@"select count('x') AS COUNT_ID from " + Tables.JALDEREN_PROJECTS_USERS + @" a where
                                                    a.PROJECT_ID = :proj_id And
                                                    a.USER_ID = :user_id")
                                                    .AddScalar("COUNT_ID", NHibernate.NHibernateUtil.Int32);
                query.SetInt32("proj_id", prjID);
                query.SetInt32("user_id", userID);
                exist = query.UniqueResult<int>() > 0 ? true : false;
            }

            return exist;
        }

        public bool CheckProjectGroupExist(int grpID, int prjID)
        {
            bool exist = false;
            using (var session = GetCurrentSession())
            {
                // This uses the same counting pattern as CheckProjectUserExist, but against the
                // project-groups table.
                var query = session.Value.CreateSQLQuery(@"select count('x') AS COUNT_ID from " + Tables.JALDEREN_PROJECTS_GROUPS + @" a where
                                                a.PROJECT_ID = :proj_id And
                                                a.GROUP_ID = :grp_id")
                                                .AddScalar("COUNT_ID", NHibernate.NHibernateUtil.Int32);
                query.SetInt32("proj_id", prjID);
                query.SetInt32("grp_id", grpID);
                exist = query.UniqueResult<int>() > 0 ? true : false;
            }
            return exist;
        }

        public void AddProjectToSessionRequest(ProjectToSessionRequest prjToSessionRequest)
        {
            // The generic type is object because Save returns the generated identifier.
            PerformOperation<object>(session => session.Save(prjToSessionRequest));
        }

        /// <summary>
        /// Uses the caller's session and neither flushes nor commits, so the caller controls when
        /// the delete takes effect.
        /// </summary>
        public void RemoveProjectToSessionRequest(ISession session, ProjectToSessionRequest prjToSessionRequest)
        {
            session.Delete(prjToSessionRequest);
        }

        /// <summary>
        /// Loads every request. When asked, it initialises lazy proxies while the session is still
        /// open, so they can be read after the session is disposed. initAllProxies overrides
        /// initProxyTypes.
        /// </summary>
        public IList<ProjectToSessionRequest> GetAllProjectToSessionRequests(bool initAllProxies = false, IList<MappingProxyType> initProxyTypes = null)
        {
            IList<ProjectToSessionRequest> list = null;
            using (var session = GetCurrentSession())
            {
                list = session.Value.QueryOver<ProjectToSessionRequest>().List();
                if (null != list)
                {
                    if (initAllProxies || (null != initProxyTypes && initProxyTypes.Count > 0))
                    {
                        foreach (ProjectToSessionRequest pr in list)
                        {
                            // initProxyTypes is read only when initAllProxies is false. In that
                            // case the enclosing check has already proved it is non-null and
                            // non-empty.
                            if (initAllProxies || initProxyTypes.Contains(MappingProxyType.MonitoredProcesses))
                            {
                                if (null != pr.Process)
                                    NHibernateUtil.Initialize(pr.Process);
                            }

                            if (initAllProxies || initProxyTypes.Contains(MappingProxyType.Users))
                            {
                                // User and Project are initialised without the null check that
                                // Process gets.
                                NHibernateUtil.Initialize(pr.User);
                            }

                            if (initAllProxies || initProxyTypes.Contains(MappingProxyType.Projects))
                            {

                                NHibernateUtil.Initialize(pr.Project);
                            }
                        }
                    }
                }
            }

            return list;
        }
    }
}
