/*
 * Reads and writes User records for one customer's database through NHibernate, and derives user
 * and workstation usage figures from LicenseInUseHS history rows. Most methods open a session with
 * SessionProducer for CustomerName and close it before returning; others accept a caller's session
 * so they can share its transaction. Queries are built in several ways: HQL strings, QueryOver,
 * LINQ, the HqlLayer builders, or native SQL with table names taken from Tables. Several
 * multi-step writes run in one transaction so that all of their steps commit or roll back
 * together. These include group removal, copying permissions and enabling or disabling users.
 * Because sessions close on return, lazy collections must be loaded while the session is still
 * open, using initProxies, isExport or InitUserProjects.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Type;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using SeltaNo.DbCore.HqlLayer;
using SeltaNo.Shared.Ldap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Apart from CustomerName, an instance holds no state. A second instance for the same
    /// customer, such as the one RemoveUsersFromGroup creates, therefore behaves exactly like this
    /// one.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserRepository));
        public const string BRAVATIA_GENERAL_USER_NAME = "GeneralUser";
        public const string BRAVATIA_GUEST_USER_NAME = "GuestUser";
        public const int BRAVATIA_GUEST_USER_ID = -1;

        public const string CACHE_NAME = "user.";

        public UserRepository(string custName)
        {
            this.CustomerName = custName;
        }

        /// <summary>
        /// CustomerName is the key for every SessionProducer session opened here. It also selects
        /// the customer's entry in CustomerMapper.Map, which holds the header cache and the login
        /// sessions.
        /// </summary>
        public string CustomerName { get; }

        /// <summary>
        /// Runs inside the caller's session and transaction. It deletes the user entity and then
        /// the user's LDAP entity record, so the caller's commit applies both changes together.
        /// </summary>
        public void Remove(ISession session, User user)
        {
            try
            {
                // The ID is read before Delete so it can still be passed to the LDAP cleanup
                // afterwards. A user whose ID is null throws here, and that exception is caught
                // below.
                int userId = user.ID.Value;
                session.Delete(user);
                LdapEntityRepository ldapEntityRepository = new LdapEntityRepository(CustomerName);
                ldapEntityRepository.DeleteDeletedBravaTiaEntity(session, userId, BravaTiaObjectTypes.User);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown. Remove(User) therefore still goes on to
                // commit its transaction.
                _logger.Error("Failed to remove user ", ex);
            }
        }

        /// <summary>
        /// Wraps the session-based Remove in its own session and transaction and commits once both
        /// deletes have been issued.
        /// </summary>
        public void Remove(User user)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    this.Remove(session, user);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// SaveOrUpdate inserts a transient user or updates one that already has an identifier. The
        /// commit writes it before the session closes.
        /// </summary>
        public void Add(User user)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.SaveOrUpdate(user);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// The session closes before returning. Collections left uninitialized (initProxies false)
        /// can then no longer be loaded from the returned user.
        /// </summary>
        public User GetById(int userID, bool initProxies = false, bool alsoSystemGroups = true)
        {
            User user = null;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                user = GetUserById(userID, initProxies, session, alsoSystemGroups);
            }
            return user;
        }

        /// <summary>
        /// Same lookup as the overload above, but runs in the caller's session, so the user stays
        /// attached to that session.
        /// </summary>
        public User GetById(int userID, bool initProxies, ISession session, bool alsoSystemGroups = true)
        {
            return GetUserById(userID, initProxies, session, alsoSystemGroups);
        }
        /// <summary>
        /// Loads by primary key and returns null for an unknown ID. When initProxies is set,
        /// Projects, Groups and Roles are loaded. Only in that case can alsoSystemGroups=false
        /// replace Groups with a list that excludes groups whose CreationSource is System.
        /// </summary>
        private User GetUserById(int userID, bool initProxies, ISession session, bool alsoSystemGroups = true)
        {
            User user = session.Get<User>(userID);

            if (user != null && initProxies)
            {
                NHibernateUtil.Initialize(user.Projects);
                NHibernateUtil.Initialize(user.Groups);
                NHibernateUtil.Initialize(user.Roles);
                if (!alsoSystemGroups)
                {
                    user.Groups = user.Groups.Where(g => g.CreationSource != Enums.EntityCreationSource.System).ToList();
                }
            }
            return user;
        }

        /// <summary>
        /// Plain name lookup in the caller's session, with no usage date and no collection loading.
        /// </summary>
        public User GetByUserName(string userName, ISession currentSession, log4net.ILog logger)
        {
            return GetByUserName(userName, false, false, currentSession, logger);
        }

        /// <summary>
        /// Opens a short-lived session for a plain name lookup. The returned user is detached once
        /// the session closes.
        /// </summary>
        public User GetByUserName(string userName, log4net.ILog logger)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                return GetByUserName(userName, false, false, session, logger);
            }
        }

        /// <summary>
        /// userName must not be null, because Trim is called on it straight away.
        /// </summary>
        public User GetByUserName(string userName, bool initProxies, bool getLatestUsageDate, log4net.ILog logger)
        {
            User user = null;

            userName = userName.Trim();

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                user = GetByUserName(userName, initProxies, getLatestUsageDate, session, logger);
            }

            return user;
        }

        /// <summary>
        /// Returns null when no user matches or the query throws. Both cases are logged through the
        /// supplied logger rather than the class logger.
        /// </summary>
        public User GetByUserName(string userName, bool initProxies, bool getLatestUsageDate, ISession currentSession, log4net.ILog logger)
        {
            userName = userName.Trim();

            User userAlias = null;
            User user = null;

            LicenseInUseHS licenseInUseAlias = null;

            try
            {
                // Matches the name exactly or ignoring case, then takes the row with the lowest
                // ID. With "Alice" stored as ID 7 and "alice" as ID 3, a request for "alice" or
                // "ALICE" matches both rows and returns ID 3. The query is marked cacheable for
                // NHibernate's query cache.
                user = currentSession.QueryOver<User>(() => userAlias)
                    .Where(Restrictions.Or(Restrictions.Eq(Projections.Property(() => userAlias.UserName), userName),
                        Restrictions.Eq(Projections.Property(() => userAlias.UserName), userName).IgnoreCase())
                        )
                    .OrderBy(() =>
                    userAlias.ID)
                    .Asc()
                    .Take(1)
                    .Cacheable()
                    .SingleOrDefault();

            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Failed to get user {0} ", userName), ex);
            }


            if (user != null)
            {
                // Only runs for a found user. It picks the latest EndTime among that user's
                // LicenseInUseHS rows.
                if (getLatestUsageDate)
                {
                    try
                    {
                        DateTime latestUsage = currentSession.QueryOver<LicenseInUseHS>(() => licenseInUseAlias)
                                 .Where(() => licenseInUseAlias.LicenseUser == user)
                                 .Select(
                                    Projections.Property<LicenseInUseHS>(u => u.EndTime))
                                 .OrderBy(() => licenseInUseAlias.EndTime).Desc
                          .Take(1)
             .SingleOrDefault<DateTime>();


                        // SingleOrDefault<DateTime> yields DateTime.MinValue when the user has no
                        // usage rows. In that case LatestUsageDate keeps whatever value it already
                        // had.
                        if (latestUsage != DateTime.MinValue)
                        {
                            user.LatestUsageDate = latestUsage;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to get the latest usage for user " + userName, ex);
                    }
                }
                // Unlike GetById, this also loads the DefaultProject and DefaultGroup proxies, so
                // they can be read after the session closes.
                if (initProxies)
                {
                    NHibernateUtil.Initialize(user.Projects);
                    NHibernateUtil.Initialize(user.DefaultProject);
                    NHibernateUtil.Initialize(user.Groups);
                    NHibernateUtil.Initialize(user.DefaultGroup);
                    NHibernateUtil.Initialize(user.Roles);
                }
            }
            else
            {
                logger.Debug(string.Format("Could not get user {0} ", userName));
            }

            return user;

        }

        /// <summary>
        /// Opens its own session and delegates to GetByPrefix. Despite enabledOnly, disabled users
        /// are included when it is false.
        /// </summary>
        public IList<User> GetAllValid(string userPrefix, bool enabledOnly = true)
        {
            IList<User> users = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                users = GetByPrefix(userPrefix, enabledOnly, session);
            }

            return users;
        }

        /// <summary>
        /// Builds HQL that returns lightweight User objects holding only ID and UserName. The
        /// enabled filter and the prefix filter are each optional, and the connecting keyword
        /// depends on which of them is present.
        /// </summary>
        public IList<User> GetByPrefix(string userPrefix, bool enabledOnly, ISession session)
        {
            StringBuilder sql = new StringBuilder("select new User(u.ID, u.UserName) from User u ");

            if (enabledOnly)
            {
                sql.Append("where u.IsValid = '1' ");
            }

            // A null, empty or whitespace-only prefix adds no name filter. Every user (or every
            // enabled user) is then returned.
            if (userPrefix != null && userPrefix.Trim() != "")
            {
                if (enabledOnly)
                {
                    sql.Append(" and ");
                }
                else
                {
                    sql.Append(" where ");
                }

                sql.Append(" lower(u.UserName) like :namel");
            }

            IQuery query = session.CreateQuery(sql.ToString());

            if (userPrefix != null && userPrefix.Trim() != "")
            {
                // The prefix is lowercased, trimmed and given a trailing wildcard. For example "
                // Jo " becomes "jo%", which the query compares with lower(u.UserName).
                query.SetString("namel", string.Format("{0}%", userPrefix.ToLower().Trim()));
            }

            return query.List<User>();
        }

        /// <summary>
        /// Same as GetAllValid: opens a session and delegates to the session-based GetByPrefix.
        /// </summary>
        public IList<User> GetByPrefix(string userPrefix, bool enabledOnly)
        {
            IList<User> users;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                users = GetByPrefix(userPrefix, enabledOnly, session);
            }

            return users;
        }

        /// <summary>
        /// Returns User objects built from five columns only. When bShowDisabled is false, rows
        /// with IsValid other than '1' are left out.
        /// </summary>
        public IList<User> GetFullList(bool bShowDisabled)
        {
            IList<User> users = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                string hql = "select new User(u.ID, u.UserName, u.FirstName, u.LastName, u.IsValid) from User u";
                if (!bShowDisabled)
                {
                    hql += " where u.IsValid = '1'";
                }
                users = session.CreateQuery(hql).List<User>();
            }


            return users;
        }

        /// <summary>
        /// Native SQL finds users with no group membership. It left-joins users to the group link
        /// table, groups by user ID and keeps groups with zero matched link rows.
        /// </summary>
        public IList<User> GetUsersWithNoGroup()
        {
            IList<User> users = null;

            // The user columns are wrapped in MAX only to satisfy GROUP BY. Each group holds a
            // single user row, so MAX returns that user's own value.
            const string sql = @"SELECT jalderen_users.ID as ID, MAX(jalderen_users.USER_NAME) as UserName, MAX(jalderen_users.FIRST_NAME) as FirstName, MAX(jalderen_users.LAST_NAME) as LastName, MAX(jalderen_users.DEPARTMENT) as Department, MAX(jalderen_users.IS_VALID) as IsValid, COUNT(jalderen_groups_users.USER_ID) as GROUPS_COUNT 
                               FROM jalderen_users LEFT JOIN jalderen_groups_users ON jalderen_users.ID = jalderen_groups_users.USER_ID
                               GROUP BY jalderen_users.ID
                               HAVING COUNT(jalderen_groups_users.USER_ID) = 0";

            // Placeholders such as jalderen_users in the SQL are swapped for the configured table names
            // by CreateSQLQueryFormat.
            NameValue keyValue = new NameValue{
                {"jalderen_users", Tables.JALDEREN_USERS},{"jalderen_groups_users", Tables.JALDEREN_GROUPS_USERS}
            };

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // Each registered scalar alias is copied onto the User property of the same name
                // by AliasToBeanResultTransformer. IsValid is read as a character, matching the
                // '1' comparisons elsewhere.
                users = session.CreateSQLQueryFormat(sql, keyValue).
                    AddScalar("ID", NHibernateUtil.Int32).
                AddScalar("UserName", NHibernateUtil.String).
                AddScalar("FirstName", NHibernateUtil.String).
                AddScalar("LastName", NHibernateUtil.String).
                AddScalar("Department", NHibernateUtil.String).
                AddScalar("IsValid", NHibernateUtil.Character).
               SetResultTransformer(new AliasToBeanResultTransformer(typeof(User))).List<User>();
            }

            return users;
        }

        /// <summary>
        /// Same pattern as GetUsersWithNoGroup, with the project link table in place of the group
        /// link table. It returns users that belong to no project.
        /// </summary>
        public IList<User> GetUsersWithNoProject()
        {
            IList<User> users = null;

            const string sql = @"SELECT jalderen_users.ID as ID, MAX(jalderen_users.USER_NAME) as UserName, MAX(jalderen_users.FIRST_NAME) as FirstName, MAX(jalderen_users.LAST_NAME) as LastName, MAX(jalderen_users.DEPARTMENT) as Department, MAX(jalderen_users.IS_VALID) as IsValid, COUNT(jalderen_projects_users.USER_ID) as PROJECTS_COUNT 
                               FROM jalderen_users LEFT JOIN jalderen_projects_users ON jalderen_users.ID = jalderen_projects_users.USER_ID
                               GROUP BY jalderen_users.ID
                               HAVING COUNT(jalderen_projects_users.USER_ID) = 0";

            NameValue keyValue = new NameValue{
                {"jalderen_users", Tables.JALDEREN_USERS},{"jalderen_projects_users", Tables.JALDEREN_PROJECTS_USERS}
            };

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                users = session.CreateSQLQueryFormat(sql, keyValue).
                    AddScalar("ID", NHibernateUtil.Int32).
                AddScalar("UserName", NHibernateUtil.String).
                AddScalar("FirstName", NHibernateUtil.String).
                AddScalar("LastName", NHibernateUtil.String).
                AddScalar("Department", NHibernateUtil.String).
                AddScalar("IsValid", NHibernateUtil.Character).
                SetResultTransformer(new AliasToBeanResultTransformer(typeof(User))).
                List<User>();
            }
            return users;
        }

        /// <summary>
        /// Builds one HQL query from the request's filters, search, sort and paging.
        /// CountUsersForPage applies the same filters for the total, so the two methods must change
        /// together.
        /// </summary>
        public IList<User> GetUsersForPage(UsersForPageRequest usersForPage, bool isExport)
        {
            IList<User> users = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // distinct is needed because the left joins to groups, roles and projects yield
                // one row per combination. Without it a user with two groups and three roles would
                // appear six times.
                StringBuilder hql = new StringBuilder("select distinct u from User u ");
                hql.Append(" left join u.Groups g ");
                hql.Append(" left join u.Roles r ");
                hql.Append(" left join u.Projects p");

                // addWhere stays true until some condition has emitted "where". Each later
                // condition checks it to choose between "where" and "and", so the order of the
                // blocks below does not affect validity.
                bool addWhere = true;

                if (!usersForPage.ShowDisabled)
                {
                    hql.Append(" where u.IsValid = '1'");
                    addWhere = false;
                }

                if (!string.IsNullOrWhiteSpace(usersForPage.BaseInfo.PagingData.Search))
                {
                    // Each search column is validated by CheckUserPropertyPath and wrapped as
                    // LOWER(u.col) LIKE :search. For example, columns ["UserName","Email"] give
                    // (LOWER(u.UserName) LIKE :search OR LOWER(u.Email) LIKE :search). An unknown
                    // column throws ArgumentException before any query runs.
                    string searchPar = string.Join(" OR ", usersForPage.BaseInfo.PagingData.SearchColumns.Select(sc => "LOWER(u." + CheckUserPropertyPath(session, sc) + ") LIKE :search"));


                    if (addWhere)
                    {
                        hql.Append(" where (" + searchPar + ")");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and (" + searchPar + ")");
                    }

                }

                // With a left join, filtering on g.ID keeps only users that have a group row with
                // that ID. The same holds for the role and project filters below.
                if (usersForPage.GroupID != null)
                {
                    if (addWhere)
                    {
                        hql.Append(" where ");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and ");
                    }

                    hql.Append(" g.ID = :groupid");
                }

                if (usersForPage.RoleID != null)
                {
                    if (addWhere)
                    {
                        hql.Append(" where r.ID = :roleid");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and r.ID = :roleid");
                    }


                }

                if (usersForPage.ProjectID != null)
                {
                    if (addWhere)
                    {
                        hql.Append(" where p.ID = :projectid");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and p.ID = :projectid");
                    }
                }

                // Every sort field is validated and prefixed with "u.". The single Direction value
                // is appended after each field, so ["LastName","FirstName"] with "desc" gives
                // u.LastName desc, u.FirstName desc.
                if (usersForPage.BaseInfo.PagingData.Sort != null && usersForPage.BaseInfo.PagingData.Sort.Count > 0)
                {
                    hql.Append(" order by ");

                    bool firstInput = true;

                    foreach (string sortFi in usersForPage.BaseInfo.PagingData.Sort)
                    {
                        if (firstInput)
                        {
                            hql.Append("u." + CheckUserPropertyPath(session, sortFi));
                            firstInput = false;
                        }
                        else
                        {
                            hql.Append(", u." + CheckUserPropertyPath(session, sortFi));
                        }

                        // An empty or missing Direction emits no keyword, leaving the database
                        // default order. Any non-empty value other than "asc" sorts descending.
                        if (!string.IsNullOrWhiteSpace(usersForPage.BaseInfo.PagingData.Direction))
                        {
                            if (usersForPage.BaseInfo.PagingData.Direction.Trim().ToLower() == "asc")
                            {

                                hql.Append(" asc ");

                            }
                            else
                            {
                                hql.Append(" desc ");
                            }
                        }
                    }
                }

                IQuery query = session.CreateQuery(hql.ToString());

                // Parameters are bound under exactly the same conditions that added their
                // placeholders. Binding a name that is absent from the HQL, or leaving one
                // unbound, would make the query fail.
                if (!string.IsNullOrWhiteSpace(usersForPage.BaseInfo.PagingData.Search))
                {
                    query.SetString("search", "%" + usersForPage.BaseInfo.PagingData.Search.Trim().ToLower() + "%");
                }

                if (usersForPage.GroupID != null)
                {
                    query.SetInt32("groupid", usersForPage.GroupID.Value);
                }

                if (usersForPage.RoleID != null)
                {
                    query.SetInt32("roleid", usersForPage.RoleID.Value);
                }

                if (usersForPage.ProjectID != null)
                {
                    query.SetInt32("projectid", usersForPage.ProjectID.Value);
                }

                // Paging applies only when both StartRecord and NumOfRecord differ from -1. If
                // either is -1, all matching users are returned.
                if (usersForPage.BaseInfo.PagingData.StartRecord != -1 && usersForPage.BaseInfo.PagingData.NumOfRecord != -1)
                {
                    query.SetFirstResult(usersForPage.BaseInfo.PagingData.StartRecord);
                    query.SetMaxResults(usersForPage.BaseInfo.PagingData.NumOfRecord);
                }

                users = query.List<User>();

                // For exports, Groups and Projects are loaded while the session is still open, so
                // callers can read them after the method returns.
                if (isExport && users != null && users.Count > 0)
                {
                    foreach (User user in users)
                    {
                        NHibernateUtil.Initialize(user.Groups);
                        NHibernateUtil.Initialize(user.Projects);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// A boxed int is matched against u.ID. Any other value, including a numeric string or a
        /// long, is turned into a lowercase string and compared with LOWER(u.UserName). The result
        /// is true when the user holds a role named 'admin_role'.
        /// </summary>
        public bool IsUserInAdminRole(object userParameter)
        {
            bool result = false;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                StringBuilder hql = new StringBuilder("select distinct u from User u ");
                hql.Append(" left join u.Roles r ");

                hql.Append(" where r.Name = 'admin_role'");

                if (userParameter is int)
                {
                    hql.Append(" and u.ID = :userid");
                }
                else
                {
                    hql.Append(" and LOWER(u.UserName) = :username");
                }


                IQuery query = session.CreateQuery(hql.ToString());

                if (userParameter is int)
                {
                    query.SetInt32("userid", int.Parse(userParameter.ToString()));
                }
                else
                {
                    query.SetString("username", userParameter.ToString().ToLower());
                }

                result = query.List().Count > 0;
            }

            return result;
        }
        /// <summary>
        /// Same admin-role check as IsUserInAdminRole, restricted to lookup by user ID.
        /// </summary>
        public bool IsUserInAdminRoleBase(int userID)
        {
            bool result = false;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                StringBuilder hql = new StringBuilder("select distinct u from User u ");
                hql.Append(" left join u.Roles r ");

                hql.Append(" where r.Name = 'admin_role'");

                hql.Append(" and u.ID = :userid");


                IQuery query = session.CreateQuery(hql.ToString());

                query.SetInt32("userid", userID);
                result = query.List().Count > 0;
            }

            return result;
        }

        /// <summary>
        /// Returns one entry per distinct (user name, workstation) pair with license usage
        /// overlapping the range. The usage must belong to the given vendor, on servers whose
        /// LmType is not the AppManager type. Errors are logged and rethrown.
        /// </summary>
        public List<UserWorkstation> GetUniqueUsersWorkStationsPerVendor(DateTime startTime, DateTime endTime, string vendorName)
        {
            List<UserWorkstation> usersWorkstations = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    try
                    {
                        var usersWorkstationsForInUse = (from hs in session.Query<LicenseInUseHS>()
                                                         where hs.StartTime <= endTime && (hs.EndTime >= startTime || hs.EndTimeCandidate >= startTime)
                                                               && hs.ParentLicense.Vendor == vendorName && hs.ParentLicense.ParentServer.LmType != LMPluginsManager.LicenseServerTypeAppManager
                                                         group hs by new
                                                         {
                                                             hs.LicenseUser.UserName,
                                                             hs.Workstation
                                                         }
                                                             )
                            .Select(group => new UserWorkstation
                            {
                                UserName = group.Key.UserName,
                                Workstation = group.Key.Workstation
                            }).ToList();

                        usersWorkstations = usersWorkstationsForInUse;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to execute Total unique users/workstations per Vendor query", ex);
                        throw;
                    }
                }
            }

            return usersWorkstations;
        }

        /// <summary>
        /// Has no end bound. It joins two result sets: pairs whose usage ended (or is expected to
        /// end) at or after startTime, and pairs whose usage is still open with neither end value
        /// set.
        /// </summary>
        public List<UserWorkstation> GetUniqueUsersWorkStationsPerVendor(DateTime startTime, string vendorName)
        {
            List<UserWorkstation> usersWorkstations = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    try
                    {
                        var usersWorkstationsForInUseStartedHours = (from hs in session.Query<LicenseInUseHS>()
                                                                     where (hs.EndTime >= startTime || hs.EndTimeCandidate >= startTime) && hs.ParentLicense.Vendor == vendorName
                                                                          && hs.ParentLicense.ParentServer.LmType != LMPluginsManager.LicenseServerTypeAppManager
                                                                     group hs by new { hs.LicenseUser.UserName, hs.Workstation })
                            .Select(group => new UserWorkstation
                            {
                                UserName = group.Key.UserName,
                                Workstation = group.Key.Workstation
                            }).ToList();


                        var usersWorkstationsForInUse = (from hs in session.Query<LicenseInUseHS>()
                                                         where (hs.EndTime == null && hs.EndTimeCandidate == null) && hs.ParentLicense.Vendor == vendorName
                                                               && hs.ParentLicense.ParentServer.LmType != LMPluginsManager.LicenseServerTypeAppManager
                                                         group hs by new
                                                         {
                                                             hs.LicenseUser.UserName,
                                                             hs.Workstation
                                                         }
                                                             )
                            .Select(group => new UserWorkstation
                            {
                                UserName = group.Key.UserName,
                                Workstation = group.Key.Workstation
                            }).ToList();

                        // Union drops pairs present in both lists according to UserWorkstation's
                        // equality, then materializes the combined list.
                        usersWorkstations = usersWorkstationsForInUseStartedHours.Union(usersWorkstationsForInUse).ToList();



                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to execute Total unique users/workstations per Vendor query", ex);
                        throw;
                    }
                }
            }

            return usersWorkstations;
        }

        /// <summary>
        /// Adds ordering by UserName to the QueryOver, ascending unless Direction is a non-empty
        /// value other than "asc". Sort fields other than "username", compared case-insensitively
        /// after trimming, are ignored.
        /// </summary>
        private void SortResult(NHibernate.IQueryOver<LicenseInUseHS, LicenseInUseHS> query, PagingData pagingData)
        {
            User userAlias = null;

            int dirNum = 1;

            var sort = pagingData.Sort;
            if (pagingData.Direction != null && pagingData.Direction.Trim() != "")
            {
                if (pagingData.Direction.Trim().ToLower() == "asc")
                {

                    dirNum = 1;

                }
                else
                {
                    dirNum = 2;
                }
            }

            string sortNameLower;
            if (sort != null)
            {
                foreach (string sortFi in sort)
                {
                    sortNameLower = sortFi.Trim().ToLower();
                    if (sortNameLower == "username")
                    {
                        if (dirNum == 1)
                        {
                            query.OrderBy(() => userAlias.UserName).Asc();
                        }
                        else
                        {
                            query.OrderBy(() => userAlias.UserName).Desc();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a session and delegates to the range overload. It returns -1 when the query fails.
        /// </summary>
        public int GetNumberOfUniqueUsers(DateTime startTime, DateTime endTime)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                return GetNumberOfUniqueUsers(startTime, endTime, session);
            }
        }

        /// <summary>
        /// Opens a session and delegates to the open-ended overload. It returns -1 when the query
        /// fails.
        /// </summary>
        public int GetNumberOfUniqueUsers(DateTime startTime)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                return GetNumberOfUniqueUsers(startTime, session);
            }
        }

        /// <summary>
        /// Counts distinct LicenseUser values among usage rows overlapping the range. Rows that are
        /// still open count when their EndTimeCandidate is at or after startTime or is also null.
        /// On failure it logs and returns -1.
        /// </summary>
        public int GetNumberOfUniqueUsers(DateTime startTime, DateTime endTime, ISession session)
        {
            try
            {
                var query = (from r in session.Query<LicenseInUseHS>()
                             where r.StartTime <= endTime && (r.EndTime >= startTime || (r.EndTime == null && (r.EndTimeCandidate >= startTime || r.EndTimeCandidate == null)))
                             group r by r.LicenseUser into u
                             select u.Key.ID).ToArray();

                return query.Length;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to execute Total unique users per Vendor query", ex);
            }

            return -1;
        }

        /// <summary>
        /// Collects IDs of users active since startTime from three groups. These are users whose
        /// latest EndTime is at or after startTime, users with an open row whose candidate end is
        /// at or after startTime, and users with an open row having no end values at all. The
        /// method returns null on failure.
        /// </summary>
        private static int[] GetUniqueUserIds(DateTime startTime, ISession session)
        {
            try
            {
                var query1 = (from r in session.Query<LicenseInUseHS>()
                              group r by r.LicenseUser into u
                              where u.Max(r => r.EndTime) >= startTime
                              select u.Key.ID).ToArray();

                var query2 = (from r in session.Query<LicenseInUseHS>()
                              where r.EndTime == null && r.EndTimeCandidate >= startTime
                              group r by r.LicenseUser into u
                              select u.Key.ID).ToArray();

                var query3 = (from r in session.Query<LicenseInUseHS>()
                              where r.EndTime == null && r.EndTimeCandidate == null
                              group r by r.LicenseUser into u
                              select u.Key.ID).ToArray();


                // Union already removes duplicate IDs; the extra Distinct keeps the result unique
                // either way. Null IDs are dropped before unwrapping, so the array contains only
                // real user IDs.
                return query3.Union(query1).Union(query2).
                    Distinct().
                    Where(s => s != null).
                    Select(s => s.Value).
                    ToArray();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to execute Total unique users per Vendor query", ex);
            }
            return null;
        }

        /// <summary>
        /// Turns a failed ID lookup (null) into -1 so callers can tell failure apart from zero
        /// users.
        /// </summary>
        public int GetNumberOfUniqueUsers(DateTime startTime, ISession session)
        {
            var query = GetUniqueUserIds(startTime, session);

            return query?.Length ?? -1;
        }

        /// <summary>
        /// A failed ID lookup is treated as no users and yields an empty array. Otherwise the IDs
        /// are split with Batch(1000), and each chunk loads its user names in one query through
        /// BatchLoadUserName.
        /// </summary>
        public string[] GetActiveUsernames(DateTime startTime)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                var query = GetUniqueUserIds(startTime, session) ?? new int[0];
                return query.Length > 0 ? query.Batch(1000).SelectMany(us => BatchLoadUserName(session, us)).ToArray() : new string[0];
            }
        }

        /// <summary>
        /// Translates users.Contains into an IN list over the chunk's IDs and returns the matching
        /// names. The order is whatever the database returns, not the order of the IDs.
        /// </summary>
        private static IEnumerable<string> BatchLoadUserName(ISession session, IEnumerable<int> users)
        {
            return session.Query<User>().Where(u => users.Contains(u.ID.Value)).Select(u => u.UserName).ToArray();
        }

        /// <summary>
        /// Counts users whose ID does not appear for processName in the no-delete table. When
        /// creationSources is given, only users whose SOURCE is one of those values are counted.
        /// </summary>
        public int CountUsersToDelete(string processName, IList<Enums.EntityCreationSource> creationSources)
        {
            int count = 0;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true, 0))
            {
                string sql = "SELECT COUNT(1) FROM " + Tables.JALDEREN_USERS + " WHERE ";

                if (creationSources != null && creationSources.Count > 0)
                {
                    // The source clause ends with AND so the ID NOT IN clause can follow it.
                    // Without sources, WHERE is followed directly by the ID clause.
                    sql += " SOURCE IN(:creationSources) AND ";
                }

                sql += " ID NOT IN(SELECT RECORD_ID FROM " + Tables.JALDEREN_TMP_NO_DELETE + " WHERE PROCESS_NAME = :process_name)";

                IQuery query = session.CreateSQLQuery(sql).SetString("process_name", processName);

                if (creationSources != null && creationSources.Count > 0)
                {
                    // Enum values are bound by name via ToString, so SOURCE must hold the enum
                    // member names.
                    query.SetParameterList("creationSources",
                        creationSources.Select(c => c.ToString()));
                }

                count = Convert.ToInt32(query.UniqueResult());
            }

            return count;
        }

        /// <summary>
        /// Mirrors the filter building of GetUsersForPage without sort or paging. It counts
        /// distinct user IDs so that rows multiplied by the joins are counted once.
        /// </summary>
        public long CountUsersForPage(UsersForPageRequest usersForPage)
        {
            long count = -1;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                StringBuilder hql = new StringBuilder("select Count(distinct u.ID) from User u ");
                hql.Append(" left join u.Groups g ");
                hql.Append(" left join u.Roles r");
                hql.Append(" left join u.Projects p");

                bool addWhere = true;

                if (!usersForPage.ShowDisabled)
                {
                    hql.Append(" where u.IsValid = '1'");
                    addWhere = false;
                }

                if (!string.IsNullOrWhiteSpace(usersForPage.BaseInfo.PagingData.Search))
                {
                    string searchPar = string.Join(" OR ", usersForPage.BaseInfo.PagingData.SearchColumns.Select(sc => "LOWER(u." + CheckUserPropertyPath(session, sc) + ") LIKE :search"));


                    if (addWhere)
                    {
                        hql.Append(" where (" + searchPar + ")");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and (" + searchPar + ")");
                    }

                }

                if (usersForPage.GroupID != null)
                {
                    if (addWhere)
                    {
                        hql.Append(" where g.ID = :groupid");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and g.ID = :groupid");
                    }
                }

                if (usersForPage.RoleID != null)
                {
                    if (addWhere)
                    {
                        hql.Append(" where r.ID = :roleid");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and r.ID = :roleid");
                    }

                }

                if (usersForPage.ProjectID != null)
                {
                    if (addWhere)
                    {
                        hql.Append(" where p.ID = :projectid");
                        addWhere = false;
                    }
                    else
                    {
                        hql.Append(" and p.ID = :projectid");
                    }
                }

                IQuery query = session.CreateQuery(hql.ToString().Trim());

                if (!string.IsNullOrWhiteSpace(usersForPage.BaseInfo.PagingData.Search))
                {
                    query.SetString("search", "%" + usersForPage.BaseInfo.PagingData.Search.Trim().ToLower() + "%");
                }

                if (usersForPage.GroupID != null)
                {
                    query.SetInt32("groupid", usersForPage.GroupID.Value);
                }

                if (usersForPage.RoleID != null)
                {
                    query.SetInt32("roleid", usersForPage.RoleID.Value);
                }

                if (usersForPage.ProjectID != null)
                {
                    query.SetInt32("projectid", usersForPage.ProjectID.Value);
                }

                count = query.UniqueResult<long>();
            }

            return count;
        }

        /// <summary>
        /// Guards names that are pasted into HQL. The first segment must be the identifier or a
        /// mapped property of User, and every dot-separated segment must be non-empty and made only
        /// of letters, digits or underscores. The trimmed path is returned unchanged.
        /// </summary>
        private static string CheckUserPropertyPath(ISession session, string path)
        {
            var metadata = session.SessionFactory.GetClassMetadata(typeof(User));
            string name = path?.Trim() ?? string.Empty;
            string[] parts = name.Split('.');
            bool known = parts[0] == metadata.IdentifierPropertyName || metadata.PropertyNames.Contains(parts[0]);
            // "DefaultGroup.Name" passes when DefaultGroup is mapped. "UserName desc" fails
            // because of the space, and a null or blank path becomes a single empty segment that
            // fails as unknown. Each failure throws ArgumentException.
            if (!known || parts.Any(p => p.Length == 0 || !p.All(c => char.IsLetterOrDigit(c) || c == '_')))
            {
                throw new ArgumentException(string.Format("Unknown user property '{0}'", path));
            }
            return name;
        }

        /// <summary>
        /// Counts enabled users whose default group is missing or has ID 0.
        /// </summary>
        public long CountUsersWithoutDefaultGroup()
        {
            long count = -1;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    // The count runs inside a transaction that is never committed; disposing it
                    // ends the read.
                    count = session.CreateQuery("select count(ID) from User u where (u.DefaultGroup is null or DefaultGroup.ID = 0) and u.IsValid = '1'").UniqueResult<long>();
                }
            }

            return count;
        }

        /// <summary>
        /// Returns at most the first 100 enabled users without a default group, as lightweight User
        /// objects. The results come in no specified order.
        /// </summary>
        public IList<User> GetUsersWithoutDefaultGroup()
        {
            IList<User> users = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    StringBuilder hql = new StringBuilder(@"select new User(u.ID, u.UserName, u.FirstName,
                                                             u.LastName, u.IsValid) from User u ");

                    hql.Append(" where (u.DefaultGroup is null or DefaultGroup.ID = 0) ");
                    hql.Append(" and u.IsValid = '1'");

                    IQuery query = session.CreateQuery(hql.ToString());

                    users = query.SetFirstResult(0).SetMaxResults(100).List<User>();
                }
            }

            return users;
        }

        /// <summary>
        /// Unlike the default-group count, this includes disabled users and treats only a null
        /// DefaultProject as missing.
        /// </summary>
        public long CountUsersWithoutDefaultProject()
        {
            long count = -1;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                count = session.CreateQuery("select count(ID) from User u where u.DefaultProject is null").UniqueResult<long>();
            }

            return count;
        }

        /// <summary>
        /// Returns at most the first 100 users, enabled or not, whose DefaultProject is null.
        /// </summary>
        public IList<User> GetUsersWithoutDefaultProject()
        {
            IList<User> users = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    StringBuilder hql = new StringBuilder(@"select new User(u.ID, u.UserName, u.FirstName,
                                                             u.LastName, u.IsValid) from User u ");

                    hql.Append(" where DefaultProject is null");

                    IQuery query = session.CreateQuery(hql.ToString());

                    users = query.SetFirstResult(0).SetMaxResults(100).List<User>();
                }
            }

            return users;
        }

        /// <summary>
        /// Removes the group from every listed user in one transaction. A failure for any user
        /// rolls back the changes for all of them and is rethrown after logging.
        /// </summary>
        public void RemoveUsersFromGroup(List<int> users, int groupID)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    UserRepository uRep = new UserRepository(this.CustomerName);

                    try
                    {
                        IList<Group> userNewGroups = new List<Group>();
                        foreach (int userId in users)
                        {
                            // Loads through the shared session so every change joins this
                            // transaction. An ID with no user gives null here, and the access to
                            // Groups that follows throws, which rolls back the whole call.
                            User user = uRep.GetById(userId, false, session);

                            if (!NHibernateUtil.IsInitialized(user.Groups))
                                NHibernateUtil.Initialize(user.Groups);
                            if (!NHibernateUtil.IsInitialized(user.Projects))
                                NHibernateUtil.Initialize(user.Projects);

                            // Users not in the group are left untouched and no update is issued
                            // for them.
                            if (user.Groups.Any(g => g.ID == groupID))
                            {
                                // userNewGroups is a copy of the membership before removal, taken
                                // before Groups is replaced by the filtered list. Both are handed
                                // to User.Update.
                                userNewGroups = user.Groups.ToList();
                                user.Groups = user.Groups.Where(g => g.ID != groupID).ToList();

                                user.Update(session, true, userNewGroups);
                            }


                        }

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        _logger.Error(string.Format(
                          "UserRepository->RemoveUsersFromGroup(): Failed to remove user/s from group {0}",
                            groupID), ex);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Matches user names containing at least one space, ordered by name. It returns full
        /// entities from a session that closes on return.
        /// </summary>
        public IList<User> GetAllUserWithSpacesInUserName()
        {
            IList<User> users = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                users = session.CreateQuery(
                    "from User u where u.UserName like '% %' order by u.UserName asc")
                    .List<User>();

            }

            return users;
        }

        /// <summary>
        /// Returns null for a null or empty list. Otherwise it copies the users into an array and
        /// reorders it so that a name which extends another name comes before it.
        /// </summary>
        public User[] GetListOfUsersOrderByUserNameContains(IList<User> users)
        {
            User[] list = null;

            if (users != null && users.Count > 0)
            {
                list = new User[users.Count];

                int i = 0;
                foreach (User user in users)
                {
                    list[i] = user;
                    i++;
                }

                User temp = null;
                bool done = true;
                int n = 0;
                // Each pass swaps neighbours where the next name starts with the current one and
                // sets done when a swap happens. Passes stop after one with no swap. The range
                // shrinks by one each pass, so the loop ends after at most Count passes, even with
                // equal names.
                while (done)
                {
                    done = false;
                    n++;

                    for (int j = 0; j < users.Count - n; j++)
                    {
                        // For ["ab","abc"]: "abc" starts with "ab", so they swap to ["abc","ab"].
                        // The next pass checks nothing further, and the loop stops.
                        if (list[j + 1].UserName.StartsWith(list[j].UserName))
                        {
                            temp = list[j + 1];
                            list[j + 1] = list[j];
                            list[j] = temp;
                            done = true;
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Attaches a detached user to a new session so its lazy Projects collection can be loaded.
        /// The collection stays loaded after the session closes.
        /// </summary>
        public void InitUserProjects(User user)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // LockMode.None reassociates the entity without a version check or database lock.
                // The entity must not already be attached to another open session.
                session.Lock(user, LockMode.None);
                NHibernateUtil.Initialize(user.Projects);
            }
        }

        public void EnableOrDisableUsers(UpdateMultipleUsersRequest request)
        {
            // Only the exact string "enable" enables; any other Action disables the users.
            bool value = request.Action == "enable";

            EnableDisableUsers(value, request.Users);

            // Header cache entries are removed by user name after the database update. The next
            // read then reloads the changed IsValid state.
            UserHeaderCache userHeaderCache = CustomerMapper.Map[CustomerName].GetUserHeaderCache();
            foreach (UserVal user in request.Users)
            {
                userHeaderCache.Remove(user.Name);
            }
        }

        /// <summary>
        /// One bulk HQL update sets IsValid for all given IDs. Each user's LDAP entity is then
        /// updated in the same transaction, so both commit together.
        /// </summary>
        public void EnableDisableUsers(bool value, ICollection<UserVal> users)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    HqlTable<User> userTable = Hql.Table<User>();
                    // IDs are boxed to int? to match the nullable ID column used by the Hql.In
                    // builder.
                    HqlIn idIn = Hql.In(userTable.Column(item => item.ID), users.Select(u => (int?)u.ID).ToArray());
                    HqlUpdate<User> update = Hql.Update<User>(userTable, idIn).Set(userTable.Column(item => item.IsValid), value.AsChar());
                    session.ExecuteUpdate(update);

                    LdapEntityRepository ldapEntityRepository = new LdapEntityRepository(this.CustomerName);

                    foreach (UserVal userID in users)
                    {
                        ldapEntityRepository.UpdateDisableBravaTiaEntities(session, userID.ID, value.AsChar());
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Fills, under processName, the set of user IDs handled by DeleteFilterService. If entries
        /// already exist for the process, it returns their count and inserts nothing, so a repeated
        /// run reuses the first result.
        /// </summary>
        public int SetUsersWithHistoryIDs(string processName)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, false, 0))
            {
                var deleteFilterService = new DeleteFilterService(session, SessionProducer.Instance.GetDatabaseType());
                int count = deleteFilterService.Count(processName);

                if (count > 0)
                {
                    return count;
                }

                // Single quotes are doubled so the name can sit inside the SQL string literals
                // below, for example o'k becomes o''k.
                string quotedProcessName = processName?.Replace("'", "''");

                // Users with a live login session are added first, skipping sessions with no user
                // or no user ID.
                var liveUserIds = CustomerMapper.Map[this.CustomerName].LoginSessions.GetSessions().Where(item => item.SessionUser?.ID != null).Select(item => item.SessionUser.ID.Value).ToList();
                int inserted = deleteFilterService.Insert(processName, liveUserIds);
                // Adds IDs referenced from agent processes, active agent users, denials, borrows,
                // messages, closures, level rows and license usage. It also adds the users named
                // GeneralUser and GuestUser, matching the constants above, and every holder of
                // 'admin_role'. The result is the number of rows inserted.
                inserted += deleteFilterService
                    .InsertFromOtherTables()
                    .Append<AgentProcess, UserHeader>(process => process.ProcessUser, processName, applyIsNotNullFilter: true)
                    .Append<ActiveAgentUser, UserHeader>(activeAgentUser => activeAgentUser.User, processName, applyIsNotNullFilter: true)
                    .Append<Denial, User>(denial => denial.DenialUser, processName, applyIsNotNullFilter: true)
                    .Append<BorrowDetails, User>(borrowDetails => borrowDetails.ActingUser, processName, applyIsNotNullFilter: true)
                    .Append<JALDERENMessage, User>(message => message.MessageUser, processName, applyIsNotNullFilter: true)
                    .Append<Closure, User>(closure => closure.ClosingUser, processName, applyIsNotNullFilter: true)
                    .Append<TmpLevels, int?>(level => level.UserId, processName, applyIsNotNullFilter: true)
                    .Append<LicenseInUseHS, User>(usage => usage.LicenseUser, processName, applyIsNotNullFilter: true)
                    .AppendProcessNameRecordIdSelect("SELECT DISTINCT '" + quotedProcessName + "', ID FROM " + Tables.JALDEREN_USERS + " WHERE USER_NAME IN ('GeneralUser', 'GuestUser')")
                    .AppendProcessNameRecordIdSelect(@"SELECT DISTINCT '" + quotedProcessName + @"', USER_ID 
                                FROM " + Tables.ACL_USERS_TO_ROLES + @"
                                JOIN " + Tables.ACL_ROLES + @" ON " + Tables.ACL_ROLES + @".ID = " + Tables.ACL_USERS_TO_ROLES + @".ROLE_ID
                                WHERE " + Tables.ACL_ROLES + @".NAME = 'admin_role'")
                    .Insert();
                return inserted;
            }
        }

        /// <summary>
        /// Replaces the target user's roles and user-level resource permissions with the source's,
        /// all in one transaction. It returns false when either user is missing or when any step
        /// throws.
        /// </summary>
        public bool DuplicateUserPermission(int fromUserID, int toUserID)
        {
            bool result = false;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        User fromUser = session.Get<User>(fromUserID);
                        User toUser = session.Get<User>(toUserID);

                        // When a user is missing, no rows are changed and the empty transaction is
                        // simply committed.
                        if (fromUser == null || toUser == null)
                        {
                            result = false;
                        }
                        else
                        {
                            // The target's existing rows are deleted before the source's are
                            // inserted. The target ends up with exactly the source's set rather
                            // than a merge.
                            this.DeleteUserWithRoles(toUserID, session);
                            this.DeleteUserFromEntityToResource(toUserID, session);

                            IList<int> fromUserRolesIDs = this.GetUserRolesIDs(fromUserID, session);
                            this.AddUserWithRoles(toUserID, fromUserRolesIDs, session);

                            IList fromUserResourcesIds = this.GetUserResourcesIds(fromUserID, session);
                            this.AddUserWithResources(toUserID, fromUserResourcesIds, session);
                        }

                        transaction.Commit();

                        // Recomputed after the commit. It is true only when both users existed and
                        // the copy was committed.
                        result = fromUser != null && toUser != null;
                    }
                }

            }
            catch (Exception ex)
            {
                result = false;
                _logger.Error("Failed to Duplicate User Permission", ex);
            }

            return result;
        }

        /// <summary>
        /// Reads the role IDs linked to a user straight from the ACL link table.
        /// </summary>
        private IList<int> GetUserRolesIDs(int userID, ISession session)
        {
            ISQLQuery query = session.CreateSQLQuery("select a.ROLE_ID from " + Tables.ACL_USERS_TO_ROLES + " a where a.USER_ID = :id ");
            query.AddScalar("ROLE_ID", NHibernateUtil.Int32);
            query.SetInt32("id", userID);

            return query.List<int>();
        }

        /// <summary>
        /// Inserts one link row per role ID. Duplicate IDs in the list produce duplicate rows or a
        /// key violation, depending on the table's constraints.
        /// </summary>
        private void AddUserWithRoles(int userID, IList<int> roles, ISession session)
        {
            foreach (int id in roles)
            {
                ISQLQuery sqlQuery = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_USERS_TO_ROLES + " (USER_ID, ROLE_ID) VALUES ( :id , :role )");
                sqlQuery.SetInt32("id", userID);
                sqlQuery.SetInt32("role", id);
                sqlQuery.ExecuteUpdate();
            }
        }


        /// <summary>
        /// Returns raw rows of [RESOURCE_ID, IS_ALLOWED] for ENTITY_TYPE '0', the type written for
        /// users by AddUserWithResources.
        /// </summary>
        IList GetUserResourcesIds(int userID, ISession session)
        {
            ISQLQuery query = session.CreateSQLQuery("select a.RESOURCE_ID , a.IS_ALLOWED from " + Tables.ACL_ENTITIES_TO_RESOURCES + " a where a.ENTITY_ID = :entity and a.ENTITY_TYPE = '0' ");
            query.SetInt32("entity", userID);
            return query.List();
        }

        private void AddUserWithResources(int userID, IList resources, ISession session)
        {
            // Each row's values are read through ToString and Trim. The resource ID is parsed as
            // an int and IS_ALLOWED is parsed as an ACLPermissionType, which Enum.Parse accepts as
            // a member name or a numeric string.
            foreach (object[] resIds in resources)
            {
                ISQLQuery sqlQuery = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_ENTITIES_TO_RESOURCES + " (ENTITY_ID, RESOURCE_ID, ENTITY_TYPE, IS_ALLOWED) VALUES ( :entity , :res , '0' , :isAllowed)");
                sqlQuery.SetInt32("entity", userID);
                sqlQuery.SetInt32("res", int.Parse(resIds[0].ToString().Trim()));
                sqlQuery.SetEnum("isAllowed", (Enums.ACLPermissionType)Enum.Parse(typeof(Enums.ACLPermissionType), resIds[1].ToString().Trim()));
                sqlQuery.ExecuteUpdate();
            }
        }

        /// <summary>
        /// Clears every role link of the user before new roles are copied in.
        /// </summary>
        private void DeleteUserWithRoles(int userID, ISession session)
        {
            ISQLQuery query = session.CreateSQLQuery("delete from " + Tables.ACL_USERS_TO_ROLES + " where USER_ID = :id");
            query.SetInt32("id", userID);
            query.ExecuteUpdate();
        }

        /// <summary>
        /// Clears only user-type (ENTITY_TYPE '0') permissions, leaving rows for other entity types
        /// with the same ID.
        /// </summary>
        private void DeleteUserFromEntityToResource(int userID, ISession session)
        {
            ISQLQuery query = session.CreateSQLQuery("delete from " + Tables.ACL_ENTITIES_TO_RESOURCES + " where ENTITY_ID = :id and ENTITY_TYPE = '0'");
            query.SetInt32("id", userID);
            query.ExecuteUpdate();
        }

        /// <summary>
        /// Deletes the listed role links and then inserts the added ones, in a transaction begun
        /// here. It returns false on any error, after logging and rolling back.
        /// </summary>
        public bool UpdateUserRoles(int userID, List<int> deleteRoles, List<int> addRoles, ISession session = null)
        {
            bool result = true;

            bool isSessionNew = false;

            ITransaction transaction = null;
            try
            {
                // Without a caller session one is opened here. isSessionNew records this so the
                // finally block closes only sessions this method owns.
                if (session == null)
                {
                    session = SessionProducer.Instance.OpenSession(this.CustomerName);
                    isSessionNew = true;
                }

                transaction = session.BeginTransaction();

                // A null or empty list skips that step. Removing and adding the same role ends
                // with the role present, because the deletes run first.
                if (deleteRoles != null && deleteRoles.Count > 0)
                {
                    ISQLQuery query = session.CreateSQLQuery("delete from " + Tables.ACL_USERS_TO_ROLES + " where USER_ID = :userid and ROLE_ID in (:roleids)");
                    query.SetInt32("userid", userID);
                    query.SetParameterList("roleids", deleteRoles);
                    query.ExecuteUpdate();
                }

                if (addRoles != null && addRoles.Count > 0)
                {
                    foreach (int role in addRoles)
                    {
                        ISQLQuery query = session.CreateSQLQuery("INSERT INTO " + Tables.ACL_USERS_TO_ROLES + " (USER_ID, ROLE_ID) VALUES( :userid , :roleid) ");
                        query.SetInt32("userid", userID);
                        query.SetInt32("roleid", role);

                        query.ExecuteUpdate();
                    }
                }

                transaction.Commit();

                // After Commit, a transaction that does not report WasCommitted is rolled back and
                // the method returns false.
                if (!transaction.WasCommitted)
                {
                    transaction.Rollback();
                    result = false;
                }
            }
            catch (Exception ex)
            {
                result = false;
                _logger.Error("Failed to update user roles", ex);
                transaction.Rollback();
            }
            finally
            {
                if (session != null && session.IsOpen && isSessionNew)
                {
                    session.Close();
                    session.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Null userIds throws; an empty collection returns without touching the database. The
        /// update runs as one bulk HQL statement with no transaction begun here.
        /// </summary>
        public void SetDefaultProject(ICollection<int> userIds, int defaultProjectId, ISession session = null)
        {
            if (userIds == null)
                throw new ArgumentNullException(nameof(userIds));

            if (userIds.Count == 0)
                return;

            HqlTable<User> userTable = Hql.Table<User>();
            HqlIn userIn = Hql.In(userTable.Column(item => item.ID), userIds.Cast<int?>().ToArray());

            HqlUpdate<User> update = Hql.Update<User>(userTable, userIn)
                                       .Set(user => user.DefaultProject.ID, defaultProjectId);

            // A session is opened only when none is passed. The using block disposes only that
            // one, because disposing a null reference is a no-op. The update runs on whichever
            // session is available.
            using (ISession s = session == null ? SessionProducer.Instance.OpenSession(this.CustomerName) : null)
            {
                (s ?? session).ExecuteUpdate(update);
            }
        }

        /// <summary>
        /// Sets MustChangePWD to '1' for every user. A positive userToIgnore is excluded by ID;
        /// null, zero or negative values leave no one out.
        /// </summary>
        public void SetUsersMustChangePassword(int? userToIgnore)
        {
            HqlTable<User> userTable = Hql.Table<User>();
            HqlUpdate<User> update = Hql.Update<User>(userTable)
                                      .Set<char>(user => user.MustChangePWD, '1');

            if (userToIgnore != null && userToIgnore > 0)
            {
                HqlBinaryOperator filter = Hql.NotEqual(userTable.Column(item => item.ID), userToIgnore.Value);
                update = Hql.Update<User>(userTable, filter).Set<char>(user => user.MustChangePWD, '1');
            }

            using (ISession s = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                s.ExecuteUpdate(update);
            }
        }

        /// <summary>
        /// Gives every member of the listed groups the default project. Null groupIds throws and an
        /// empty collection returns immediately.
        /// </summary>
        public void SetDefaultProjectForUserInGroups(ICollection<int> groupIds, int defaultProjectId, ISession session = null)
        {
            if (groupIds == null)
                throw new ArgumentNullException(nameof(groupIds));

            if (groupIds.Count == 0)
                return;

            HqlTable<Group> groupTable = Hql.Table<Group>();

            HqlProperty<User, Group> usersInGroup = Hql.Property<User, Group>(groupTable, group => group.Users);
            // The subquery selects user IDs by joining each listed group to its Users. The outer
            // update matches users whose ID is in that subquery, so a user in several listed
            // groups is updated once.
            HqlSelect userIdsInGroup = Hql.Select(groupTable,
                                                  new[] { usersInGroup.Column(user => user.ID) },
                                                  new[] { usersInGroup.Join() },
                                                  Hql.In(groupTable.Column(group => group.ID), groupIds.Cast<int?>().ToArray()));

            HqlTable<User> userTable = Hql.Table<User>();

            HqlIn userIn = Hql.In(userTable.Column(user => user.ID), userIdsInGroup);
            HqlUpdate<User> usersUpdate = Hql.Update<User>(userTable, userIn)
                                            .Set(user => user.DefaultProject.ID, defaultProjectId);

            using (ISession s = session == null ? SessionProducer.Instance.OpenSession(this.CustomerName) : null)
            {
                (s ?? session).ExecuteUpdate(usersUpdate);
            }
        }

        /// <summary>
        /// Returns the user names of enabled users only, as plain strings.
        /// </summary>
        internal IList<string> GetFullListOfUserNames()
        {
            User userAlias = null;

            IList<string> result;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                IQueryOver<User, User> query = session.QueryOver<User>(() => userAlias)
                    .Where(() => userAlias.IsValid == '1');
                query.Select(Projections.Property<User>(usr => usr.UserName));

                result = query.List<string>();
            }

            return result;
        }

        /// <summary>
        /// Works in the caller's session and does not commit, so the caller's transaction decides
        /// whether the change is kept. It returns null when no user has this ID.
        /// </summary>
        public Domain.UserHeader Anonymize(ISession session, int userId, string anonymizedValue)
        {
            User user = session.Get<User>(userId);
            UserHeader header = null;

            if (user != null)
            {
                // The header is taken before any field is overwritten, so it still carries the
                // user's original identity.
                header = user.ToUserHeader();
                user.UserName = anonymizedValue;
                user.DisplayName = anonymizedValue;
                user.FirstName = anonymizedValue;
                user.LastName = anonymizedValue;
                user.PhoneNumber = anonymizedValue;
                user.Email = anonymizedValue;
                user.Password = string.Empty;
                // Besides replacing the name and contact fields with anonymizedValue, the password
                // is emptied and the user is disabled.
                user.IsValid = '0';

                session.Update(user);
            }

            return header;
        }

        /// <summary>
        /// Attaches a detached user with Update and commits. An instance already loaded under the
        /// same ID in that session would make Update fail, but each call opens a fresh session.
        /// </summary>
        public void Update(User user)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Update(user);
                    transaction.Commit();
                }
            }
        }
    }
}
