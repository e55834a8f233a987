/*
 * Reads and writes license server records, their hosts and related rows for one customer through
 * NHibernate, mixing QueryOver and LINQ queries with hand-built SQL for bulk updates and
 * statistics. Most public methods open their own session from SessionProducer for CustomerName.
 * Overloads that take an ISession leave the transaction to the caller, so Add, Update and
 * MarkDeleted can join a larger unit of work. Writes to server status, server-side sampling and
 * full-log time share one static lock, so they run one at a time across every instance in the
 * process. GetLicenseServersStatistics is the heaviest path: it sums license usage per server in
 * SQL, loads host and broker rows, derives a display uptime string for each host, and can lower a
 * server's status to PARTIAL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VendorsExtensions;
using BravaTia.Shared.VO;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository keyed by the nullable int ID of LicenseServer; every query is scoped to the
    /// customer whose name is passed to the constructor.
    /// </summary>
    public class LicenseServerRepository : RepositoryBase<LicenseServer, int?>
    {
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseServerRepository));

        /// <summary>
        /// Static, so one lock is shared by every repository instance and every customer in the
        /// process. UpdateServerStatus, StopServerSideSampling and UpdateMaxFullLogTime all take
        /// it, which keeps their writes to the same server rows from interleaving.
        /// </summary>
        private static object _updateServerStatusLockObject = new object();

        public static string HOSTUNMANAGED = "hostunmanaged";
        /// <summary>
        /// Matched against LmType by IsAppManagerServerExists and GetCandidateServers, so it must
        /// equal the type string stored for App Manager servers.
        /// </summary>
        internal const string AppManagerType = "BravaTia App Manager";
        /// <summary>
        /// LmType value that IsLoggerAgentNeeded looks for when deciding whether an agent-side
        /// logger is needed.
        /// </summary>
        internal const string UnmanagedType = "Unmanaged";

        /// <summary>
        /// Passes the ID selector to the base repository. The session argument is optional and goes
        /// to the base class unchanged.
        /// </summary>
        public LicenseServerRepository(string custName, ISession session = null) : base(custName, item => item.ID, session)
        {
        }

        /// <summary>
        /// Saves a new server and deletes the configuration request that produced it, both in one
        /// committed transaction, so the request never outlives the server it created. If Validate
        /// fails, nothing is written and only an error is logged.
        /// </summary>
        public void Add(LicenseServer licenseServer, LicenseServerConfigurationRequest configRequest)
        {
            if (Validate(licenseServer))
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // Insert time is stamped in UTC here and overrides any value the caller
                        // set.
                        licenseServer.InsertDateUTC = DateTime.UtcNow;
                        session.Save(licenseServer);

                        // The request is deleted in the same transaction as the save, so a failed
                        // commit keeps both the request and the server unsaved together.
                        session.Delete(configRequest);
                        transaction.Commit();
                    }
                }

                // Runs after the commit and outside that transaction, so the generated server ID
                // is available. If this step throws, the saved server stays in place without its
                // resource.
                ResourceRepository resourceRepository = new ResourceRepository(CustomerName);
                resourceRepository.AddServerResource(licenseServer.ID, licenseServer.Description);
            }
            else
            {
                _logger.Error(string.Format("Did call add. License server format is not valid, license server:{0}", licenseServer.Description));
            }
        }


        /// <summary>
        /// Normalizes every host name in place by trimming it and lowercasing it. GetByServerPort
        /// depends on this, because it lowercases only the searched name. The method returns false
        /// only when normalization throws, for example on a null LMHosts collection or a null
        /// Hostname; hosts already processed stay changed.
        /// </summary>
        private bool Validate(LicenseServer licenseServer)
        {
            bool isValid = false;
            try
            {
                foreach (LMHost host in licenseServer.LMHosts)
                {
                    host.Hostname = host.Hostname.Trim().ToLower();
                }

                isValid = true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error validating license server :{0}", licenseServer.Description), ex);
            }

            return isValid;
        }

        /// <summary>
        /// Variant for a caller-owned session: it neither commits nor normalizes host names, and
        /// the ACL resource is added through the same session, so it commits or rolls back with the
        /// server.
        /// </summary>
        public void Add(LicenseServer licenseServer, ISession session)
        {
            licenseServer.InsertDateUTC = DateTime.UtcNow;
            session.Save(licenseServer);

            ResourceRepository resourceRepository = new ResourceRepository(CustomerName);
            resourceRepository.AddServerResource(licenseServer.ID, licenseServer.Description, session);
        }

        /// <summary>
        /// Only attaches the update to the given session; the change reaches the database when the
        /// caller flushes or commits.
        /// </summary>
        public void Update(LicenseServer licenseServer, ISession session)
        {
            session.Update(licenseServer);
        }

        /// <summary>
        /// Self-contained variant that opens its own session and commits right away.
        /// </summary>
        public void Update(LicenseServer licenseServer)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    Update(licenseServer, session);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes status columns for one server with a raw SQL UPDATE instead of loading the
        /// entity. statusDateUTC is required: its .Value throws InvalidOperationException when it
        /// is null. The three optional arguments add their columns only when they have a value, so
        /// a null leaves the stored column as it is rather than clearing it.
        /// </summary>
        public void UpdateServerStatus(LicenseManagerStatus status, DateTime? statusDateUTC, string statusDescription, int serverID, DateTime? recentSuccessfulQueryDate, char? serverSideSampling, DateTime? licensesValidUntilDate = null)
        {
            PluginLogger.Instance().DebugFormat("Start UpdateServerStatus for serverID:{0}, status:{1},statusDateUTC:{2}", serverID, status, statusDateUTC);
            // The debug lines before and after the lock show how long a caller waited for it.
            lock (_updateServerStatusLockObject)
            {
                PluginLogger.Instance().DebugFormat("Got the Lock in UpdateServerStatus for serverID:{0}, status:{1},statusDateUTC:{2}", serverID, status, statusDateUTC);
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // Status is always written; the optional SET clauses are appended after
                        // it. For example, with only recentSuccessfulQueryDate given, the
                        // statement becomes "... STATUS_DESCRIPTION=:sdesc,
                        // RECENT_SUCC_QUERY_DATE_UTC=:recentSucessfulQueryDate WHERE ID=:id".
                        string sql = "UPDATE " + Tables.JALDEREN_LICENSE_SERVERS + " SET STATUS_CODE=:status, STATUS_DATE_UTC=:date, STATUS_DESCRIPTION=:sdesc";
                        if (serverSideSampling.HasValue)
                        {
                            sql = string.Format("{0}, SERVER_SIDE_SAMPLING=:serverSideSampling", sql);
                        }

                        if (recentSuccessfulQueryDate.HasValue)
                        {
                            sql = string.Format("{0}, RECENT_SUCC_QUERY_DATE_UTC=:recentSucessfulQueryDate", sql);
                        }

                        if (licensesValidUntilDate.HasValue)
                        {
                            sql = string.Format("{0}, LICENSES_VALID_UNTIL=:licensesValidUntilDate", sql);
                        }

                        // WHERE is appended last, after all optional SET clauses, so that every
                        // column assignment comes before it.
                        sql = string.Format("{0} WHERE ID=:id", sql);

                        // The status enum is stored by name through ToString(). Each parameter
                        // name set below must match its placeholder in the SQL exactly, including
                        // the spelling recentSucessfulQueryDate.
                        var query = session.CreateSQLQuery(sql).
                           SetString("status", status.ToString()).
                           SetDateTime("date", statusDateUTC.Value).
                           SetString("sdesc", statusDescription).
                           SetInt32("id", serverID);

                        // Optional parameters are bound under the same HasValue checks that added
                        // their placeholders; binding a name the SQL does not contain, or leaving
                        // a placeholder unbound, would make the query fail.
                        if (serverSideSampling.HasValue)
                        {
                            query.SetCharacter("serverSideSampling", serverSideSampling.Value);
                        }

                        if (recentSuccessfulQueryDate.HasValue)
                        {
                            query.SetDateTime("recentSucessfulQueryDate", recentSuccessfulQueryDate.Value);
                        }

                        if (licensesValidUntilDate.HasValue)
                        {
                            query.SetDateTime("licensesValidUntilDate", licensesValidUntilDate.Value);
                        }

                        // count is only logged; an ID that matches no row gives 0 and raises no
                        // error.
                        int count = query.ExecuteUpdate();
                        PluginLogger.Instance().DebugFormat("Update status updated rowCount:{0}", count);
                        transaction.Commit();
                    }
                }
            }

            PluginLogger.Instance().DebugFormat("End UpdateServerStatus for serverID:{0}, status:{1},statusDateUTC:{2}", serverID, status, statusDateUTC);
        }

        /// <summary>
        /// Soft-deletes a server inside the caller's session. Configuration requests go first, then
        /// ACL resources, then the flag is set through MarkDeleted and saved. Both cleanup steps
        /// log and swallow their errors, so the flag is still set if they fail. An unknown ID does
        /// nothing.
        /// </summary>
        public void MarkDeleted(int licenseServerId, ISession session)
        {
            LicenseServer server = GetById(licenseServerId, session);
            if (server != null)
            {
                RemoveDeletedServerConfigurationRequests(licenseServerId, session);

                // Runs while server.Description still holds its current value, because the
                // resource names are built from it.
                RemoveDeletedServerResources(server, session);

                server.MarkDeleted();
                session.Save(server);
            }
        }

        /// <summary>
        /// Clears pending configuration requests for the server through the caller's session; any
        /// exception is logged and not rethrown, so MarkDeleted carries on.
        /// </summary>
        private void RemoveDeletedServerConfigurationRequests(int licenseServerId, ISession session)
        {
            try
            {
                LicenseServerConfigurationRequestRepository lsRep = new LicenseServerConfigurationRequestRepository(CustomerName);
                lsRep.ClearRequests(session, licenseServerId);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Could not delete configuration request for deleted server id:{0}", licenseServerId), ex);
            }
        }

        /// <summary>
        /// Loads the entity with session.Get in a short-lived session and returns null when the ID
        /// does not exist. The session is closed on return, so lazy collections on the result are
        /// not loaded afterward.
        /// </summary>
        public LicenseServer GetById(int licenseServerID)
        {
            LicenseServer response = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                response = GetById(licenseServerID, session);
            }

            return response;
        }

        /// <summary>
        /// Projects into a new LMHost that holds only ID, Hostname and Port; other members keep
        /// their defaults. Single() throws when no host has the given ID.
        /// </summary>
        public LMHost GetLMHostName(int hostID)
        {
            LMHost response = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    response = session.Query<LMHost>().Where(host => host.ID == hostID)
                    .Select(host => new LMHost { ID = host.ID, Hostname = host.Hostname, Port = host.Port }).Single();
                    // rollbacked
                }

            }

            return response;
        }

        public LMHost GetHostById(int hostID, ISession session)
        {
            return session.Get<LMHost>(hostID);
        }

        /// <summary>
        /// Fills host.FilesForDownload from fRep's lookup; the result is whatever fRep returns for
        /// that host.
        /// </summary>
        internal void GetHostDnldFiles(LMHost host, LmFilesForDownloadRepository fRep)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                host.FilesForDownload = fRep.GetByLmHost(host);
            }
        }

        /// <summary>
        /// Counts servers whose type is not the unmanaged plugin type, optionally only enabled
        /// ones. It returns -1 rather than throwing when the query fails, so callers must treat a
        /// negative count as an error.
        /// </summary>
        public int GetNumOfServers(bool enabledOnly)
        {
            int count = 0;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    var query = session.QueryOver<LicenseServer>().
                        WhereNot(l => l.LmType == LMPluginsManager.LicenseServerTypeUnmanaged.Type);

                    if (enabledOnly)
                    {
                        // QueryOver.Where adds the restriction to the same query object, so the
                        // result does not need to be reassigned.
                        query.Where(x => x.Enabled == (char)SwitchState.ON);
                    }

                    count = query.RowCount();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Can't count the number of license servers ", ex);
                return -1;
            }

            return count;
        }

        /// <summary>
        /// Returns all license servers in the database, regardless of whether these are supported license managers or license managers of which version we do not 
        /// know.
        /// </summary>
        /// <returns></returns>
        public IList<LicenseServer> GetAll()
        {
            // No filter on Enabled or type, so disabled and deleted rows are returned as well.
            IList<LicenseServer> licSrvs = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                licSrvs = session.QueryOver<LicenseServer>().List();
            }

            return licSrvs;

        }


        /// <summary>
        /// Returns enabled servers whose status is DOWN or UNKNOWN. A null or empty name list
        /// applies no name filter; otherwise only servers whose Description is in the list are
        /// kept.
        /// </summary>
        public IList<LicenseServer> CheckNotConnectedServers(List<string> servers)
        {
            IList<LicenseServer> licSrvs = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (var transaction = session.BeginTransaction())
                {
                    var query = session.QueryOver<LicenseServer>()
                        .Where(ls => ls.Enabled == (char)SwitchState.ON)
                        .Where(ls => ls.Status == LicenseManagerStatus.DOWN || ls.Status == LicenseManagerStatus.UNKNOWN);

                    if (servers != null && servers.Count > 0)
                    {
                        query.Where(ls => ls.Description.IsIn(servers));
                    }
                    
                    licSrvs = query.List();
                    // rollbacked
                }
            }
            return licSrvs;
        }


        /// <summary>
        /// Builds the configuration view in one read. Item1 holds non-dirty, non-deleted servers as
        /// LicenseServerBase. Item2 holds pending configuration requests for dirty servers plus
        /// those with no server ID yet, excluding requests whose own Enabled is DELETED. For
        /// example, if servers 4 and 7 exist and 7 is dirty, Item1 holds 4 and Item2 holds the
        /// requests for 7 and any requests for new servers.
        /// </summary>
        public Tuple<IList<LicenseServerBase>, IList<LicenseServerConfigurationRequest>> GetConfigServersBase()
        {
            IList<LicenseServerBase> enabled = new List<LicenseServerBase>();
            IList<LicenseServerConfigurationRequest> pendingRequests = new List<LicenseServerConfigurationRequest>();

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // false selects disabled as well as enabled servers, so that dirty disabled
                    // servers are also replaced by their requests.
                    var enabledAndDisabled = GetConfigServers(false, session);
                    var dirtyServersList = enabledAndDisabled.Where(srv => srv.ConfigurationIsDirty == '1').Select(srv => srv.ID).ToList();
                    enabled = enabledAndDisabled.Where(srv => srv.ConfigurationIsDirty != '1').Select(s => s.ServerBase).ToList();

                    // A null LicenseServerId marks a request for a server that has not been
                    // created yet, so those requests are always fetched.
                    var deletedResult = session.QueryOver<LicenseServerConfigurationRequest>().
                        Where(req => req.LicenseServerId.IsIn(dirtyServersList) || req.LicenseServerId == null).List();

                    if (deletedResult.Count > 0)
                    {
                        // Item2 stays an empty list, not null, when no request matched.
                        pendingRequests = deletedResult.Where(ds => ds.Request.Enabled != (char)SwitchState.DELETED).ToList();
                    }
                    // rollbacked
                }
            }

            return new Tuple<IList<LicenseServerBase>, IList<LicenseServerConfigurationRequest>>(enabled, pendingRequests);
        }

        /// <summary>
        /// Returns enabled servers flagged as having related servers, reduced to ID, type and last
        /// successful query time. On any error it logs and returns null rather than an empty list.
        /// </summary>
        public IList<SlimLicenseServer> GetRelatedServers()
        {
            IList<SlimLicenseServer> slimLicenseServers = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // DB query should actually get only the enabled servers and not return everything
                        slimLicenseServers = session.Query<LicenseServer>()
                            .Where(licenseServer => licenseServer.Enabled == (char)SwitchState.ON && licenseServer.RelatedServersExist == (char)SwitchState.ON)
                            .Select(licenseServer => new SlimLicenseServer()
                            {
                                ID = licenseServer.ID,
                                LmType = licenseServer.LmType,
                                RecentSuccessfulQueryDateUTC = licenseServer.RecentSuccessfulQueryDateUTC
                            }).ToList();
                        // rollbacked
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting related servers", ex);
            }

            return slimLicenseServers;
        }

        /// <summary>
        /// Applies the same filter and projection as GetRelatedServers and also returns null on
        /// error.
        /// </summary>
        public IList<SlimLicenseServer> GetSlimLicenseServers()
        {
            IList<SlimLicenseServer> slimLicenseServers = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // DB query should actually get only the enabled servers and not return everything
                        slimLicenseServers = session.Query<LicenseServer>()
                            .Where(licenseServer => licenseServer.Enabled == (char)SwitchState.ON && licenseServer.RelatedServersExist == (char)SwitchState.ON)
                            .Select(licenseServer => new SlimLicenseServer()
                            {
                                ID = licenseServer.ID,
                                LmType = licenseServer.LmType,
                                RecentSuccessfulQueryDateUTC = licenseServer.RecentSuccessfulQueryDateUTC
                            }).ToList();
                        // rollbacked
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting related servers", ex);
            }

            return slimLicenseServers;
        }

        /// <summary>
        /// Counts App Manager-type servers that are not deleted, whether enabled or disabled;
        /// GetCandidateServers uses this to hide App Manager candidates.
        /// </summary>
        public bool IsAppManagerServerExists()
        {
            int cnt;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                cnt = session.QueryOver<LicenseServer>().Where(l => l.LmType == LicenseServerRepository.AppManagerType && l.Enabled != (char)SwitchState.DELETED).RowCount();
            }
            return cnt > 0;
        }

        /// <summary>
        /// Enabled servers with their Description added to the slim fields; the result is null if
        /// the query throws.
        /// </summary>
        public IList<SlimLicenseServerDescription> GetSlimLicenseServerDescriptionList()
        {
            IList<SlimLicenseServerDescription> slimLicenseDescriptionServers = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // DB query should actually get only the enabled servers and not return everything
                        slimLicenseDescriptionServers = session.Query<LicenseServer>()
                            .Where(licenseServer => licenseServer.Enabled == (char)SwitchState.ON)
                            .Select(licenseServer => new SlimLicenseServerDescription()
                            {
                                ID = licenseServer.ID,
                                LmType = licenseServer.LmType,
                                RecentSuccessfulQueryDateUTC = licenseServer.RecentSuccessfulQueryDateUTC,
                                Description = licenseServer.Description
                            }).ToList();
                        // rollbacked
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting slim license server description list", ex);
            }

            return slimLicenseDescriptionServers;
        }


        /// <summary>
        /// The token-enabled servers of GetTokenServers() without those in deniedServersIds (null
        /// or empty excludes none).
        /// </summary>
        public IList<TokenFlexLicenseServer> GetTokenServers(List<int> deniedServersIds)
        {
            // Blocks the calling thread on the async query. The null-conditional operator returns
            // null when the query result is null instead of throwing.
            return GetTokenServers().GetAwaiter().GetResult()
                ?.Where(server => deniedServersIds.IsNullOrEmpty() || !deniedServersIds.Contains(server.ID))
                .ToList();
        }

        /// <summary>
        /// Loads non-deleted servers that have token support switched on and maps them to
        /// TokenFlexLicenseServer. Enabled and ServerSideSampling become booleans through IsOne().
        /// TimeZone is resolved from the stored ID with FindSystemTimeZoneById, which throws
        /// TimeZoneNotFoundException for an ID the system does not know.
        /// </summary>
        public async Task<IList<TokenFlexLicenseServer>> GetTokenServers()
        {
            IList<TokenFlexLicenseServer> tokenFlexLicenseServers = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (var transaction = session.BeginTransaction())
                {
                    tokenFlexLicenseServers = await session.Query<LicenseServer>()
                        .Where(licenseServer =>  licenseServer.Enabled != (char)SwitchState.DELETED && licenseServer.IsTokenEnabled == (char)SwitchState.ON)
                        .Select(licenseServer => new TokenFlexLicenseServer()
                        {
                            ID = licenseServer.ID,
                            Name = licenseServer.Description,
                            Enabled = licenseServer.Enabled.IsOne(),
                            ServerSideSampling = licenseServer.ServerSideSampling.IsOne(),
                            TimeZone = TimeZoneInfo.FindSystemTimeZoneById(licenseServer.TimeZone),
                            RecentSuccessfulQueryDateUTC = licenseServer.RecentSuccessfulQueryDateUTC
                        }).ToListAsync();
                }
            }

            return tokenFlexLicenseServers;
        }

        /// <summary>
        /// Wraps the private overload in a read transaction that is never committed.
        /// </summary>
        public IList<LicenseServer> GetConfigServers(bool enabledOnly)
        {
            IList<LicenseServer> licSrvs = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (var transaction = session.BeginTransaction())
                {
                    licSrvs = GetConfigServers(enabledOnly, session);
                    // rollbacked
                }

            }
            return licSrvs;
        }


        /// <summary>
        /// enabledOnly true keeps only ON servers; false keeps every server that is not deleted.
        /// Rows are sorted by the Enabled character descending, then by Description ascending.
        /// </summary>
        private IList<LicenseServer> GetConfigServers(bool enabledOnly, ISession session)
        {
            var query = session.QueryOver<LicenseServer>();
            if (enabledOnly)
            {
                query.Where(l => l.Enabled == (char)SwitchState.ON);
            }
            else
            {
                query.Where(l => l.Enabled != (char)SwitchState.DELETED);
            }

            return query
                .OrderBy(l => l.Enabled).Desc
                .OrderBy(l => l.Description).Asc
                .List();
        }

        /// <summary>
        /// Returns all license servers which are unmanaged (managed by BravaTia's license client).
        /// </summary>
        /// <returns></returns>
        public IList<LicenseServer> GetUnmanagedEnabledServers()
        {
            IList<LicenseServer> licSrv = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                licSrv = session.QueryOver<LicenseServer>()
                    .Where(x => x.LmType == LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                    .Where(l => l.Enabled != (char)SwitchState.DELETED)
                    .List();
            }

            return licSrv;
        }

        /// <summary>
        /// Switches to a single-server setup. Every server other than the given one that is not
        /// marked '2' (deleted in this file's SQL) gets ENABLED '0', and the kept server has
        /// server-side sampling turned on if it was not already. A null argument does nothing.
        /// </summary>
        public void MoveToLightConfiguration(LicenseServer singleServerAllowed)
        {
            if (singleServerAllowed != null)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // Raw SQL bypasses entities, so LicenseServer objects already loaded
                        // elsewhere do not see the new ENABLED value.
                        string sql = "UPDATE " + Tables.JALDEREN_LICENSE_SERVERS + " SET ENABLED = '0' WHERE ENABLED <> '2' AND ID <> :id";
                        var count = session.CreateSQLQuery(sql).SetInt32("id", singleServerAllowed.ID).ExecuteUpdate();

                        // The check reads the passed-in object, not the database, so a stale
                        // ServerSideSampling value on it decides whether the update runs.
                        if (singleServerAllowed.ServerSideSampling != (char)SwitchState.ON)
                        {
                            LicenseServer server = GetById(singleServerAllowed.ID);
                            server.ServerSideSampling = (char)SwitchState.ON;

                            Update(server);
                        }

                        transaction.Commit();
                    }
                }
            }

        }

        /// <summary>
        /// Makes hostID the only master host of serverID. All hosts are cleared first, then one is
        /// set, inside one transaction. If hostID does not belong to serverID, the second UPDATE
        /// matches nothing and the server ends up with no master.
        /// </summary>
        public void UpdateMasterHost(int serverID, int hostID)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    string sql = "UPDATE " + Tables.JALDEREN_LM_HOSTS + " SET IS_MASTER = '0' WHERE SERVER_ID = :serverid";
                    session.CreateSQLQuery(sql).SetInt32("serverid", serverID).ExecuteUpdate();

                    sql = "UPDATE " + Tables.JALDEREN_LM_HOSTS + " SET IS_MASTER = '1' WHERE SERVER_ID = :serverid AND ID = :hostid";
                    session.CreateSQLQuery(sql).SetInt32("serverid", serverID).SetInt32("hostid", hostID).ExecuteUpdate();

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns non-deleted servers ordered by Description, without those in deniedServersIds.
        /// brokerSamplingOnly further keeps only servers that a broker samples: not unmanaged, not
        /// App Manager, and with server-side sampling OFF.
        /// </summary>
        public IList<LicenseServer> GetByParams(List<int> deniedServersIds, bool brokerSamplingOnly = false)
        {
            IList<LicenseServer> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var query = session.QueryOver<LicenseServer>();

                query.Where(l => l.Enabled != (char)SwitchState.DELETED);
                if (deniedServersIds != null && deniedServersIds.Count > 0)
                {
                    // Skipped for a null or empty list, because an empty IN list would produce
                    // invalid SQL.
                    query.AndRestrictionOn(l => l.ID).Not.IsIn(deniedServersIds);
                }

                if (brokerSamplingOnly)
                {
                    query.Where(l => l.LmType != LMPluginsManager.LicenseServerTypeUnmanaged.Type && l.LmType != LMPluginsManager.LicenseServerTypeAppManager);
                    query.Where(l => l.ServerSideSampling == (char)SwitchState.OFF);
                }

                result = query.OrderBy(l => l.Description).Asc.List();
            }

            return result;
        }


        /// <summary>
        /// Finds the host of an enabled server by name and port. A null or empty name returns null
        /// without querying. The name is lowercased to match stored names, which Validate stores
        /// lowercased. SingleOrDefault throws if more than one enabled host matches.
        /// </summary>
        public LMHost GetByServerPort(string serverName, int port)
        {
            LMHost host = null;
            if (serverName != null && !serverName.Equals(""))
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    host = session.QueryOver<LMHost>()
                        .Where(h => h.Hostname == serverName.ToLower())
                        .And(h => h.Port == port)
                        .JoinQueryOver<LicenseServer>(h => h.LicServer)
                        .Where(ls => ls.Enabled == (char)SwitchState.ON)
                        .SingleOrDefault();
                }
            }
            return host;
        }

        /// <summary>
        /// Replaces each given server's LMHosts with a fresh list loaded by server ID; it issues
        /// one query per server and returns nothing, since the results are written into the passed
        /// objects.
        /// </summary>
        public void GetAllServersPorts(IList<LicenseServer> SerList)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (var transaction = session.BeginTransaction())
                {
                    foreach (LicenseServer ser in SerList)
                    {
                        ser.LMHosts = session.QueryOver<LMHost>()
                            .Where(h => h.LicServer.ID == ser.ID).List();
                    }
                    // rollbacked
                }

            }
        }

        /// <summary>
        /// Case-insensitive match on the whole Description, including disabled and deleted servers.
        /// SingleOrDefault throws if two rows match, for example a deleted and a live server with
        /// the same name.
        /// </summary>
        public LicenseServer GetByServerDescription(string serverDesc)
        {
            LicenseServer server = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                server = session.QueryOver<LicenseServer>().Where(l => l.Description.IsInsensitiveLike(serverDesc)).SingleOrDefault();
            }

            return server;
        }

        /// <summary>
        /// Removes the two ACL resources named after the server, "server_" plus Description and
        /// "admin_server_" plus Description (Description "Main" gives "server_Main" and
        /// "admin_server_Main"). Links from entities to those resources are deleted first, then the
        /// resources themselves. If the first delete fails, the method logs and returns before the
        /// second.
        /// </summary>
        internal void RemoveDeletedServerResources(LicenseServer server, ISession session)
        {
            string deleteResSql = @"Delete from " + Tables.ACL_ENTITIES_TO_RESOURCES + @"
                                             where RESOURCE_ID in 
                                             (
                                                Select ID from " + Tables.ACL_RESOURCES + @" Where NAME in 
                                                (:serverResource, :adminServerResource)
                                             )";
            try
            {
                session.CreateSQLQuery(deleteResSql)
                    .SetString("serverResource", "server_" + server.Description)
                    .SetString("adminServerResource", "admin_server_" + server.Description)
                    .ExecuteUpdate();
            }
            catch (Exception ex)
            {
                _logger.Error("Error in LicenseServerRepository->RemoveDeletedServerResources()", ex);
                return;
            }

            deleteResSql = @"Delete from " + Tables.ACL_RESOURCES + @" Where NAME in
                                            (:serverResource, :adminServerResource)";
            try
            {
                session.CreateSQLQuery(deleteResSql)
                    .SetString("serverResource", "server_" + server.Description)
                    .SetString("adminServerResource", "admin_server_" + server.Description)
                    .ExecuteUpdate();
                _logger.Info(string.Format("Server {0} resources deleted successfully", server.Description));
            }
            catch (Exception ex)
            {
                _logger.Error("Error in LicenseServerRepository->RemoveDeletedServerResources()", ex);
            }

        }

        /// <summary>
        /// One query serves two answers. First it counts enabled servers whose full-log window is
        /// still open, which sets isServerLoggerNeeded. Then it adds the sampling-OFF restriction
        /// to the same query and counts again for the return value. The first count must run before
        /// that Where, because Where changes q in place.
        /// </summary>
        internal bool IsLoggerBrokerNeeded(out bool isServerLoggerNeeded)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var q = session.QueryOver<LicenseServer>().Where(l => l.MaxFullLogTime > DateTime.UtcNow && l.Enabled == (char)SwitchState.ON);
                isServerLoggerNeeded = q.RowCount() > 0;

                return q.Where(l => l.ServerSideSampling == (char)SwitchState.OFF).RowCount() > 0;
            }
        }

        /// <summary>
        /// Same two-step count as IsLoggerBrokerNeeded, but the second restriction keeps only
        /// servers whose LmType is UnmanagedType.
        /// </summary>
        internal bool IsLoggerAgentNeeded(out bool isServerLoggerNeeded)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var q = session.QueryOver<LicenseServer>().Where(l => l.MaxFullLogTime > DateTime.UtcNow && l.Enabled == (char)SwitchState.ON);
                isServerLoggerNeeded = q.RowCount() > 0;
                return q.Where(l => l.LmType == UnmanagedType).RowCount() > 0;
            }
        }

        /// <summary>
        /// True when at least one enabled server has MaxFullLogTime later than the current UTC
        /// time.
        /// </summary>
        internal bool IsLoggerServerNeeded()
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                return session.QueryOver<LicenseServer>().Where(l => l.MaxFullLogTime > DateTime.UtcNow && l.Enabled == (char)SwitchState.ON).RowCount() > 0;
            }
        }

        /// <summary>
        /// Largest SampleRate among enabled servers; the starting value of 1 is replaced by
        /// whatever SingleOrDefault&lt;int&gt; returns.
        /// </summary>
        public int GetMaxSampleInterval()
        {
            int maxSampleRate = 1;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                maxSampleRate = session.QueryOver<LicenseServer>().SelectList(l => l.SelectMax(ll => ll.SampleRate)).
                    Where(l => l.Enabled == (char)SwitchState.ON).SingleOrDefault<int>();
            }

            return maxSampleRate;
        }

        /// <summary>
        /// Picks the SQL Server dialect pieces in GetLicenseServersStatistics, namely the BIGINT
        /// cast and the NOLOCK hint, by the configured DBType string.
        /// </summary>
        private static bool IsMsSql
        {
            get
            {
                return SessionProducer.Instance.DBType == "SQLEXPRESS" || SessionProducer.Instance.DBType == "SqlServer_WinAuth" || SessionProducer.Instance.DBType == "SqlServer_SQLServerAuth";
            }
        }

        /// <summary>
        /// Selects the MySQL isolation-level statements that wrap the statistics query.
        /// </summary>
        private static bool IsMySql
        {
            get
            {
                return SessionProducer.Instance.DBType == "MySql";
            }
        }

        /// <summary>
        /// Runs in the caller's session without opening a transaction. Step one is one SQL row per
        /// server with usage totals. Step two loads the hosts of those servers and derives
        /// LmUptime, the administration and file-fetch flags, and may lower the server status to
        /// PARTIAL. Step three sets IsUnlimited and LMHandlerState. Enabled servers are always
        /// included; the two flags add disabled ('0') and deleted ('2') servers.
        /// </summary>
        public IList<LicenseServerStatistics> GetLicenseServersStatistics(ISession session, List<int> deniedServersIds, bool includeDisabled=false,bool includeDeleted=false)
        {
            IList<LicenseServerStatistics> licenseServers;
            
            //First we want to get various info about the license server and the number of usages for this server
            StringBuilder sql = new StringBuilder();
            if (IsMySql)
            {
                // On MySQL the query reads uncommitted rows so it does not wait on active writers;
                // the isolation level is set back at the end of the same batch.
                sql.Append(" SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; ");
            }
            sql.Append(" SELECT F.ServerID ServerID,F.EnableStatus Enable, F.ServerTimeZone TimeZone, F.ServerHasLicenseFile HasLicenseFileRaw, F.ServerDescription ServerDescription, ");
            sql.Append(" F.LicenseType LicenseType, F.ServerStat ServerStat, F.ServerStatusDesc ServerStatusDesc, F.ServerStatusDateUTC ServerStatusDateUTC, F.ServerLM ServerLM, ");
            sql.AppendLine(" F.TotalUsed TotalUsed, F.TotalBorrowed TotalBorrowed, F.TotalQuantity TotalQuantity, F.ConfigurationIsDirty ConfigurationIsDirty, ");
            sql.AppendLine(" F.RelatedServersExist RelatedServersExistRaw, F.IsTokenEnabled IsTokenEnabledRaw, F.RecentSuccessfulQueryDateUTC RecentSuccessfulQueryDateUTC, F.ServerSideSampling ServerSideSampling ");
            sql.AppendLine(" FROM ");
            // The inner query groups only by A.ID, so every server column is wrapped in MAX. Each
            // group has one server row, so MAX returns that row's value.
            sql.AppendLine(" (SELECT A.ID ServerID, MAX(A.ENABLED) EnableStatus, MAX(A.TIME_ZONE) ServerTimeZone, MAX(A.HAS_LICENSE_FILE) ServerHasLicenseFile, MAX(A.LICENSE_MANAGER) LicenseType, ");
            sql.AppendLine(" MAX(A.DESCRIPTION) ServerDescription, MAX(A.STATUS_CODE) ServerStat, MAX(A.STATUS_DESCRIPTION) ServerStatusDesc, MAX(A.STATUS_DATE_UTC) ServerStatusDateUTC, MAX(A.RECENT_SUCC_QUERY_DATE_UTC) RecentSuccessfulQueryDateUTC, MAX(A.SERVER_SIDE_SAMPLING) ServerSideSampling, ");
            sql.AppendLine(" MAX(A.LICENSE_MANAGER) ServerLM, SUM(C.NUM_OF_LICENSES) TotalUsed, SUM(C.BORROWED) TotalBorrowed, MAX(A.CONFIGURATION_IS_DIRTY) ConfigurationIsDirty,  MAX(A.RELATED_SERVERS_EXIST) RelatedServersExist, MAX(A.IS_TOKEN_ENABLED) IsTokenEnabled,");
            // On SQL Server, QUANTITY is cast to BIGINT before summing so the total cannot
            // overflow a 32-bit int; the scalar is read as Int64 to match.
            sql.AppendLine((IsMsSql) ? " SUM(CAST(QUANTITY AS BIGINT)) TotalQuantity " : " SUM(QUANTITY) TotalQuantity ");

            //group used licenses by license, giving us the total number of given licenses in each license - which will help us calculate the number used from it AND better performance
            string firstSubquery = @" (select u.LICENSE_ID, COALESCE(SUM(u.NUM_OF_LICENSES), 0) NUM_OF_LICENSES, COALESCE(SUM(u.NUM_OF_LICENSES * u.BORROWED),0) BORROWED from " + Tables.JALDEREN_USED_LICENSES_HS +
           @" u " + (IsMsSql ? " WITH (NOLOCK) " : "") + @"where u.END_TIME_CANDIDATE is null and u.END_TIME_UTC is null group by u.LICENSE_ID) ";
            // Only inventory rows with no DATE_TO_UTC, meaning current licenses, are joined to
            // each server; it is a LEFT JOIN, so a server with no licenses still produces a row.
            sql.AppendLine(" FROM (" + Tables.JALDEREN_LICENSE_SERVERS + " A LEFT JOIN " + Tables.JALDEREN_LICENSE_INVENTORY + " B ON B.LICENSE_SERVER_ID = A.ID AND B.DATE_TO_UTC IS NULL) ");
            sql.AppendLine(" LEFT JOIN " + firstSubquery + " C ON B.ID = C.LICENSE_ID ");
            // A null B.PACKAGE_ID and a null SHOW_IN_STATISTICS both pass, so servers without any
            // inventory row survive this WHERE. Package rows and rows with SHOW_IN_STATISTICS
            // other than 'T' are left out of the totals.
            sql.AppendLine(" WHERE (B.PACKAGE_ID IS NULL OR B.PACKAGE_ID=0) AND (B.SHOW_IN_STATISTICS='T' OR B.SHOW_IN_STATISTICS IS NULL) ");
            sql.Append("AND (A.ENABLED = '1'"); //only show enabled servers
            if (includeDisabled)
            {
                sql.Append(" OR A.ENABLED = '0'"); // include disabled servers
            }
            if (includeDeleted)
            {
                sql.Append(" OR A.ENABLED = '2'"); // include deleted servers
            }

            sql.AppendLine(")");
            // The placeholder is added only for a non-empty list, and the parameter list is bound
            // under the same check, so the two always agree.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                sql.Append(@" AND NOT(A.ID IN (:servers)) ");
            }
            sql.AppendLine(" GROUP BY A.ID) F ");

            StringBuilder sql2 = new StringBuilder();

            //Then we will want to get the host data for all the servers defined...
            sql2.Append(@" SELECT A.ID HostID, A.SERVER_ID ServerID, A.HOSTNAME HostName, A.PORT Port, B.STATUS PortStatus, B.VENDORS_STATUS_MESSAGE  VendorStatusMessage, B.SEND_TIME_UTC PortStatusSendTime, B.OFFLINE_HANDLED_TIME_UTC PortOfflineHandledTimeUTC, B.SAMPLE_INTERVAL BrokerPortStatusSamplingTime , B.LATEST_START_TIME LatestStartTime ");
            sql2.Append(@" , C.LOCAL_TIME HostLocalTime, C.TIME_ZONE HostTimeZone, C.INSTALLATION_PATH BrokerInstallPath, C.BROKER_VERSION BrokerVersion, C.JAVA_VERSION JavaVersion, C.LATEST_STATUS_DATETIME LatestBrokerKeepAliveDate , C.BROKER_STATE BrokerState ");

            sql2.AppendLine(" FROM " + Tables.JALDEREN_LM_HOSTS + @" A LEFT JOIN " + Tables.BROKER_LM_PORT_STATUS + @" B ON B.HOST_ID=A.ID ");
            // Broker data is joined by host name, not by ID, so each broker whose HOSTNAME matches
            // the host's adds its own copy of that host row.
            sql2.AppendLine(@" LEFT JOIN " + Tables.JALDEREN_BROKERS + @" C ON A.HOSTNAME = C.HOSTNAME ");
            sql2.AppendLine(@" WHERE A.SERVER_ID IN (:serverids) ");

            if (IsMySql)
            {
                sql.Append(" ;SET TRANSACTION ISOLATION LEVEL REPEATABLE READ ");
            }

            // Each AddScalar maps a SQL alias to a type so AliasToBeanResultTransformer can set
            // the matching property on LicenseServerStatistics. A missing alias would leave its
            // property unset.
            var query = session.CreateSQLQuery(sql.ToString());
            query.AddScalar("ServerID", NHibernate.NHibernateUtil.Int32);
            query.AddScalar("LicenseType", NHibernate.NHibernateUtil.String);
            query.AddScalar("ServerDescription", NHibernate.NHibernateUtil.String);
            query.AddScalar("ServerStat", NHibernate.NHibernateUtil.String);
            query.AddScalar("ServerStatusDesc", NHibernate.NHibernateUtil.String);
            query.AddScalar("ServerStatusDateUTC", NHibernate.NHibernateUtil.DbTimestamp);
            query.AddScalar("ServerLM", NHibernate.NHibernateUtil.String);
            query.AddScalar("TimeZone", NHibernate.NHibernateUtil.String);
            query.AddScalar("TotalUsed", NHibernate.NHibernateUtil.Int32);
            query.AddScalar("HasLicenseFileRaw", NHibernate.NHibernateUtil.Character);
            query.AddScalar("Enable", NHibernate.NHibernateUtil.Character);
            query.AddScalar("TotalBorrowed", NHibernate.NHibernateUtil.Int32);
            query.AddScalar("TotalQuantity", NHibernate.NHibernateUtil.Int64);
            query.AddScalar("ConfigurationIsDirty", NHibernate.NHibernateUtil.Character);
            query.AddScalar("RecentSuccessfulQueryDateUTC", NHibernate.NHibernateUtil.DbTimestamp);
            query.AddScalar("RelatedServersExistRaw", NHibernate.NHibernateUtil.Character);
            query.AddScalar("IsTokenEnabledRaw", NHibernate.NHibernateUtil.Character);
            query.AddScalar("ServerSideSampling", NHibernate.NHibernateUtil.Character);

            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                query.SetParameterList("servers", deniedServersIds);
            }

            query.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(LicenseServerStatistics)));

            licenseServers = query.List<LicenseServerStatistics>();

            // With no servers the host query is skipped entirely; its IN (:serverids) list must
            // not be empty.
            if (licenseServers != null && licenseServers.Count > 0)
            {
                List<int> serversIds = new List<int>();

                foreach (LicenseServerStatistics item in licenseServers)
                {
                    serversIds.Add(item.ServerID);
                }

                var hostQ = session.CreateSQLQuery(sql2.ToString());

                hostQ.AddScalar("HostID", NHibernate.NHibernateUtil.Int32);
                hostQ.AddScalar("ServerID", NHibernate.NHibernateUtil.Int32);
                hostQ.AddScalar("HostName", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("Port", NHibernate.NHibernateUtil.Int32);
                hostQ.AddScalar("PortStatus", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("VendorStatusMessage", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("PortStatusSendTime", NHibernate.NHibernateUtil.DateTime);
                hostQ.AddScalar("PortOfflineHandledTimeUTC", NHibernate.NHibernateUtil.DateTime);
                hostQ.AddScalar("BrokerPortStatusSamplingTime", NHibernate.NHibernateUtil.Int32);
                hostQ.AddScalar("LatestStartTime", NHibernate.NHibernateUtil.DateTime);
                hostQ.SetParameterList("serverids", serversIds);

                hostQ.AddScalar("HostLocalTime", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("HostTimeZone", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("BrokerInstallPath", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("BrokerVersion", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("JavaVersion", NHibernate.NHibernateUtil.String);
                hostQ.AddScalar("LatestBrokerKeepAliveDate", NHibernate.NHibernateUtil.DateTime);
                hostQ.AddScalar("BrokerState", NHibernate.NHibernateUtil.String);

                hostQ.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(LicenseServerHostDetails)));

                var hosts = hostQ.List<LicenseServerHostDetails>();

                // For each host the if/else chain below sets one LmUptime label. Checks run in
                // this order: remote sampling, no broker data, broker time error, late keep-alive,
                // missing port status, stale port status, port status values, then uptime.
                foreach (var host in hosts)
                {
                    // The host's ServerID came from licenseServers, so Single finds exactly one
                    // server. Remote-sampled hosts have their broker local time cleared so later
                    // checks treat them as having no broker data.
                    if (licenseServers.Single(s => s.ServerID == host.ServerID).ServerSideSampling is '1')
                    {
                        host.LmUptime = "REMOTE SAMPLING";
                        host.HostLocalTime = null;
                    }
                    //In this case we know the data is totally missing (no broker has connected for example)
                    else if (host.HostLocalTime == null)
                    {
                        host.LmUptime = "NO BROKER";
                    }
                    //Check if the host is up and we have a broker that is working OK
                    else if (host.LatestBrokerKeepAliveDate != null)
                    {
                        // When LatestBrokerKeepAliveDate is set but BrokerState is neither
                        // TIME_ERROR nor OK, no branch sets LmUptime.
                        if (host.BrokerState == BrokerState.TIME_ERROR.ToString())
                        {
                            host.LmUptime = "TIME DIFF ERROR";
                        }
                        else if (host.BrokerState == BrokerState.OK.ToString())
                        {
                            //Check if the broker is late
                            double multiplier = 1;
                            // A keep-alive older than 2 minutes counts as late. If offline
                            // handling has not run yet, or ran within the last 2 minutes, the host
                            // shows BROKER SYNC; otherwise BROKER DOWN.
                            if ((DateTime.UtcNow).Subtract((DateTime)host.LatestBrokerKeepAliveDate).TotalMinutes > 2d * multiplier) //last keep alive was received more than 2 minutes ago
                            {
                                if (host.PortOfflineHandledTimeUTC == null || (DateTime.UtcNow).Subtract((DateTime)host.PortOfflineHandledTimeUTC).TotalMinutes <= 2)
                                {
                                    host.LmUptime = "BROKER SYNC";
                                }
                                else
                                {
                                    host.LmUptime = "BROKER DOWN";
                                }
                            }
                            //Broker is abvailable, but is there a status for the port?  If no
                            else if (host.PortStatusSendTime == null)
                            {
                                host.LmUptime = "NOT CONFIGURED";
                            }
                            //Broker is abvailable and we received a port status...
                            else
                            {
                                //Check if the port status is too old
                                if ((DateTime.UtcNow).Subtract((DateTime)host.PortStatusSendTime).TotalMinutes > 10d * host.BrokerPortStatusSamplingTime / 60d)
                                {
                                    if (host.PortOfflineHandledTimeUTC == null || (DateTime.UtcNow).Subtract((DateTime)host.PortOfflineHandledTimeUTC).TotalMinutes <= 2)
                                    {
                                        host.LmUptime = "BROKER SYNC";
                                    }
                                    else
                                    {
                                        host.LmUptime = "UNKNOWN";
                                    }
                                }
                                //Otherwise the only thing that might be left is if the lmstat is down on one of the license servers - and this is the location to check if we received a down status for the port....
                                else if (host.PortStatus == "DOWN")
                                {
                                    host.LmUptime = "LM DOWN";
                                }
                                else if (host.PortStatus == "UNKNOWN")
                                {
                                    host.LmUptime = "UNKNOWN";
                                }
                                else if (host.PortStatus == LicenseManagerStatus.DATA_ERROR.Description())
                                {
                                    host.LmUptime = "DATA ERROR";
                                }
                                //We know it is up... but what is the uptime??  So lets do the up time calculation
                                else if (host.LatestStartTime != null)
                                {
                                    // A start time slightly ahead of server time is tolerated.
                                    // Less than 60 seconds ahead shows one minute of uptime, less
                                    // than 300 seconds shows initializing, and anything more is a
                                    // TIME DIFF ERROR. Otherwise, a start 1 day 3 hours 15 minutes
                                    // ago yields "UP 1 days, 3 hours, 15 minutes".
                                    TimeSpan UpDuration = DateTime.UtcNow - (DateTime)host.LatestStartTime;
                                    //Accept a little negative time before saying something is wrong
                                    if (UpDuration.TotalSeconds < 0)
                                    {
                                        if (UpDuration.TotalSeconds > -60)
                                        {
                                            host.LmUptime = string.Format("UP {0} days, {1} hours, {2} minutes", 0, 0, 1);
                                        }
                                        else if (UpDuration.TotalSeconds > -300)
                                        {
                                            host.LmUptime = "UP (initializing...) ";
                                        }
                                        else
                                        {
                                            host.LmUptime = "TIME DIFF ERROR";
                                        }
                                    }
                                    else
                                    {
                                        host.LmUptime = string.Format("UP {0} days, {1} hours, {2} minutes", Math.Floor(UpDuration.TotalDays), UpDuration.Hours, UpDuration.Minutes);
                                    }
                                }
                                else
                                {
                                    host.LmUptime = "missing uptime information...";
                                }
                            }
                        }
                    }

                    //Check if it allows administration
                    host.EnableAdministration = host.LmUptime != "NO BROKER" && host.LmUptime != "REMOTE SAMPLING";
                    // Commands configured for this host's port are copied from the customer's
                    // broker handler for the host name; a null map or a port that is not in it
                    // leaves ConfiguredCommands unset.
                    var commands = CustomerMapper.Map[CustomerName].BrokersMgr.GetBrokerHandler(host.HostName).PortsConfigurationCommands;
                    if (commands is object && commands.ContainsKey(host.Port))
                    {
                        host.ConfiguredCommands = commands[host.Port];
                    }
                    // File fetch needs broker local time, broker state and an uptime label all
                    // present, the broker state OK, and an uptime that is not NO BROKER, BROKER
                    // DOWN or NOT CONFIGURED.
                    host.EnableFileFetch = false;
                    if (!(host.HostLocalTime is null || host.BrokerState is null || host.LmUptime is null))
                    {
                        host.EnableFileFetch = host.BrokerState.Equals(BrokerState.OK.ToString()) && (!host.LmUptime.Equals("NO BROKER") && !host.LmUptime.Equals("BROKER DOWN") && !host.LmUptime.Equals("NOT CONFIGURED"));
                    }

                    //Iterate all servers in order to find if our host belongs to this server and if so, to add it
                    foreach (LicenseServerStatistics item in licenseServers)
                    {
                        if (item.ServerID == host.ServerID)
                        {
                            //Instantiate a host list if it is missing so we could save this new 'host' into this server
                            if (item.Hosts is null)
                            {
                                item.Hosts = new List<LicenseServerHostDetails>();
                            }

                            //Add the information if the host allows management AND that the license manager supports administration
                            bool allowsAdministration = LMPluginsManager.LicenseManagersTypes[item.LicenseType].SupportsAdministration;
                            // A host stays administrable only if its own checks passed and the
                            // server's license manager type supports administration.
                            host.EnableAdministration &= allowsAdministration;


                            item.Hosts.Add(host);

                            //Update the status and the status description to the host if we detected a problem in connectivity..
                            //If we have already determined the server is down don't do any changes to status or status description
                            if (item.ServerStatus != LicenseManagerStatus.DOWN && (host.LmUptime == "TIME DIFF ERROR" || host.LmUptime == "BROKER DOWN" || host.LmUptime == "LM DOWN"))
                            {
                                item.ServerStatus = LicenseManagerStatus.PARTIAL;
                                if (host.LmUptime == "TIME DIFF ERROR")
                                {
                                    item.ServerStatusDesc = string.Format("Time set in the BravaTia Server and time received by Broker on host {0} and port {1} are not synchronized.", host.HostName, host.Port);
                                }
                                else if (host.LmUptime == "BROKER DOWN")
                                {
                                    item.ServerStatusDesc = string.Format("Broker is installed on host {0} and port {1} but does not send information to the BravaTia Server.", host.HostName, host.Port);
                                }
                                else if (host.LmUptime == "LM DOWN")
                                {
                                    item.ServerStatusDesc = string.Format("The license manager on host {0} and port {1} is not working properly.", host.HostName, host.Port);
                                }

                                _logger.Info(string.Format("Server {0}/ID={1} status set to PARTIAL because host's LmUptime='{2}'", item.ServerDescription, item.ServerID, host.LmUptime));
                            }

                            //We found the license server this host belongs to i.e. done here
                            break;
                        }
                    }
                }
            }

            // Runs even when licenseServers is empty; the loop then does nothing.
            LicenseRepository licenseRep = new LicenseRepository(CustomerName);
            var unlimitedLicenses = licenseRep.GetUnLimitedLicenseIDs().ToList();
            var isTokFlexLicensed = BravaTiaLicensingManager.Instance(CustomerName).IsTokenFlexLicensed;
            foreach (var item in licenseServers)
            {
                // IsUnlimited is set when the server ID appears in the list returned by
                // GetUnLimitedLicenseIDs, or when TokenFlex is licensed and the server is
                // token-enabled. The loop never sets it back to false.
                if (unlimitedLicenses.Contains(item.ServerID) || (isTokFlexLicensed && item.IsTokenEnabled))
                {
                    item.IsUnlimited = true;
                }
                var lmHandler = CustomerMapper.Map[CustomerName].LmsSupervisor.GetLMHandlerByLicenseServerID(item.ServerID);
                // State of the live LM handler for this server from the customer's supervisor, or
                // null when no handler exists for it.
                item.LMHandlerState = lmHandler != null ? lmHandler.State.ToString() : null;
            }
            return licenseServers;
        }

        /// <summary>
        /// Hosts of enabled servers whose name matches the argument case-insensitively. A null or
        /// empty name returns null, not an empty list.
        /// </summary>
        internal IList<LMHost> GetHostsByHostname(string host)
        {
            LMHost lmHostAlias = null;
            LicenseServer licSrvAlias = null;

            IList<LMHost> hosts = null;
            if (host != null && !host.Equals(""))
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    hosts = session.QueryOver<LMHost>(() => lmHostAlias)
                                          .JoinAlias(() => lmHostAlias.LicServer, () => licSrvAlias)
                                          .Where(() => licSrvAlias.Enabled == (char)SwitchState.ON)
                                          .WhereRestrictionOn(() => lmHostAlias.Hostname).IsInsensitiveLike(host).List();
                }
            }
            return hosts;
        }

        /// <summary>
        /// Distinct host names of non-deleted servers that are not unmanaged, optionally only
        /// enabled ones and leaving out denied server IDs. A host name shared by several servers
        /// appears once.
        /// </summary>
        internal IList<string> GetHostNames(bool enabledOnly = false, List<int> denSrvsIds=null)
        {
            LMHost lmHostAlias = null;
            LicenseServer licSrvAlias = null;

            IList<string> hosts = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                //not including unmanaged servers.
                var qu = session.QueryOver<LMHost>(() => lmHostAlias)
                                .JoinAlias(() => lmHostAlias.LicServer, () => licSrvAlias)
                                .Where(() => licSrvAlias.LmType != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                                .Where(() => licSrvAlias.Enabled != (char)SwitchState.DELETED);

                if (denSrvsIds!=null && denSrvsIds.Count > 0)
                {
                    qu.WhereNot(()=>licSrvAlias.ID.IsIn(denSrvsIds));
                }
                
                if (enabledOnly)
                {
                    qu.Where(() => licSrvAlias.Enabled == (char)SwitchState.ON);
                }

                hosts = qu.Select(Projections.Distinct(Projections.Property(() => lmHostAlias.Hostname))).List<string>();
            }

            return hosts;

        }

        
        /// <summary>
        /// Parses serverInfo with the ARCGIS vendor extension into requested hosts, then matches
        /// them against host/port entries of enabled servers that hold current ARCGIS licenses. It
        /// returns the distinct descriptions of the servers that matched. The parse runs outside
        /// the try, so its exceptions reach the caller; query errors are logged and return the
        /// empty list.
        /// </summary>
        internal IList<string> GetMatchedArcGisLicenseManagers(string serverInfo,List<int> deniedServersIds)
        {

            IList<string> matchedArcGisLicenseManagers = new List<string>();
            IList<BravaTia.Shared.VO.LicenseManager> arcGisLicenseManagers = new List<BravaTia.Shared.VO.LicenseManager>();
            var extension = VendorExtensionManager.Instance.GetVendorExtension("ARCGIS");
            LicenseManagerInfo info = new LicenseManagerInfo();
            info.Info = serverInfo;
            
            arcGisLicenseManagers = extension.ParseLicenseManagerInfo(info);

            try
            {
                
                    LicenseServer licSrvAlias = null;
                    License licenseAlias = null;
                    using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                    {
                        var licensesQuery = session.QueryOver<License>(() => licenseAlias)
                                      .JoinAlias(() => licenseAlias.ParentServer, () => licSrvAlias)
                                      .Where(() => licSrvAlias.Enabled == (char)SwitchState.ON)
                                      .Where(() => licenseAlias.Vendor == "ARCGIS")
                                      .Where(() => licenseAlias.DateToUTC == (DateTime?)null);

                        if (deniedServersIds != null && deniedServersIds.Count > 0)
                        {
                            licensesQuery.WhereRestrictionOn(l => licSrvAlias.ID).Not.IsIn(deniedServersIds);
                        }

                        // Licenses are reduced to their distinct parent servers, then expanded
                        // into one LicenseManager entry per host. Each entry carries the server
                        // Description so a match can be traced back to it.
                        IList<BravaTia.Shared.VO.LicenseManager> currentlyRegisteredLicenseManagers = licensesQuery.List().Select(lic => lic.ParentServer).Distinct().ToList()
                        .SelectMany(lic => lic.LMHosts, (lic, h) => new BravaTia.Shared.VO.LicenseManager() { Host = h.Hostname, Port = h.Port.ToString(), ParentLicMgrDescription = lic.Description }).ToList();
                        
                        IList<BravaTia.Shared.VO.LicenseManager> matchedPropotionalLicenseManagers = new List<BravaTia.Shared.VO.LicenseManager>();

                        // For each requested host, the first registered entry that matches in
                        // either direction is taken and the inner loop stops, so a requested host
                        // adds at most one entry.
                        foreach (BravaTia.Shared.VO.LicenseManager requestedHost in arcGisLicenseManagers)
                        {
                            foreach (BravaTia.Shared.VO.LicenseManager host in currentlyRegisteredLicenseManagers)
                            {
                                if (host.Match(requestedHost))
                                {
                                    matchedPropotionalLicenseManagers.Add(host);
                                    _logger.DebugFormat("found match LicenseManager:{0} for requested host:{1} ",host.ParentLicMgrDescription,requestedHost.Host);
                                    break;
                                }

                                if (requestedHost.Match(host))
                                {
                                    matchedPropotionalLicenseManagers.Add(host);
                                    _logger.DebugFormat("found match LicenseManafger:{0} for requested host:{1} ",host.ParentLicMgrDescription,requestedHost.Host);
                                    break;
                                }
                            }
                        }
                        matchedArcGisLicenseManagers = matchedPropotionalLicenseManagers.Select(host => host.ParentLicMgrDescription).Distinct().ToList();
                        // there is a possibility several hosts create the same license manager.
                    }
                


            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Could not find lic mgr for serverInfo:{0}", serverInfo), ex);
            }

            return matchedArcGisLicenseManagers;
        }

        /// <summary>
        /// Marks the server's currently valid license files obsolete through the caller's session;
        /// nothing is written when there are none.
        /// </summary>
        internal void SetLicenseFileObsolete(LicenseServer server, ISession session)
        {
            LMLicenseFileRepository lmRep = new LMLicenseFileRepository(CustomerName);

            var files = lmRep.GetValidLicenseFiles(server, session);
            if (files != null && files.Count > 0)
            {
                lmRep.SetObsolete(files, session);
            }
        }

        /// <summary>
        /// Reads only the last successful query time; null when the server does not exist or the
        /// column is empty.
        /// </summary>
        internal DateTime? GetRecentSuccessfulQueryDateUtc(int serverId)
        {
            DateTime? dt = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var query = session.QueryOver<LicenseServer>();
                query.Where(l => l.ID == serverId);
                query.Select(l => l.RecentSuccessfulQueryDateUTC);
                dt = query.SingleOrDefault<DateTime?>();
            }

            return dt;
        }

        /// <summary>
        /// Same lookup as the public GetById, but in the caller's session, so the entity stays
        /// attached and changes to it are tracked.
        /// </summary>
        internal LicenseServer GetById(int serverId, ISession session)
        {
            return session.Get<LicenseServer>(serverId);
        }


        /// <summary>
        /// Distinct host name and time zone pairs over enabled servers. A host listed under servers
        /// with different time zones appears once per time zone.
        /// </summary>
        internal List<HostTimezone> GetHostsTimeZone()
        {
            LicenseServer licenseServerAlias = null;
            LMHost lmHostAlias = null;

            List<HostTimezone> proj;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    proj = session.QueryOver<LMHost>(() => lmHostAlias)
                        .JoinAlias(() => lmHostAlias.LicServer, () => licenseServerAlias)
                        .Where(() => licenseServerAlias.Enabled == (char)SwitchState.ON)
                        .Select(Projections.Distinct(Projections.ProjectionList()
                            .Add(Projections.Property(() => lmHostAlias.Hostname))
                            .Add(Projections.Property(() => licenseServerAlias.TimeZone))))
                        .List<object[]>().Select(r => new HostTimezone { HostName = (string)r[0], TimeZone = (string)r[1] }).ToList();
                    //rollbacked
                }

            }

            return proj;
        }

        /// <summary>
        /// Turns server-side sampling off for one server under the shared status lock, so it cannot
        /// interleave with UpdateServerStatus, which can also write SERVER_SIDE_SAMPLING.
        /// </summary>
        internal void StopServerSideSampling(int serverId)
        {
            lock (_updateServerStatusLockObject)
            {
                _logger.Info(string.Format("Stop Server Side Sampling for license server id: {0}", serverId));
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        LicenseServer server = GetById(serverId, session);
                        server.ServerSideSampling = (char)SwitchState.OFF;
                        session.Save(server);
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// LicenseServerLog is looked up by the server ID; when no such row exists the call does
        /// nothing and no error is raised.
        /// </summary>
        private void UpdateMaxFullLogTime(ISession session, int serverId, DateTime? maxFullLogTime)
        {
            LicenseServerLog lsLog = session.Get<LicenseServerLog>(serverId);
            if (lsLog != null)
            {
                lsLog.MaxFullLogTime = maxFullLogTime;
                session.Update(lsLog);
            }
        }

        /// <summary>
        /// Commits the MaxFullLogTime change under the shared lock; a null value is stored as
        /// given.
        /// </summary>
        internal void UpdateMaxFullLogTime(int serverId, DateTime? maxFullLogTime)
        {
            lock (_updateServerStatusLockObject)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        UpdateMaxFullLogTime(session, serverId, maxFullLogTime);
                        transaction.Commit();
                    }
                }
            }

        }
        /// <summary>
        /// Returns null, not an empty list, for a null or empty ID list, and runs no query in that
        /// case.
        /// </summary>
        internal IList<LicenseServerLog> GetLicenseServersLog(List<int> serverIds)
        {
            IList<LicenseServerLog> serversLog = null;

            if (serverIds != null && serverIds.Count > 0)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    var query = session.QueryOver<LicenseServerLog>();
                    query.Where(l => l.ID.IsIn(serverIds));
                    serversLog = query.List();
                }
            }

            return serversLog;
        }

        /// <summary>
        /// Commits the change in its own transaction and returns whether the stored date actually
        /// changed.
        /// </summary>
        internal bool UpdateLicenseValidationDate(int serverId, DateTime? validDate)
        {
            bool wasUpdated = false;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    wasUpdated = UpdateLicenseValidationDate(session, serverId, validDate);
                    transaction.Commit();
                }
            }

            return wasUpdated;
        }

        /// <summary>
        /// The comparison on nullable DateTime treats null and a value as different, so setting or
        /// clearing the date both count as an update. An equal date writes nothing and returns
        /// false, as does a missing row.
        /// </summary>
        internal bool UpdateLicenseValidationDate(ISession session, int serverId, DateTime? validDate)
        {
            bool wasUpdated = false;
            LicenseServerLicenseValidUntil validItem = session.Get<LicenseServerLicenseValidUntil>(serverId);
            if (validItem != null)
            {
                if (validItem.ValidUntil != validDate)
                {
                    validItem.ValidUntil = validDate;
                    session.Update(validItem);
                    _logger.InfoFormat("License Server ID: {0} license calculation time reset", serverId);
                    wasUpdated = true;
                }
            }
            else
            {
                _logger.InfoFormat("License Server ID: {0} was not found", serverId);
            }

            return wasUpdated;
        }

        /// <summary>
        /// Builds statistics rows for candidate servers kept in memory by the customer's
        /// supervisor, not in the database. The rows have ServerID -1 and status UNKNOWN and use
        /// only the first host. A candidate with no hosts makes First() throw.
        /// </summary>
        public List<LicenseServerStatistics> GetCandidateServers()
        {
            List<LicenseServerStatistics> candidateServers = new List<LicenseServerStatistics>();
            if (!CustomerMapper.Map[CustomerName].LmsSupervisor.LicenseServerCandidates.IsNullOrEmpty())
            {
                //We don't want to show App Manager Candidate server if App Manager has already been configured
                bool hideAppManagerCandidates = IsAppManagerServerExists();
                candidateServers = CustomerMapper.Map[CustomerName].LmsSupervisor.LicenseServerCandidates.Where(
                    //exclude existing candidates marked to remove
                    c => !c.IsModified && (!hideAppManagerCandidates || c.LicenseManagerType != LicenseServerRepository.AppManagerType))
                    .Select(c => new { c, First = c.LMHosts.First() })
                    .Select(a => new { a.c, details = new LicenseServerHostDetails() { HostName = a.First.Hostname, Port = a.First.Port } })
                    .Select(a => new LicenseServerStatistics()
                     {
                         //No Server PK, since it doesn't exist yet
                         ServerID = -1,
                         Hosts = new List<LicenseServerHostDetails>() { a.details },
                         HasLicenseFile = (a.c.HasLicenseFile).IsOne(),
                         TimeZone = a.c.TimeZone,
                         ServerLM = a.c.LicenseManagerType,
                         IsCandidate = true,
                         ServerStatus = LicenseManagerStatus.UNKNOWN,
                         ServerDescription = string.Format("{0}@{1}", a.details.Port, a.details.HostName)

                     }).ToList();
            }


            return candidateServers;
        }

        /// <summary>
        /// Returns a deferred query bound to the given session; nothing runs until it is
        /// enumerated, and it must be used before the session closes.
        /// </summary>
        public static IQueryable<LicenseServer> GetDeniedServerBasicQuery(List<int> deniedServerIds, ISession session)
        {
            return from server in session.Query<LicenseServer>().Where(ServerFilter(deniedServerIds))
                   select server;
        }

        private static Expression<Func<LicenseServer, bool>> ServerFilter(List<int> deniedServerIds)
        {
            // A null or empty list yields a filter that keeps only servers not marked deleted.
            return deniedServerIds == null || !deniedServerIds.Any() ? server => (server.Enabled != (char)SwitchState.DELETED) :
                                                                      server => (server.Enabled != (char)SwitchState.DELETED && deniedServerIds.Contains(server.ID));
        }
    }
}
