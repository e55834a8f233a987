/*
 * Builds NHibernate QueryOver queries that list computers together with their agent data and user
 * data, for a filtered, searchable, sortable and paged workstation status view. CreateQuery starts
 * from Computer, left-joins ActiveAgentUsers and then the user header, and applies the request
 * filters. Execute adds sorting, paging and a projection into WorkstationStatusItem, and
 * ExecuteCount counts the rows of the same filtered query. The three nested Meta classes hold the
 * alias expressions and property projections, so the filters, sorts and selects all refer to the
 * same aliases. The queries are detached and run only inside the session that QueryExecutor passes
 * to its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Util;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class WorkstationStatusQuery
    {
        /// <summary>
        /// Column names accepted in Paging.Sort and Paging.SearchColumns; GetPropertyByName maps
        /// each one to a projection.
        /// </summary>
        public const string HostnameColumn = "hostname";
        public const string HostIpColumn = "ip";
        public const string AgentVersionColumn = "agent_version";
        public const string UserNameColumn = "lastuser";
        public const string FirstNameColumn = "firstname";
        public const string LastNameColumn = "lastname";
        public const string LastHeartbitColumn = "last_heartbit";
        public const string OnlineColumn = "online";
        public const string UserIdleTimeColumn = "user_idle_time";

        /// <summary>
        /// The Meta objects are built once for each instance, so every query this instance builds
        /// shares their aliases.
        /// </summary>
        public WorkstationStatusQuery(QueryExecutor queryExecutor)
        {
            if (queryExecutor == null)
            {
                throw new ArgumentNullException("queryExecutor");
            }
            QueryExecutor = queryExecutor;
            Computer = new ComputerMeta();
            AgentUser = new ActiveAgentUserMeta();
            User = new UserHeaderMeta();
        }

        private QueryExecutor QueryExecutor { get; }
        private ComputerMeta Computer { get; }
        private ActiveAgentUserMeta AgentUser { get; }
        private UserHeaderMeta User { get; }

        /// <summary>
        /// Yields 1 when the agent's last heartbeat is newer than UtcNow minus
        /// ActiveAgentUser.Interval, and 0 otherwise. Now is read on each access. With an Interval
        /// of five minutes at 12:00, a heartbeat at 11:58 gives 1 and one at 11:50 gives 0. A
        /// computer with no agent row has a null heartbeat, so the comparison is not true and the
        /// result is 0.
        /// </summary>
        private IProjection GetOnlineCondition
        {
            get
            {
                return Projections.Conditional(
                    Restrictions.Gt(AgentUser.LastHeartbit, DateTime.UtcNow.Subtract(ActiveAgentUser.Interval)),
                    Projections.Constant(1), Projections.Constant(0));
            }
        }

        /// <summary>
        /// Each Sort entry becomes a list of projections, and any list that contains null, from an
        /// unknown column name, is dropped. The first projection of each list goes through OrderBy
        /// and the rest through ThenBy, all in the same direction.
        /// </summary>
        public IList<WorkstationStatusItem> Execute(WorkstationsStatusRequest request)
        {
            var query = CreateQuery(request);
            var paging = request.Paging;
            if (!paging.Sort.IsNullOrEmpty())
            {
                paging.Sort.Select(GetPropertiesByName)
                    .Where(item => item.All(p => p != null))
                    .ForEach(properties =>
                    {
                        var qo = query.OrderBy(properties[0]);
                        if (paging.SortByDescending)
                        {
                            qo.Desc();
                        }
                        else
                        {
                            qo.Asc();
                        }

                        // Only user_idle_time yields a second projection, so it sorts by online
                        // status first and then by idle time.
                        if (properties.Count > 1)
                        {
                            for (var i = 1; i < properties.Count; i++)
                            {
                                qo = query.ThenBy(properties[i]);
                                if (paging.SortByDescending)
                                {
                                    qo.Desc();
                                }
                                else
                                {
                                    qo.Asc();
                                }
                            }
                        }
                    });
            }

            // Without HasPaging, every matching row is returned.
            if (paging.HasPaging)
            {
                query.Skip(paging.StartRecord)
                    .Take(paging.NumOfRecord);
            }

            // ReSharper disable once UnusedVariable
            WorkstationStatusItem status = null;
            // status is never assigned; it appears only inside the alias lambdas so that each
            // projection is named after a WorkstationStatusItem property, and AliasToBean then
            // fills the property with that name.
            query
                .Select(
                    GetOnlineCondition.WithAlias(() => status.Online),
                    Computer.Hostname.WithAlias(() => status.Hostname),
                    Computer.IP.WithAlias(() => status.IP),
                    AgentUser.AgentVersion.WithAlias(() => status.AgentVersion),
                    AgentUser.LastHeartbit.WithAlias(() => status.LastHeartbit),
                    AgentUser.UserIdleTime.WithAlias(() => status.UserIdleTime),
                    User.UserName.WithAlias(() => status.UserName),
                    User.FirstName.WithAlias(() => status.UserFirstName),
                    User.LastName.WithAlias(() => status.UserLastName)
                )
                .TransformUsing(Transformers.AliasToBean<WorkstationStatusItem>());

            return QueryExecutor.Execute(session => query.GetExecutableQueryOver(session).List<WorkstationStatusItem>());
        }

        /// <summary>
        /// Uses the same filters and search but no sort or paging, so the count covers all matching
        /// rows.
        /// </summary>
        public int ExecuteCount(WorkstationsStatusRequest request)
        {
            var query = CreateQuery(request);
            return QueryExecutor.Execute(
                session => query.GetExecutableQueryOver(session).RowCount()
            );
        }

        /// <summary>
        /// The joins are left outer joins, so computers with no agent row or no user still appear,
        /// with those projected fields null.
        /// </summary>
        private QueryOver<Computer, Computer> CreateQuery(WorkstationsStatusRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            var query = QueryOver.Of<Computer>(Computer.Alias)
                .JoinAlias(Computer.ActiveAgentUsersPath, AgentUser.Alias, JoinType.LeftOuterJoin)
                .JoinAlias(AgentUser.UserPath, User.Alias, JoinType.LeftOuterJoin);

            // IN on the user ID leaves out computers that have no joined user.
            if (!request.UserIds.IsNullOrEmpty())
            {
                query.And(Restrictions.InG(User.ID, request.UserIds));
            }

            if (request.AgentVersion != null)
            {
                query.And(Restrictions.Like(AgentUser.AgentVersion, request.AgentVersion, MatchMode.Anywhere));
            }

            // Asterisks mark wildcards and are removed from the value, while the match mode comes
            // from the original string. For example, "*ab" gives End, "ab*" gives Start, "*ab*"
            // gives Anywhere, and "a*b" becomes "ab" with Exact.
            if (request.HostName != null)
            {
                var hostname = request.HostName.ToLower()
                    .Replace("*", string.Empty);

                var startsWith = request.HostName.StartsWith("*");
                var endsWith = request.HostName.EndsWith("*");

                var matchMode = (endsWith && startsWith)
                    ? MatchMode.Anywhere
                    : endsWith ? MatchMode.Start
                    : startsWith ? MatchMode.End
                    : MatchMode.Exact;

                query.And(
                    Restrictions.Like(Computer.Hostname, hostname, matchMode)
                    );
            }

            // Installed true keeps rows that have an agent version, and false keeps rows without
            // one.
            if (request.Installed.HasValue)
            {
                query.And(request.Installed == true
                    ? Restrictions.IsNotNull(AgentUser.AgentVersion)
                    : Restrictions.IsNull(AgentUser.AgentVersion));
            }

            // This is skipped when Installed is explicitly false, and onlineCheck is always set
            // inside because the if already requires Online or Idle. Online true alone gives a
            // recent heartbeat. Idle true alone gives a recent heartbeat AND idle time > 0. Both
            // true give a recent heartbeat OR idle time > 0.
            if (request.Installed != false && (request.Online == true || request.Idle == true))
            {
                var onlineCheck = request.Online == true || request.Idle == true
                    ? Restrictions.Gt(AgentUser.LastHeartbit, DateTime.UtcNow.Subtract(ActiveAgentUser.Interval))
                    : null;
                var idleCheck = request.Idle == true
                    ? Restrictions.Gt(AgentUser.UserIdleTime, 0)
                    : null;

                var checkCondition = onlineCheck == null || idleCheck == null
                    ? (AbstractCriterion)onlineCheck ?? idleCheck
                    : request.Online == true
                        ? Restrictions.Or(onlineCheck, idleCheck)
                        : Restrictions.And(onlineCheck, idleCheck);
                query.And(checkCondition);
            }

            // Without SearchColumns, the search covers six default columns; named columns that are
            // unknown are dropped. Each column gets a LIKE-anywhere test, and the tests are ORed
            // together.
            var paging = request.Paging;
            if (!string.IsNullOrWhiteSpace(paging.Search))
            {
                var searchProperties = paging.SearchColumns.IsNullOrEmpty()
                    ? new[] {Computer.IP, Computer.Hostname, AgentUser.AgentVersion, User.UserName, User.FirstName, User.LastName}
                    : paging.SearchColumns.Select(GetPropertyByName).Where(item => item != null);
                var searchCondition = Restrictions.Disjunction();
                searchProperties.Select(item => Restrictions.Like(item, paging.Search, MatchMode.Anywhere))
                    .ForEach(item => searchCondition.Add(item));
                query.And(searchCondition);
            }

            return query;
        }

        /// <summary>
        /// Returns a single projection, which is null for an unknown name. For user_idle_time, the
        /// online condition is put first, so online rows are ordered apart from the others before
        /// idle time is compared.
        /// </summary>
        private List<IProjection> GetPropertiesByName(string name)
        {
            var properties = new List<IProjection>
            {
                GetPropertyByName(name)
            };
            if (name == UserIdleTimeColumn)
            {
                // sort idle user by online status
                properties.Insert(0, GetOnlineCondition);
            }
            return properties;
        }

        /// <summary>
        /// online and last_heartbit both map to the heartbeat time, so sorting by online orders by
        /// that timestamp. Unknown names return null, and callers drop those.
        /// </summary>
        private PropertyProjection GetPropertyByName(string name)
        {
            switch (name)
            {
                case HostnameColumn:
                    return Computer.Hostname;
                case HostIpColumn:
                    return Computer.IP;
                case AgentVersionColumn:
                    return AgentUser.AgentVersion;
                case UserNameColumn:
                    return User.UserName;
                case FirstNameColumn:
                    return User.FirstName;
                case LastNameColumn:
                    return User.LastName;
                case LastHeartbitColumn:
                case OnlineColumn:
                    return AgentUser.LastHeartbit;
                case UserIdleTimeColumn:
                    return AgentUser.UserIdleTime;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Captures a local that is always null, because NHibernate only reads the variable from
        /// the expressions as an alias name and never dereferences it; Alias is typed on Computer
        /// because QueryOver.Of requires it.
        /// </summary>
        private sealed class ComputerMeta
        {
            public ComputerMeta()
            {
                Computer comp = null;
                Alias = () => comp;
                IP = Projections.Property(() => comp.IP);
                Hostname = Projections.Property(() => comp.Hostname);
                ActiveAgentUsersPath = () => comp.ActiveAgentUsers;
            }

            public Expression<Func<Computer>> Alias { get; }
            public PropertyProjection IP { get; }
            public PropertyProjection Hostname { get; }
            public Expression<Func<object>> ActiveAgentUsersPath { get; }
        }

        /// <summary>
        /// Same captured-null alias pattern for the joined agent row; UserPath is the association
        /// used for the second join.
        /// </summary>
        private sealed class ActiveAgentUserMeta
        {
            public ActiveAgentUserMeta()
            {
                ActiveAgentUser agentUser = null;
                Alias = () => agentUser;
                AgentVersion = Projections.Property(() => agentUser.AgentVersion);
                LastHeartbit = Projections.Property(() => agentUser.LastHeartbit);
                UserIdleTime = Projections.Property(() => agentUser.UserIdleTime);
                UserPath = () => agentUser.User;
            }

            public Expression<Func<object>> Alias { get; }
            public PropertyProjection AgentVersion { get; }
            public PropertyProjection LastHeartbit { get; }
            public PropertyProjection UserIdleTime { get; }
            public Expression<Func<object>> UserPath { get; }
        }

        /// <summary>
        /// Same pattern for the user header, whose ID serves the UserIds filter and whose name
        /// fields serve search, sort and projection.
        /// </summary>
        private sealed class UserHeaderMeta
        {
            public UserHeaderMeta()
            {
                UserHeader userHeader = null;
                Alias = () => userHeader;
                ID = Projections.Property(() => userHeader.ID);
                UserName = Projections.Property(() => userHeader.UserName);
                FirstName = Projections.Property(() => userHeader.FirstName);
                LastName = Projections.Property(() => userHeader.LastName);
            }

            public Expression<Func<object>> Alias { get; }
            public PropertyProjection ID { get; }
            public PropertyProjection UserName { get; }
            public PropertyProjection FirstName { get; }
            public PropertyProjection LastName { get; }
        }
    }
}
