/*
 * Stores, loads and caches Computer rows for one customer's database through NHibernate. Add and
 * Update trim and lowercase the hostname through BeforeAddOrUpdate. Then they either use the base
 * class helpers or, when the caller passes a session, save into that session without committing.
 * Reads use one of three sessions: the current session from the base class, a separate session
 * opened per call for name lookups, or one the caller passes in. A MemoryCache keyed by
 * "computer." plus the lowercased hostname holds entries with a ten minute sliding expiry;
 * GetByComputerNameCached and AddImmediateCached fill it and RemoveFromCache empties it.
 * GetHostsPerPage and GetTotalHosts apply the same search and group filters, so a page and its
 * total count stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Caching;
using System.Text;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Server.Utils;
using BravaTia.Server.Logic;


namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// The entity id is a nullable int, and the base constructor gets computer.ID as the key
    /// selector.
    /// </summary>
    public class ComputerRepository : RepositoryBase<Computer, int?>, IComputerCache
    {
        /// <summary>
        /// Prefix of every cache key; CacheKey joins it to the lowercased hostname.
        /// </summary>
        public const string CACHE_NAME = "computer.";
        /// <summary>
        /// Cache handed in by the constructor; the two-argument constructor takes the one stored
        /// for the customer in CustomerMapper.Map, so repositories for the same customer use the
        /// same entries.
        /// </summary>
        readonly MemoryCache _cache;
        static readonly ILog _logger = LogManager.GetLogger(typeof(ComputerRepository));
       
        /// <summary>
        /// Sliding expiry given to each entry by AddToCache: every read of an entry pushes its
        /// removal ten minutes further out.
        /// </summary>
        TimeSpan _cacheSlidingExpiration = new TimeSpan(0, 10, 0);

        /// <summary>
        /// Static, so one instance is shared by all repositories of all customers; Add, Update and
        /// UpdateCached lock on the object it returns for the computer's hostname.
        /// </summary>
        public static global::SeltaNo.Shared.NamedLocker Locker { get; } = new global::SeltaNo.Shared.NamedLocker(false);
        /// <summary>
        /// Passes a null session, so the computer repository works without a session from the
        /// caller.
        /// </summary>
        public ComputerRepository(string custName)
            : this(custName, null)
        { }

        /// <summary>
        /// Looks the customer up in CustomerMapper.Map by name to get its cache, so custName must
        /// be a key in that map.
        /// </summary>
        public ComputerRepository(string custName, ISession session)
            : this(custName, session, CustomerMapper.Map[custName].Cache)
        {
        }
        //=====================================
        public ComputerRepository(string custName, ISession session, MemoryCache cache)
            : base(custName, computer => computer.ID, session)
        { _cache = cache; }

        /// <summary>
        /// // you should pass existsSession when several processes work in current session, otherwise you get LazyInitExceptions.
        /// </summary>
        public void Add(Computer computer, ISession existsSession = null)
        {
            // The lock is taken on the hostname as passed, before BeforeAddOrUpdate trims and
            // lowercases it. Any exception, from either path, is logged and swallowed, so the
            // caller cannot tell that the add failed. With a session passed in, the computer is
            // only saved into it; committing is up to the caller.
            if (computer == null)
            { throw new ArgumentNullException(nameof(computer)); }

            lock (Locker.GetLock(computer.Hostname))
            {
                try
                {
                    if (existsSession == null)
                    { this.AddInternal(computer); }
                    else
                    {
                        this.BeforeAddOrUpdate(computer);
                        existsSession.Save(computer);
                    }
                }
                catch (Exception exc)
                { _logger.ErrorFormatEx($"Exception in adding computer ID = {computer.ID}", exc); }
            }
        }

        public void UpdateCached(Computer computer)
        {
            if (computer == null)
            { throw new ArgumentNullException(nameof(computer)); }

            // Unlike Add and Update, this method catches nothing, so NHibernate errors reach the
            // caller.
            lock (Locker.GetLock(computer.Hostname))
            {
                using (CurrentSession session = QueryExecutor.GetCurrentSession())
                {
                    using (CurrentSession.ActiveTransaction t = session.BeginTransaction())
                    {
                        session.Value.Update(computer);
                        // CommitIfInternal suggests the commit happens only when this call began
                        // the transaction, so an outer transaction keeps control.
                        t.CommitIfInternal();
                    }
                    // Evicting detaches the computer so this session no longer tracks it once the
                    // update has run.
                    session.Value.Evict(computer);
                }
            }
        }
        /// <summary>
        /// you should pass existsSession when several processes work in current session, otherwise you get LazyInitExceptions.
        /// </summary>
        public void Update(Computer computer, ISession existsSession = null)
        {
            // Without a session, errors from UpdateInternal are logged and swallowed. With a
            // session, UpdateComputer throws any error on to the caller and only schedules the
            // update, leaving the flush and commit to the caller.
            if (computer == null)
            { throw new ArgumentNullException(nameof(computer)); }

            lock (Locker.GetLock(computer.Hostname))
            {
                if (existsSession == null)
                {
                    try { UpdateInternal(computer); }
                    catch (Exception exc)
                    {
                        _logger.ErrorFormatEx($"Exception in updating computer ID = {computer.ID}", exc);
                    }
                }
                else
                { UpdateComputer(computer, existsSession); }
            }
        }

        void UpdateComputer(Computer computer, ISession session)
        {
            BeforeAddOrUpdate(computer);
            session.Update(computer);
        }

        /// <summary>
        /// Normalizes the hostname so stored names compare in lower case; for example " PC-01 "
        /// becomes "pc-01". A null Hostname throws here.
        /// </summary>
        protected override void BeforeAddOrUpdate(Computer computer)
        {
            // fix issue with hostname and it case
            computer.Hostname = computer.Hostname.Trim().ToLower();
        }

        /// <summary>
        /// session.Get returns null when no row has that id. ComputerGroups is loaded only on
        /// request, and this must happen while the session is still open, or later access to the
        /// lazy collection fails.
        /// </summary>
        public Computer GetById(int hostID, bool initProxies, ISession session)
        {
            Computer result = null;
            result = session.Get<Computer>(hostID);
            if (result != null && initProxies)
            {
                NHibernateUtil.Initialize(result.ComputerGroups);
            }
            return result;
        }
        public Computer GetById(int iHostID)
        {
            try
            {
                Computer result;
                using (CurrentSession session = GetCurrentSession())
                {
                    using (CurrentSession.ActiveTransaction t = session.BeginTransaction())
                    {
                        // The select new projection builds a Computer holding only ID, Hostname
                        // and IP; the session does not track it, so it is not used to save
                        // changes.
                        IQuery query = session.Value
                                              .CreateQuery(
                                                  "select new Computer(c.ID, c.Hostname, c.IP) from Computer c where c.ID = :hostid");
                        query.SetInt32("hostid", iHostID);
                        result = query.UniqueResult<Computer>();
                        t.CommitIfInternal();
                    }
                }
                return result;
            }
            catch (Exception exc)
            {
                // Both "not found" and "query failed" return null; UniqueResult also throws when
                // more than one row matches, and that case ends here too.
                _logger.ErrorFormatEx($"Exception in GetById of computer ID = {iHostID}", exc);
                return null;
            }
        }

        [Obsolete]
        public ICollection<Computer> GetByTimeDiff()
        {
            ICollection<Computer> volat = null;
            // Keeps computers whose LastHeartbit is later than five minutes before now in UTC. The
            // query runs without a transaction.
            DateTime diffDate = DateTime.UtcNow.Subtract(new TimeSpan(0, 5, 0));
            using (CurrentSession session = GetCurrentSession())
            {
                volat = session.Value.CreateQuery(@"from Computer c
                                             where c.LastHeartbit > :earlierdate")
                                       .SetDateTime("earlierdate", diffDate)
                                       .List<Computer>();
            }
            return volat;
        }

        public ICollection<Computer> GetAll(string hostPrefix = null)
        {
            IList<Computer> rows = null;
            using (CurrentSession session = GetCurrentSession())
            {
                using (CurrentSession.ActiveTransaction t = session.BeginTransaction())
                {
                    // A '*' in the prefix becomes the SQL '%' wildcard, and one more '%' is added
                    // at the end; for example "Web*01" becomes "web%01%". A null, empty or
                    // all-space prefix leaves no where clause and returns every computer.
                    string pattern = hostPrefix?.Trim().Replace("*", "%");
                    StringBuilder queryString = new StringBuilder("from Computer c ");
                    if (!string.IsNullOrEmpty(pattern))
                    { queryString.Append("where c.Hostname like :namel"); }
                    IQuery query = session.Value.CreateQuery(queryString.ToString());

                    if (!string.IsNullOrEmpty(pattern))
                    { query.SetString("namel", $"{pattern.ToLower()}%"); }

                    rows = query.List<Computer>();
                    t.CommitIfInternal();
                }
            }
            return rows;
        }

        public ICollection<Computer> GetAll(ICollection<string> hostnames, bool fetchActiveAgents = false)
        {
            if (hostnames == null)
            { throw new ArgumentNullException(nameof(hostnames)); }

            // Hostnames are matched exactly as given, with no trimming or lowercasing.
            QueryOver<Computer, Computer> query = QueryOver.Of<Computer>()
                                                           .Where(
                                                              Restrictions.InG(Projections.Property(nameof(Computer.Hostname)),
                                                                               hostnames));
            if (fetchActiveAgents)
            {
                // Eagerly joining ActiveAgentUsers returns one root row per user, so a computer
                // with three users would come back three times; DistinctRootEntity collapses them
                // into one Computer each.
                query.Fetch(item => item.ActiveAgentUsers).Eager();
                query.TransformUsing(Transformers.DistinctRootEntity);
            }

            return QueryExecutor.Execute(session => query.GetExecutableQueryOver(session).List());
        }

        /// <summary>
        /// Lowercases the name with the invariant culture, matching the lowercased form that
        /// BeforeAddOrUpdate stores.
        /// </summary>
        public bool Exists(string computername)
        { return ExistsInternal(item => item.Hostname == computername.ToLowerInvariant()); }

        /// <summary>
        /// with initialization of proxies
        /// </summary>
        public Computer GetByComputerName(ISession session, string compName)
        {
            // Runs in the caller's session and compares against the lowercased name, so it finds
            // only hostnames stored in lower case; with several matches it returns the first.
            Computer result = null;
            IList<Computer> comp = session.QueryOver<Computer>().Where(c => c.Hostname == compName.ToLower()).List();
            if (comp != null && comp.Count > 0)
            {
                result = comp.FirstOrDefault();
            }
            return result;
        }

        public Computer GetByComputerName(string compName)
        {
            return GetByComputerName(compName, false);
        }

        public Computer GetByComputerName(string compName, bool initProxies)
        {
            Computer comp = null;
            // Returns null for a null name before any session is opened.
            if (compName == null)
            { return comp; }

            // in this kind of queries we don't know host id, so use the special session with limited connection number,
            // query will wait for free connection in max 2 min, after exception will be thrown
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (session.BeginTransaction())
                {
                    Computer compAlias = null;

                    // IgnoreCase matches the name in any casing. SingleOrDefault throws if more
                    // than one row matches, and the ComputerGroups collection must be loaded
                    // before the session is disposed.
                    comp = session.QueryOver(() => compAlias)
                                  .Where(Restrictions.Eq("Hostname", compName)
                                                     .IgnoreCase())
                                  .SingleOrDefault();
                    if (comp != null && initProxies)
                    { NHibernateUtil.Initialize(comp.ComputerGroups); }
                }
            }
            return comp;
        }

        public void RemoveComputersFromGroups(ICollection<string> hostNameList)
        {
            if (hostNameList == null)
            { throw new ArgumentNullException(nameof(hostNameList)); }

            try
            {
                // in this kind of queries we don't know host id, so use the special session with limited connection number,
                // query will wait for free connection in max 2 min, after exception will be thrown
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    using (ITransaction t = session.BeginTransaction())
                    {
                        // Native SQL that deletes only the group membership rows of the listed
                        // hosts; the computers and groups stay. Hostnames are matched exactly as
                        // passed, and errors are logged without being thrown on.
                        ISQLQuery query =
                            session.CreateSQLQuery("DELETE from " + Tables.JALDEREN_GROUPS_COMPUTERS + @" where COMPUTER_ID in
                                                 (select ID from " + Tables.JALDEREN_COMPUTERS + " where HOSTNAME in (:hostList))");
                        query.SetParameterList("hostList", hostNameList.ToArray());
                        query.ExecuteUpdate();
                        t.Commit();
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Failed to commit transaction", exc);
            }
        }

        public IList<Computer> GetHostsPerPage(HostsPerPageRequest request)
        {
            IList<Computer> volat = null;
            using (CurrentSession session = GetCurrentSession())
            {
                // The left join can repeat a computer once per group it belongs to, and distinct
                // turns the repeats back into a single row. The query runs without a transaction.
                StringBuilder queryString =
                    new StringBuilder("select distinct new Computer(c.ID, c.Hostname, c.IP) from Computer c ");
                queryString.Append("left join c.ComputerGroups hg ");
                bool whereNotSetYet = true;
                if (request.Paging.Search != null && request.Paging.Search.Trim() != "")
                {
                    queryString.Append("where (c.Hostname like :hostname or c.IP like :ipstring) ");
                    whereNotSetYet = false;
                }
                if (request.HostGroupID != null)
                {
                    if (whereNotSetYet)
                    { queryString.Append("where hg.ID = :id "); }
                    else
                    { queryString.Append("and hg.ID = :id "); }
                }
                // Every sort key gets the same direction. A blank Direction adds none, and any
                // value other than "asc" in any case sorts descending.
                if (request.Paging.Sort != null && request.Paging.Sort.Count > 0)
                {
                    queryString.Append(" order by ");
                    bool first = true;
                    foreach (string sort in request.Paging.Sort)
                    {
                        // AnalyzeSortGetHostsPerPage returns columns of c only: the agent and
                        // user keys, which this page does not list, and an unknown key sort by
                        // hostname.
                        string column = this.AnalyzeSortGetHostsPerPage(sort.Trim());
                        if (first)
                        {
                            queryString.Append(column.Trim());
                            first = false;
                        }
                        else
                        { queryString.Append(", " + column.Trim()); }
                        if (request.Paging.Direction.Trim() != "")
                        {
                            if (request.Paging.Direction.Trim().ToLower() == "asc")
                            { queryString.Append(" asc "); }
                            else
                            { queryString.Append(" desc "); }
                        }
                    }
                }
                IQuery query = session.Value.CreateQuery(queryString.ToString().Trim());
                // The search text is matched as a substring of either the hostname or the IP.
                if (request.Paging.Search != null && request.Paging.Search.Trim() != "")
                {
                    // there was a bug, saving to db 16 symbols ip. Because of that IP.ToString().Length is 16, even if
                    // it contains less than 16 symbols
                    if (request.Paging.Search.Trim().Length > 14)
                    {
                        query.SetString("ipstring",
                                         ("%" + request.Paging.Search.Trim() + "%").Substring(0, 15));
                    }
                    else
                    {
                        query.SetString("ipstring",
                                         "%" + request.Paging.Search.Trim() + "%");
                    }
                    query.SetString("hostname", "%" + request.Paging.Search.Trim() + "%");
                }
                if (request.HostGroupID != null)
                { query.SetInt32("id", request.HostGroupID.Value); }

                // StartRecord is a zero-based row offset and NumOfRecord the page size.
                query.SetFirstResult(request.Paging.StartRecord);
                query.SetMaxResults(request.Paging.NumOfRecord);
                volat = query.List<Computer>();
            }
            return volat;
        }
        /// <summary>
        /// Counts distinct computer ids with the same search and group filters as GetHostsPerPage;
        /// both query strings and parameter settings have to change together, or the page count
        /// will not match the pages.
        /// </summary>
        public long GetTotalHosts(HostsPerPageRequest request)
        {
            long count = -1;
            using (CurrentSession session = GetCurrentSession())
            {
                StringBuilder queryString =
                    new StringBuilder("select count(distinct c.ID) from Computer c left join c.ComputerGroups hg ");
                bool whereNotSetYet = true;
                if (request.Paging.Search != null && request.Paging.Search.Trim() != "")
                {
                    queryString.Append(" where (c.Hostname like :hostname or c.IP like :ipstring) ");
                    whereNotSetYet = false;
                }
                if (request.HostGroupID != null)
                {
                    if (whereNotSetYet)
                    { queryString.Append(" where hg.ID = :id "); }
                    else
                    { queryString.Append(" and hg.ID = :id "); }
                }
                IQuery query = session.Value.CreateQuery(queryString.ToString().Trim());
                if (request.Paging.Search != null && request.Paging.Search.Trim() != "")
                {
                    if (request.Paging.Search.Trim().Length > 14)
                    {
                        query.SetString("ipstring",
                                         ("%" + request.Paging.Search.Trim() + "%").Substring(0, 15));
                    }
                    else
                    {
                        query.SetString("ipstring",
                                         "%" + request.Paging.Search.Trim() + "%");
                    }
                    query.SetString("hostname", "%" + request.Paging.Search.Trim() + "%");
                }
                if (request.HostGroupID != null)
                { query.SetInt32("id", request.HostGroupID.Value); }

                // The count query always returns a row, so the initial -1 is replaced whenever the
                // query succeeds.
                count = query.UniqueResult<long>();
            }
            return count;
        }

        /// <summary>
        /// The result is written directly into the query text, so the order by clause only ever
        /// gets one of two fixed column strings, never the raw sort key.
        /// </summary>
        string AnalyzeSortGetHostsPerPage(string sort)
        {
            string sortByColumn = "";
            switch (sort.Trim().ToLower())
            {
                case "ip":
                    sortByColumn = "c.IP";
                    break;
                case "hostname":
                case "name":
                case "lastuser":
                case "firstname":
                case "lastname":
                case "last_heartbit":
                case "agent_version":
                case "user_idle_time":
                case "online":
                default:
                    sortByColumn = "c.Hostname";
                    break;
            }
            return sortByColumn;
        }

        /// <summary>
        /// On a cache miss the host is read through GetByComputerName without loading proxies and
        /// then cached; a host that is not found is not cached, so each later lookup queries the
        /// database again.
        /// </summary>
        public Computer GetByComputerNameCached(string compName)
        {
            Computer comp = GetCached(compName);
            if (comp != null)
            { return comp; }
            comp = this.GetByComputerName(compName);
            if (comp != null)
            { AddToCache(comp); }
            return comp;
        }

        /// <summary>
        /// ToLower uses the current culture; "Web01" gives "computer.web01".
        /// </summary>
        public static string CacheKey(string hostname)
        {
            return CACHE_NAME + hostname.ToLower();
        }

        Computer GetCached(string hostname)
        {
            string cacheKey = CacheKey(hostname);
            // Returns null both for a missing key and for an entry that is not a Computer.
            return _cache.Get(cacheKey) as Computer;
        }
        string CacheKey(Computer computer)
        {
            if (computer == null)
            { throw new ArgumentNullException(nameof(computer)); }
            return CacheKey(computer?.Hostname);
        }
        public bool RemoveFromCache(string hostname)
        {
            string cacheKey = CacheKey(hostname);
            // MemoryCache.Remove returns the removed value, so true means an entry existed.
            return _cache.Remove(cacheKey) != null;
        }
        bool RemoveFromCache(Computer computer)
        {
            if (computer == null)
            { throw new ArgumentNullException(nameof(computer)); }
            return this.RemoveFromCache(computer.Hostname);
        }
        bool AddToCache(Computer computer)
        {
            CacheItemPolicy policy = new CacheItemPolicy { SlidingExpiration = _cacheSlidingExpiration };
            string cacheKey = this.CacheKey(computer);
            // MemoryCache.Add does not replace an existing entry; it returns false and keeps the
            // cached object already stored under that key.
            return _cache.Add(cacheKey, computer, policy);
        }
        public void AddImmediateCached(Computer newComputer)
        {
            // The hostname is normalized before the save, so the stored name and the cache key use
            // the same lowercased form.
            this.BeforeAddOrUpdate(newComputer);
            // in this kind of queries we don't know host id, so use the special session with limited connection number,
            // query will wait for free connection in max 2 min, after exception will be thrown
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction t = session.BeginTransaction())
                {
                    try
                    {
                        session.Save(newComputer);
                        // The computer is cached only after a successful commit. If the commit
                        // fails, the error is only logged.
                        t.Commit();
                        this.AddToCache(newComputer);
                    }
                    catch (Exception exc)
                    { _logger.Error(exc.Message); }
                }
            }
        }
    }
}
