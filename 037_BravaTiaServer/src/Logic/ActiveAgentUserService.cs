/*
 * Keeps an in-memory map of agent-user records, one per user and computer pair, backed by database
 * rows, so agent reports can be looked up and refreshed without reading the database each time.
 * AddOrUpdate turns an AgentComputer report into a SessionSource. It then makes sure the computer
 * and user exist, and inserts or refreshes the pair's record. Get, GetAndUpdate and UserIsOnline
 * resolve names through the user-header and computer caches, then the pair map, and load from the
 * repository on a miss. DeleteOld, DeleteComputers and WarmUp change rows and map together under
 * the write lock, while a static named locker keyed by the pair serializes single-record updates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using SeltaNo.DbCore.HqlLayer;
using SeltaNo.Shared;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// One instance serves one customer name, and every repository and query it creates is scoped
    /// to that name.
    /// </summary>
    public sealed class ActiveAgentUserService
    {
        /// <summary>
        /// Result of DeleteComputers: the hostnames whose computer rows were removed, and the
        /// hostnames kept because an agent user on them reported within ReportingInterval.
        /// </summary>
        public sealed class DeleteComputersResult
        {
            public DeleteComputersResult(IList<string> deleted, IList<string> agentIsStillReporting)
            {
                // ReadOnlyCollection wraps the given lists instead of copying them, so later
                // changes to those lists would show through.
                Deleted = new ReadOnlyCollection<string>(deleted);
                AgentIsStillReporting = new ReadOnlyCollection<string>(agentIsStillReporting);
            }

            public ReadOnlyCollection<string> AgentIsStillReporting { get; }

            public ReadOnlyCollection<string> Deleted { get; }

            /// <summary>
            /// Shared instance with two empty lists, for callers that have nothing to report.
            /// </summary>
            public static DeleteComputersResult Empty { get; } =
                new DeleteComputersResult(Array.Empty<string>(), Array.Empty<string>());
        }

        /// <summary>
        /// Throws ArgumentNullException for a null session producer or either cache; customerName,
        /// the interval and the logger may be null. A null interval makes every agent report write
        /// its heartbeat to the database, and a null logger turns off the registration and
        /// address-change messages.
        /// </summary>
        public ActiveAgentUserService(string customerName, ISessionProducer sessionProducer,
            UserHeaderCache userHeaderCache, IComputerCache computerCache,
            int? updateStatisticInDatabaseInterval = default, ILog logger = default)
        {
            if (sessionProducer == null)
            {
                throw new ArgumentNullException("sessionProducer");
            }
            if (userHeaderCache == null)
            {
                throw new ArgumentNullException("userHeaderCache");
            }
            if (computerCache == null)
            {
                throw new ArgumentNullException("computerCache");
            }
            CustomerName = customerName;
            SessionProducer = sessionProducer;
            // Built once from the producer and customer name, and used for every HQL update,
            // delete and save in this class.
            QueryExecutor = QueryExecutor.Create(SessionProducer, CustomerName);
            UserHeaders = userHeaderCache;
            Computers = computerCache;
            UpdateStatisticInDatabaseInterval = updateStatisticInDatabaseInterval;
            Logger = logger;
        }

        /// <summary>
        /// Default age for DeleteOld: records whose RecentCycleInfoDate is more than 90 days before
        /// now are removed.
        /// </summary>
        public static TimeSpan ActiveUserPeriod { get; } = TimeSpan.FromDays(90.0);

        /// <summary>
        /// DeleteComputers treats an agent user whose LastHeartbit falls within the last hour as
        /// still reporting.
        /// </summary>
        public static TimeSpan ReportingInterval { get; } = TimeSpan.FromHours(1.0);

        private string CustomerName { get; }

        private ISessionProducer SessionProducer { get; }

        private QueryExecutor QueryExecutor { get; }

        private UserHeaderCache UserHeaders { get; }

        private IComputerCache Computers { get; }

        /// <summary>
        /// Keyed by user ID and computer ID. Entries are the same objects that GetAndUpdate and
        /// AddOrUpdateActiveAgentUser change in place, so the map reflects their latest writes,
        /// while returned headers are separate snapshots.
        /// </summary>
        private IDictionary<ActiveAgentUserKey, ActiveAgentUser> ActiveAgentUsersCache { get; } =
            new Dictionary<ActiveAgentUserKey, ActiveAgentUser>();

        /// <summary>
        /// Guards ActiveAgentUsersCache; the bulk operations also keep it held across their
        /// database calls so the map and the rows change together.
        /// </summary>
        private ReaderWriterLockSlim CacheLock { get; } = new ReaderWriterLockSlim();

        /// <summary>
        /// Static, so it is shared by every instance of this class; lock names come from
        /// ActiveAgentUserKey.ToString, such as "12,7".
        /// </summary>
        private static NamedLocker UpdateActiveAgentUserLock { get; } = new NamedLocker(true);

        /// <summary>
        /// Measured in seconds: a report whose agent version is unchanged is written to the
        /// database only once more than this many seconds have passed since the stored
        /// LastHeartbit.
        /// </summary>
        private int? UpdateStatisticInDatabaseInterval { get; }

        private ILog Logger { get; }

        /// <summary>
        /// Default look-back for WarmUp: users active during the last 7 days are preloaded.
        /// </summary>
        private static TimeSpan DefaultWarmUpPeriod { get; } = TimeSpan.FromDays(7.0);

        /// <summary>
        /// Read-only lookup that creates nothing. Returns null when the user is unknown, the
        /// computer is unknown, or no pair record exists in the map or in the database.
        /// </summary>
        public ActiveAgentUserHeader Get(string userName, string computerName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }
            if (computerName == null)
            {
                throw new ArgumentNullException("computerName");
            }
            UserHeader userHeader = UserHeaders.Get(userName);
            // The computer is looked up only after the user is found, so an unknown user costs a
            // single cache call.
            Computer computer = (userHeader == null) ? null : Computers.GetByComputerNameCached(computerName);
            if (userHeader != null && computer != null)
            {
                ActiveAgentUserKey key = CreateKey(userHeader, computer);
                ActiveAgentUser activeAgentUser = GetActiveAgentUser(key);
                if (activeAgentUser != null)
                {
                    return CreateActiveAgentUserHeader(activeAgentUser, userHeader, computer);
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as Get, but when either date is supplied it writes the changed dates to the
        /// database and then to the cached record. A null argument keeps the stored value, and with
        /// both null nothing is written.
        /// </summary>
        public ActiveAgentUserHeader GetAndUpdate(string userName, string computerName,
            DateTime? recentCycleInfo = null, DateTime? recentProcessActivity = null)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }
            if (computerName == null)
            {
                throw new ArgumentNullException("computerName");
            }
            UserHeader userHeader = UserHeaders.Get(userName);
            Computer computer = (userHeader == null) ? null : Computers.GetByComputerNameCached(computerName);
            if (userHeader == null || computer == null)
            {
                return null;
            }
            ActiveAgentUserKey key = CreateKey(userHeader, computer);
            ActiveAgentUser activeAgentUser = GetActiveAgentUser(key);
            if (activeAgentUser == null)
            {
                return null;
            }
            if (recentCycleInfo.HasValue || recentProcessActivity.HasValue)
            {
                // Serializes updates to this one pair, so two reports for the same user and
                // computer do not interleave their compare, write and in-memory update.
                UpdateActiveAgentUserLock.LockRunAndFreeLock(key.ToString(),
                    delegate
                    {
                        HqlTable<ActiveAgentUser> table = Hql.Table<ActiveAgentUser>();
                        HqlUpdate<ActiveAgentUser> update2 = Hql.Update(table, Hql.Equal(table.Column((ActiveAgentUser item) => item.ID), (int?)activeAgentUser.ID.Value));
                        // Example: with recentCycleInfo null the new value equals the stored one,
                        // so no setter is added for that column.
                        SetIfNotEqual(update2, (ActiveAgentUser item) => item.RecentCycleInfoDate, activeAgentUser.RecentCycleInfoDate, recentCycleInfo ?? activeAgentUser.RecentCycleInfoDate);
                        SetIfNotEqual(update2, (ActiveAgentUser item) => item.RecentProcessActivityDate, activeAgentUser.RecentProcessActivityDate, recentProcessActivity ?? activeAgentUser.RecentProcessActivityDate);
                        // When neither date differs from the stored one, no query runs and the
                        // cached record is left alone.
                        if (update2.Setters.Any())
                        {
                            QueryExecutor.Execute<int>((ISession session) => HqlExtensions.ExecuteUpdate(session, update2));
                            // The cached record is changed only after Execute returns, so memory
                            // follows the database write.
                            activeAgentUser.RecentCycleInfoDate = (recentCycleInfo ?? activeAgentUser.RecentCycleInfoDate);
                            activeAgentUser.RecentProcessActivityDate = (recentProcessActivity ?? activeAgentUser.RecentProcessActivityDate);
                        }
                    });
            }
            return CreateActiveAgentUserHeader(activeAgentUser, userHeader, computer);
        }

        /// <summary>
        /// Returns false when the user, computer or pair record cannot be found; otherwise returns
        /// the record's Online value. Null names throw from GetActiveAgentUser.
        /// </summary>
        public bool UserIsOnline(string userName, string hostname)
        {
            ActiveAgentUser activeAgentUser = GetActiveAgentUser(userName, hostname);
            return activeAgentUser?.Online ?? false;
        }

        /// <summary>
        /// Entry point for an agent report: the report becomes a SessionSource stamped with the
        /// current UTC time and the Agent creation source, and its header is returned.
        /// </summary>
        public ActiveAgentUserHeader AddOrUpdate(AgentComputer agentComputer)
        {
            if (agentComputer == null)
            {
                throw new ArgumentNullException("agentComputer");
            }
            SessionSource sessionSource = SessionSource.Create(agentComputer);
            return AddOrUpdate(sessionSource);
        }

        /// <summary>
        /// Deletes database rows and map entries whose RecentCycleInfoDate is earlier than now
        /// minus the given age, 90 days by default. Example: an age of 30 days called at time T
        /// uses T minus 30 days as the cutoff. Returns the database's deleted-row count, not the
        /// number of map entries removed.
        /// </summary>
        public int DeleteOld(TimeSpan? recentDateOlderThan = default)
        {
            // Held across the database delete so GetActiveAgentUser cannot reload a row into the
            // map while it is being deleted.
            CacheLock.EnterWriteLock();
            try
            {
                DateTime oldDate = DateTime.UtcNow.Subtract(recentDateOlderThan ?? ActiveUserPeriod);
                HqlTable<ActiveAgentUser> table = Hql.Table<ActiveAgentUser>();
                HqlDelete<ActiveAgentUser> delete = Hql.Delete(table, Hql.LessThan(table.Column((ActiveAgentUser item) => item.RecentCycleInfoDate), (DateTime?)oldDate));
                int deletedCount = QueryExecutor.Execute((ISession session) => HqlExtensions.ExecuteUpdate(session, delete));
                // Keys are copied into a list first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (ActiveAgentUserKey item in (from item in ActiveAgentUsersCache
                                                     where item.Value.RecentCycleInfoDate < oldDate
                                                     select item.Key).ToList())
                {
                    ActiveAgentUsersCache.Remove(item);
                }
                return deletedCount;
            }
            finally
            {
                CacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// For the given hostnames, loads the computers with their agent users and splits the users
        /// by whether LastHeartbit is within ReportingInterval. Computers with stale users and no
        /// reporting one are deleted, along with computers that have no agent users at all, and
        /// stale user rows are deleted too. Example: host A has users heartbeating 3 hours and 10
        /// minutes ago, host B one user at 2 hours, host C none. Both stale users are deleted, B
        /// and C are removed, and A is reported as still reporting. When no computer qualifies,
        /// nothing is deleted, not even stale user rows.
        /// </summary>
        public DeleteComputersResult DeleteComputers(ICollection<string> hostnames)
        {
            if (hostnames == null)
            {
                throw new ArgumentNullException("hostnames");
            }
            ComputerRepository computerRepository = new ComputerRepository(CustomerName);
            ICollection<Computer> all = computerRepository.GetAll(hostnames, true);
            List<ActiveAgentUser> agentUsers = all.SelectMany((Computer item) => item.ActiveAgentUsers).ToList();
            // Cutoff between stale and reporting users: one hour before now in UTC.
            DateTime activeTime = DateTime.UtcNow - ReportingInterval;
            List<ActiveAgentUser> staleUsers = agentUsers.Where((ActiveAgentUser item) => item.LastHeartbit < activeTime).ToList();
            List<ActiveAgentUser> reportingUsers = agentUsers.Where((ActiveAgentUser item) => item.LastHeartbit >= activeTime).ToList();
            List<string> reportingHostnames = reportingUsers.Select((ActiveAgentUser item) => item.Computer.Hostname).Distinct().ToList();
            int?[] staleUserIds = (from item in staleUsers
                            select item.ID).ToArray();
            // Stale users' computers minus any that also have a reporting user, plus computers
            // with no agent users; IDs are made distinct below because a computer can appear more
            // than once.
            List<Computer> computersToDelete = staleUsers.Select((ActiveAgentUser item) => item.Computer)
                                    .Except(reportingUsers.Select((ActiveAgentUser item) => item.Computer))
                                    .Concat(from item in all
                                            where item.ActiveAgentUsers.IsNullOrEmpty()
                                            select item).ToList();
            int?[] computerIdsToDelete = (from item in computersToDelete
                             select item.ID).Distinct().ToArray();
            // Nothing to remove: only the still-reporting hostnames are returned, and the map and
            // database are left untouched.
            if (computerIdsToDelete.Length == 0)
            {
                return new DeleteComputersResult(Array.Empty<string>(), reportingHostnames);
            }
            // One write lock covers the database deletes and the cache removals, so readers never
            // see a map entry whose row has already been deleted.
            CacheLock.EnterWriteLock();
            try
            {
                // Stale user rows are deleted first, before the computer rows they point to are
                // deleted.
                if (staleUserIds.Any())
                {
                    HqlTable<ActiveAgentUser> table = Hql.Table<ActiveAgentUser>();
                    HqlDelete<ActiveAgentUser> delete = Hql.Delete(table, Hql.In(table.Column((ActiveAgentUser item) => item.ID), staleUserIds));
                    QueryExecutor.ExecuteUpdate(delete);
                }
                if (computerIdsToDelete.Any())
                {
                    ComputerRepository computerRepository2 = new ComputerRepository(CustomerName);
                    computerRepository2.RemoveComputersFromGroups(hostnames);
                    HqlTable<Computer> table2 = Hql.Table<Computer>();
                    HqlDelete<Computer> delete2 = Hql.Delete(table2, Hql.In(table2.Column((Computer item) => item.ID), computerIdsToDelete));
                    QueryExecutor.ExecuteUpdate(delete2);
                }
                // Keys are rebuilt from the loaded users' IDs in the same form CreateKey produces,
                // so they match the map's entries.
                foreach (ActiveAgentUserKey userKey in (from item in staleUsers
                                                      select new ActiveAgentUserKey(item.User.ID.Value, item.Computer.ID.Value)).ToList())
                {
                    ActiveAgentUsersCache.Remove(userKey);
                }
                // Deleted computers are also dropped from the computer cache by hostname, so later
                // lookups do not return a removed row.
                foreach (Computer computer in computersToDelete)
                {
                    Computers.RemoveFromCache(computer.Hostname);
                }
            }
            finally
            {
                CacheLock.ExitWriteLock();
            }
            // Hostnames are made distinct because a computer can appear in the list more than
            // once.
            return new DeleteComputersResult((from item in computersToDelete
                                              select item.Hostname).Distinct().ToList(), reportingHostnames);
        }

        /// <summary>
        /// Fills the map with users active during the given period, 7 days by default, and returns
        /// how many were loaded. Dictionary.Add throws when a key is already present, so this must
        /// run while those pairs are not yet cached.
        /// </summary>
        public int WarmUp(TimeSpan? activeUserPeriod = default)
        {
            CacheLock.EnterWriteLock();
            try
            {
                ActiveAgentUsersRepository activeAgentUsersRepository = new ActiveAgentUsersRepository(CustomerName, null);
                IList<ActiveAgentUser> activeUsers = activeAgentUsersRepository.GetActiveUsers(activeUserPeriod ?? DefaultWarmUpPeriod, false, false);
                foreach (ActiveAgentUser item in activeUsers)
                {
                    ActiveAgentUserKey key = new ActiveAgentUserKey(item.User.ID.Value, item.Computer.ID.Value);
                    ActiveAgentUsersCache.Add(key, item);
                }
                return activeUsers.Count;
            }
            finally
            {
                CacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Order matters: the computer and user are resolved first so both have IDs for the key,
        /// and only then is the pair record added or refreshed.
        /// </summary>
        private ActiveAgentUserHeader AddOrUpdate(SessionSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            Computer computer = AddOrUpdateComputer(source);
            UserHeader orAddUserHeader = GetOrAddUserHeader(source);
            ActiveAgentUserKey key = CreateKey(orAddUserHeader, computer);
            ActiveAgentUser activeAgentUser = AddOrUpdateActiveAgentUser(key, source);
            return CreateActiveAgentUserHeader(activeAgentUser, orAddUserHeader, computer);
        }

        /// <summary>
        /// Returns the cached header when the user is known; otherwise creates and stores a User
        /// carrying the report's creation source, then converts it to a header.
        /// </summary>
        private UserHeader GetOrAddUserHeader(SessionSource sessionSource)
        {
            if (sessionSource == null)
            {
                throw new ArgumentNullException("sessionSource");
            }
            UserHeader userHeader = UserHeaders.Get(sessionSource.UserName);
            if (userHeader == null)
            {
                User user = new User(sessionSource.UserName, sessionSource.CreationSource);
                user.Add(CustomerName, true);
                userHeader = user.ToUserHeader();
            }
            return userHeader;
        }

        /// <summary>
        /// Registers an unknown hostname as a new computer with the reported IP, or saves the new
        /// IP when a known computer reports a different address. Only the IP is compared; other
        /// fields of a known computer are never changed here.
        /// </summary>
        private Computer AddOrUpdateComputer(SessionSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            Computer computer = Computers.GetByComputerNameCached(source.Hostname);
            if (computer == null)
            {
                Computer newComputer = new Computer
                {
                    Hostname = source.Hostname,
                    IP = source.IP
                };
                // Adding through the repository is expected to give newComputer its ID, which
                // CreateKey reads right after this method returns.
                ComputerRepositoryAction(delegate (ComputerRepository repository)
                {
                    repository.Add(newComputer, null);
                });
                ILog logger = Logger;
                if (logger != null)
                {
                    logger.InfoFormatEx((FormattableString)$"New agent computer is registered. Host - '{newComputer.Hostname}', IP - {newComputer.IP}.");
                }
                return newComputer;
            }
            if (computer.IP != source.IP)
            {
                ILog logger = Logger;
                if (logger != null)
                {
                    logger.InfoFormatEx((FormattableString)$"Agent address is changed. From {computer.IP} to {source.IP}.");
                }
                computer.IP = source.IP;
                ComputerRepositoryAction(delegate (ComputerRepository repository)
                {
                    repository.UpdateCached(computer);
                });
            }
            return computer;
        }

        /// <summary>
        /// Creates a fresh repository for the customer on each call and hands it to the action.
        /// </summary>
        private void ComputerRepositoryAction(Action<ComputerRepository> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            ComputerRepository repository = new ComputerRepository(CustomerName);
            action(repository);
        }

        /// <summary>
        /// Name-based lookup used by UserIsOnline; returns null when the user or computer is
        /// unknown instead of throwing.
        /// </summary>
        private ActiveAgentUser GetActiveAgentUser(string userName, string computerName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }
            if (computerName == null)
            {
                throw new ArgumentNullException("computerName");
            }
            UserHeader userHeader = UserHeaders.Get(userName);
            Computer computer = (userHeader == null) ? null : Computers.GetByComputerNameCached(computerName);
            if (userHeader == null || computer == null)
            {
                return null;
            }
            ActiveAgentUserKey activeAgentUserKey = CreateKey(userHeader, computer);
            return GetActiveAgentUser(activeAgentUserKey);
        }

        /// <summary>
        /// Double-checked cache read. A read lock serves hits; on a miss, the upgradeable lock,
        /// which only one thread can hold at a time, rechecks the map, loads from the repository
        /// and adds the result under the write lock. A null result is not cached, so each later
        /// miss for that pair queries again.
        /// </summary>
        private ActiveAgentUser GetActiveAgentUser(ActiveAgentUserKey key)
        {
            CacheLock.EnterReadLock();
            try
            {
                if (ActiveAgentUsersCache.TryGetValue(key, out ActiveAgentUser value))
                {
                    return value;
                }
            }
            finally
            {
                CacheLock.ExitReadLock();
            }
            // Rechecks because another thread may have added the entry between releasing the read
            // lock and taking this one.
            CacheLock.EnterUpgradeableReadLock();
            try
            {
                if (ActiveAgentUsersCache.TryGetValue(key, out ActiveAgentUser value2))
                {
                    return value2;
                }
                ActiveAgentUsersRepository activeAgentUsersRepository = new ActiveAgentUsersRepository(CustomerName, null);
                ActiveAgentUser activeAgentUser = activeAgentUsersRepository.Get(key.UserId, key.ComputerId);
                if (activeAgentUser != null)
                {
                    // ReaderWriterLockSlim allows a thread holding the upgradeable lock to enter
                    // the write lock.
                    CacheLock.EnterWriteLock();
                    try
                    {
                        ActiveAgentUsersCache.Add(key, activeAgentUser);
                    }
                    finally
                    {
                        CacheLock.ExitWriteLock();
                    }
                }
                return activeAgentUser;
            }
            finally
            {
                CacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Inserts the record on first sight of the pair. Otherwise it writes only when the agent
        /// version changed, no interval is set, or the interval has passed. Example: with an
        /// interval of 300 and the same version, a heartbeat 200 seconds old causes no write and
        /// returns the record unchanged, idle time included. One 400 seconds old triggers the
        /// update.
        /// </summary>
        private ActiveAgentUser AddOrUpdateActiveAgentUser(ActiveAgentUserKey key, SessionSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            ActiveAgentUser existing = GetActiveAgentUser(key);
            if (existing == null)
            {
                return AddActiveAgentUser(key, source);
            }
            if (existing.AgentVersion != source.AgentVersion || !UpdateStatisticInDatabaseInterval.HasValue || (DateTime.UtcNow - existing.LastHeartbit).TotalSeconds > (double)UpdateStatisticInDatabaseInterval.Value)
            {
                UpdateActiveAgentUserLock.LockRunAndFreeLock(key.ToString(),
                    delegate
                    {
                        HqlTable<ActiveAgentUser> table = Hql.Table<ActiveAgentUser>();
                        // LastHeartbit is always written; agent version and idle time are added as
                        // setters only when they differ.
                        HqlUpdate<ActiveAgentUser> update2 = Hql.Update(table, Hql.Equal(table.Column((ActiveAgentUser item) => item.ID), existing.ID)).Set((ActiveAgentUser item) => item.LastHeartbit, DateTime.UtcNow);
                        SetIfNotEqual(update2, (ActiveAgentUser item) => item.AgentVersion, existing.AgentVersion, source.AgentVersion);
                        SetIfNotEqual(update2, (ActiveAgentUser item) => item.UserIdleTime, existing.UserIdleTime, source.UserIdleTime);
                        QueryExecutor.Execute((ISession session) => HqlExtensions.ExecuteUpdate(session, update2));
                        // Cached values are updated after the database call, so memory matches
                        // what was written.
                        existing.AgentVersion = source.AgentVersion;
                        existing.UserIdleTime = source.UserIdleTime;
                        existing.LastHeartbit = DateTime.UtcNow;
                    });
            }
            return existing;
        }

        /// <summary>
        /// Rechecks the map under the write lock, so concurrent first reports for the same pair
        /// insert only one record through this instance. Computer and User are set as stubs
        /// carrying only their IDs. Reports built from an AgentComputer leave both recent dates
        /// null.
        /// </summary>
        private ActiveAgentUser AddActiveAgentUser(ActiveAgentUserKey key, SessionSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            CacheLock.EnterWriteLock();
            try
            {
                if (ActiveAgentUsersCache.TryGetValue(key, out ActiveAgentUser value))
                {
                    return value;
                }
                ActiveAgentUser newActiveAgentUser = new ActiveAgentUser
                {
                    Computer = new Computer
                    {
                        ID = key.ComputerId
                    },
                    User = new UserHeader
                    {
                        ID = key.UserId
                    },
                    AgentVersion = source.AgentVersion,
                    UserIdleTime = source.UserIdleTime,
                    RecentCycleInfoDate = source.RecentCycleInfoDate,
                    RecentProcessActivityDate = source.RecentProcessActivityDate,
                    LastHeartbit = DateTime.UtcNow
                };
                // Saved before it is added to the map, so a cached entry always has a database row
                // and an ID.
                QueryExecutor.Execute((ISession session) => session.Save(newActiveAgentUser));
                ActiveAgentUsersCache.Add(key, newActiveAgentUser);
                return newActiveAgentUser;
            }
            finally
            {
                CacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds a snapshot header from the record, user header and computer. Throws on a null
        /// argument, and ID.Value throws if the record has no ID.
        /// </summary>
        private ActiveAgentUserHeader CreateActiveAgentUserHeader(ActiveAgentUser activeAgentUser,
            UserHeader userHeader, Computer computer)
        {
            if (activeAgentUser == null)
            {
                throw new ArgumentNullException("activeAgentUser");
            }
            if (userHeader == null)
            {
                throw new ArgumentNullException("userHeader");
            }
            if (computer == null)
            {
                throw new ArgumentNullException("computer");
            }
            return new ActiveAgentUserHeader
            {
                ID = activeAgentUser.ID.Value,
                AgentVersion = activeAgentUser.AgentVersion,
                Computer = ComputerHeader.From(computer),
                User = userHeader,
                UserIdleTime = activeAgentUser.UserIdleTime,
                LastHeartbit = activeAgentUser.LastHeartbit,
                RecentCycleInfoDate = activeAgentUser.RecentCycleInfoDate,
                RecentProcessActivityDate = activeAgentUser.RecentProcessActivityDate
            };
        }

        /// <summary>
        /// Adds a setter to the update only when the default equality comparer finds the values
        /// different. Example: "6.1" against "6.2" adds one, and two nulls add none.
        /// </summary>
        private void SetIfNotEqual<TEntity, TProperty>(HqlUpdate<TEntity> update, Expression<Func<TEntity, TProperty>> property,
            TProperty currentValue, TProperty newValue)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            if (!EqualityComparer<TProperty>.Default.Equals(currentValue, newValue))
            {
                update.Set(property, newValue);
            }
        }

        /// <summary>
        /// Both IDs must already be assigned; Nullable.Value throws InvalidOperationException
        /// otherwise.
        /// </summary>
        private static ActiveAgentUserKey CreateKey(UserHeader userHeader, Computer computer)
        {
            return new ActiveAgentUserKey(userHeader.ID.Value, computer.ID.Value);
        }

        /// <summary>
        /// Map key and lock name for one user and computer pair; equality compares both IDs, and
        /// ToString gives "userId,computerId", such as "12,7".
        /// </summary>
        private struct ActiveAgentUserKey : IEquatable<ActiveAgentUserKey>
        {
            public ActiveAgentUserKey(int userId, int computerId)
            {
                UserId = userId;
                ComputerId = computerId;
            }

            public int UserId { get; }

            public int ComputerId { get; }

            public override bool Equals(object other)
            {
                if (other is ActiveAgentUserKey otherKey)
                {
                    return Equals(otherKey);
                }
                return false;
            }

            public bool Equals(ActiveAgentUserKey other)
            {
                return other.UserId == UserId && other.ComputerId == ComputerId;
            }

            public override int GetHashCode()
            {
                return UserId.GetHashCode() ^ ComputerId.GetHashCode();
            }

            public override string ToString()
            {
                return $"{UserId},{ComputerId}";
            }
        }

        /// <summary>
        /// Normalizes a report from an AgentComputer or a RouterActivityLog into the fields that
        /// the add and update paths read.
        /// </summary>
        private sealed class SessionSource
        {
            public string Hostname { get; set; }

            public string UserName { get; set; }

            public double? UserIdleTime { get; set; }

            public string IP { get; set; }

            public string AgentVersion { get; set; }

            public DateTime? RecentCycleInfoDate { get; set; }

            public DateTime? RecentProcessActivityDate { get; set; }

            public DateTime LastHeartbit { get; set; }

            public EntityCreationSource CreationSource { get; set; }

            /// <summary>
            /// Stamps the heartbeat with the current UTC time and marks new records as
            /// agent-created; the recent dates stay null.
            /// </summary>
            public static SessionSource Create(AgentComputer agentComputer)
            {
                if (agentComputer == null)
                {
                    throw new ArgumentNullException("agentComputer");
                }
                return new SessionSource
                {
                    Hostname = agentComputer.Hostname,
                    UserName = agentComputer.UserName,
                    UserIdleTime = agentComputer.UserIdleTime,
                    IP = agentComputer.IP,
                    AgentVersion = agentComputer.AgentVersion,
                    LastHeartbit = DateTime.UtcNow,
                    CreationSource = EntityCreationSource.Agent
                };
            }

            /// <summary>
            /// Takes the heartbeat from the log's own timestamp and marks new records as
            /// router-created; agent version and idle time stay unset.
            /// </summary>
            public static SessionSource Create(RouterActivityLog activityLog)
            {
                if (activityLog == null)
                {
                    throw new ArgumentNullException("activityLog");
                }
                return new SessionSource
                {
                    Hostname = activityLog.WorkStation,
                    UserName = activityLog.UserName,
                    LastHeartbit = activityLog.TimeStamp,
                    IP = activityLog.UserIP,
                    CreationSource = EntityCreationSource.Router
                };
            }
        }
    }
}
