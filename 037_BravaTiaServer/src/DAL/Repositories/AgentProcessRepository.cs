using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Server.Logic;
using SeltaNo.Shared;
using SeltaNo.DbCore.HqlLayer;
using SeltaNo.Shared.LicenseServerPlugin;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository for agent processes and their products, bound to one customer's database.
    /// </summary>
    public class AgentProcessRepository : RepositoryBase<AgentProcess, int?>
    {
        private readonly ILog _logger;

        public AgentProcessRepository(string custName, ILog logger, ISession session = null)
            : base(custName, item => item.ID, session, null)
        {
            _logger = logger;
        }

        /// <summary>
        ///     Add a process without products. If the process has products, the insertion will fail.
        ///     To insert products: First insert process, then load the process from DB, create and add products, then Update.
        ///     OR use AddProcessAndProducts
        /// </summary>
        /// <param name="process"></param>
        public void Add(AgentProcess process)
        {
            AddInternal(process);
        }

        /// <summary>
        ///     We only add the product but DO NOT update the process
        /// </summary>
        /// <param name="product"></param>
        public void AddProcessProduct(ProcessProduct product)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    AddProcessProduct(product, session);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// The product is only saved, and the owning process is not updated. The caller's session
        /// and transaction are used.
        /// </summary>
        public void AddProcessProduct(ProcessProduct product, ISession session)
        {
            // Save the required product
            session.Save(product);
        }

        public void AddProcessAndProducts(AgentProcess process)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    AddProcessAndProducts(process, session);
                    
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// The process is saved before its products, so the products can refer to a saved process.
        /// This runs in the caller's session, and the caller commits.
        /// </summary>
        public void AddProcessAndProducts(AgentProcess process, ISession session)
        {
            // Save process to DB first
            session.Save(process);

            // Save process products after adding the process
            foreach (var prod in process.Products)
            {
                session.Save(prod);
            }
        }

        public void Update(AgentProcess process)
        {
            // Update process in DB
            UpdateInternal(process);
        }

        public void Update(AgentProcess process, ISession session)
        {
            // Update process in DB
            session.Update(process);
        }

        // Upon acknowleding new formal idle status, we went the updates to be done in a speedy manner. In the current architecture, it is
        // easier and faster to update the fields directly and not perform a "load from db->edit->update" iterations for each process
        public void UpdateIdleTimes(int id, double idleTime, DateTime? idleStartTimeUTC, DateTime? lastHeartbeatUTC)
        {
            var agentProcess = global::SeltaNo.DbCore.HqlLayer.Hql.Table<AgentProcess>();
            var hqlUpdate = global::SeltaNo.DbCore.HqlLayer.Hql.Update(agentProcess, global::SeltaNo.DbCore.HqlLayer.Hql.Equal(agentProcess.Column(item => item.ID), (int?)id)).Set(item => item.IdleTime, idleTime).Set(item => item.IdleStartTimeUTC, idleStartTimeUTC).Set(item => item.LastHeartbeatUTC, lastHeartbeatUTC);

            // Perform update
            PerformOperation(session => session.ExecuteUpdate(hqlUpdate));
        }

        public void UpdateProcessProduct(ProcessProduct product)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    UpdateProcessProduct(product, session);

                    transaction.Commit();
                }
            }
        }

        public void UpdateProcessProduct(ProcessProduct product, ISession session)
        {
            // Update process in DB
            session.Update(product);
        }

        public void Remove(AgentProcess process)
        {
            RemoveInternal(process);
        }

        /// <summary>
        /// A null product is rejected before any session is opened.
        /// </summary>
        public void Remove(ProcessProduct product)
        {
            if (product == null)
            {
                throw new ArgumentNullException("product");
            }

            PerformOperation(session =>
                {
                    session.Delete(product);
                });
        }

        public AgentProcess GetById(int processId)
        {
            return GetByIdInternal(processId);
        }

        /// <summary>
        /// All four attributes must match exactly. Null values are compared as given.
        /// </summary>
        public IList<AgentProcess> GetByAttributes(string workstation, string processName, UserHeader user, string sessionID)
        {
            IList<AgentProcess> processes = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                processes = session.QueryOver<AgentProcess>()
                    .Where(a => a.Workstation == workstation)
                    .And(a => a.ProcessName == processName)
                    .And(a => a.ProcessUser == user)
                    .And(a => a.SessionID == sessionID) // matching all the attributes,
                    .List();
            }

            return processes;
        }

        /// <summary>
        /// A filter is added only for a non-empty name, a non-blank workstation and a non-null
        /// user. With none of them given, this returns every process.
        /// </summary>
        public IList<AgentProcess> GetByAttributes(ISession session, string processName, string workstation, UserHeader user)
        {
            var criteria = session.QueryOver<AgentProcess>();

            if (!string.IsNullOrEmpty(processName))
            {
                criteria.Where(a => a.ProcessName == processName);
            }

            if (!string.IsNullOrWhiteSpace(workstation))
            {
                criteria.Where(a => a.Workstation == workstation);
            }

            if (user != null)
            {
                criteria.Where(a => a.ProcessUser == user);
            }

            return criteria.List();
        }

        /// <summary>
        ///     search the corresponding AgentProcess (using Process name, ID session and user)
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public AgentProcess GetByAttributes(string workstation, string processName, int processID, string sessionID, UserHeader user, ISession session)
        {
            AgentProcess processAlias = null;
            var ap = session.QueryOver<AgentProcess>(() => processAlias)
                .Where(Restrictions.Eq("Workstation", workstation))
                .And(Restrictions.Eq("ProcessID", processID))
                .And(Restrictions.Eq("SessionID", sessionID.Truncate(10)))
                .And(Restrictions.Eq("ProcessUser", user))
                .And(Restrictions.Eq("ProcessName", processName).IgnoreCase());
            ap.Fetch(ap1 => ap1.Products);

            var ps = ap.SingleOrDefault();

            if (ps == null)
            {
                _logger.DebugFormat("Process: {0} ID: {1} on workstation: {2} [session id: {3}] was not found", processName, processID, workstation, sessionID);
            }
            else
            {
                _logger.DebugFormat("Found process: {0} ID: {1} on workstation: {2} [session id: {3}]", processName, processID, workstation, sessionID);
            }

            return ps;
        }

        public AgentProcessByAttributesQuery GetByAttributesQuery()
        {
            return new AgentProcessByAttributesQuery(PerformOperation);
        }


        public void RemoveDeadProcesses()
        {
            // NOTE: At the beginning of the server run there is a grace period, so that the workstations will have some time to send
            // processes hearbeat to the server. A process is considered dead if its heartbeat is older than 3 minutes.
            // NOTE2: The heartbeat time is taken from the client, that's why we should compare this time with UTC
            if (BravaTia_Services.ServerStartTimeUTC.AddMinutes(5) > DateTime.UtcNow)
            {
                return;
            }

            _logger.DebugFormat("Check if there are dead processes to remove...Server start time (UTC) is {0} and the (UTC) time now is {1}", BravaTia_Services.ServerStartTimeUTC.ToString(), DateTime.UtcNow);

            List<AgentProcess> processes = null;

            processes = GetDeadProcesses();

            if (!processes.IsNullOrEmpty())
            {
                foreach (var process in processes)
                {
                    _logger.InfoFormat("Removing process {0} ({1}) on workstation {2}, user: {3}. Process lastHeartBeat is {4}", process.ProcessName, process.ProcessID, process.Workstation, process.ProcessUser?.UserName,
                        process.LastHeartbeatUTC);
                    // Dead processes are removed without closing statistics.
                    RemoveProcess(process, false);
                }
            }
        }

        public List<AgentProcess> GetDeadProcesses()
        {
            List<AgentProcess> processes = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // A process is dead when its last heartbeat is more than 3 minutes before the
                    // current UTC time. The heartbeat comes from the client, so the comparison is
                    // done in UTC.
                    processes = session.Query<AgentProcess>().Where(agentProc => agentProc.LastHeartbeatUTC < DateTime.UtcNow.AddMinutes(-3)).ToList();
                }
            }

            return processes;
        }

        public void RemoveProcess(AgentProcess process, bool addClosingStatistics = false, ShutdownReasons shutdownReason = ShutdownReasons.SHUTDOWN_REASON_NOT_USED, string documentPath = null, DateTime? exitTime = null)
        {
            // The first product decides the vendor and whether the process is unmanaged. With no
            // products, no archiving is done and only the process row is removed.
            if (process.Products != null &&
                process.Products.Count > 0)
            {
                var firstPordOfProcess = process.Products[0];
                process.Vendor = firstPordOfProcess?.ParentLicense.Vendor;

                // If the process is unmanaged we need to archive the session from license usage table to history usage table
                if (firstPordOfProcess.ParentLicense != null &&
                    firstPordOfProcess.ParentLicense.ParentServerHeader.ParentServerLmType == LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                {
                    _logger.InfoFormat("Process {0} ({1}) from agent [{2}] is unmanaged. Archiving also license usage", process.ProcessName, process.ProcessID, process.Workstation);
                    // Call the repository that will archive the unmanaged session usage from license usage table to license usage history table
                    var liuRepository = new LicenseInUseRepository(CustomerName);
                    liuRepository.MoveUnmanagedOldProcessesInUseToHistory(process, _logger);
                }
            }

            // Updating the Closing statistics can be performed in a lot of cases. For example when a user presses end process in Process Explorer.
            if (addClosingStatistics)
            {
                var handler = new AgentProcessesHandler(CustomerName);
                handler.UpdateClosingStatistics(process, shutdownReason, documentPath, exitTime);
            }

            // The process row is deleted last, after archiving and after closing statistics, so
            // both steps still have the process available.
            Remove(process);
        }

        public void RemoveStuckActiveUnmanagedSessions()
        {
            var liuRepository = new LicenseInUseRepository(CustomerName);
            bool removeRequired = false;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Untracked sessions are the current usage rows of licence type Unknown. They
                    // are read, checked and deleted in this one session and transaction.
                    var allCurrentUnmanaged = liuRepository.GetCurrentByLicenseType(session, LicenseTypes.Unknown);

                    if (allCurrentUnmanaged != null &&
                        allCurrentUnmanaged.Count > 0)
                    {
                        var sitRepository = new SessionIdleTimeRepository(CustomerName);

                        List<AgentProcess> procs = null;
                        foreach (var unmangedSession in allCurrentUnmanaged)
                        {
                            procs = GetByAttributes(
                                session,
                                unmangedSession.ParentLicense.Name,
                                unmangedSession.Workstation,
                                unmangedSession.LicenseUser.ToUserHeader()).ToList();

                            // A session counts as matched only if some process with the same
                            // feature name, workstation and user started at the same time with
                            // milliseconds dropped, so sub-second differences between the two
                            // clocks do not matter. A session with no match is deleted with its
                            // idle times.
                            if (procs == null || procs.Count == 0 ||
                                !procs.Any(ap => ap.StartTimeUTC.AddMilliseconds(-ap.StartTimeUTC.Millisecond) == unmangedSession.StartTime.AddMilliseconds(-unmangedSession.StartTime.Millisecond)))
                            {
                                _logger.DebugFormat("Found active unmanaged session without corresponding agent process and will be deleted! Feature:{0}, Workstation:{1}, User:{2}", unmangedSession.ParentLicense.Name, unmangedSession.Workstation, unmangedSession.LicenseUser.UserName);

                                // Delete and events belonging to the session
                                sitRepository.DeleteIdleTimesForSession(session, unmangedSession);
                                // Delete the session
                                session.Delete(unmangedSession);
                                removeRequired = true;
                            }
                        } // END FOREACH LicenseInUseHS
                          // If there were deleted sessions, commit the transaction
                        if (removeRequired)
                        {
                            transaction.Commit();
                        }
                    }
                }
            }
        }
    }
} // END NAMESPACE
