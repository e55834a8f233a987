/*
 * Stores and queries monitored processes and their child feature and unreleased rows through
 * NHibernate, on top of the shared repository base. Most calls run through PerformOperation or an
 * explicit current session, which supply the session each query uses. Read methods can eagerly
 * fetch or initialize the two child collections so callers can touch them after the session
 * closes. Bulk HQL statements clear tables or reset idle-session flags across every process. Two
 * write paths build unmanaged processes from a feature description and copy vendor license names
 * into a process's features.
 */
using BravaTia.Server.DAL.Domain;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using NHibernate;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using BravaTia.Server.Logic.Licensing;
using System.Linq;
using BravaTia.Server.Logic;
using NHibernate.Criterion;
using NHibernate.Transform;
using SeltaNo.DbCore.HqlLayer;
using log4net;
using SeltaNo.DbCore;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class MonitoredProcessRepository : RepositoryBase<MonitoredProcess, int>
    {
        public MonitoredProcessRepository(String custName)
            : this(custName, null)
        {}

        /// <summary>
        /// Keys come from the entity ID, and the predicate handed to the base accepts only IDs of
        /// zero or more: 0 and 5 pass, -1 fails.
        /// </summary>
        public MonitoredProcessRepository(String custName, ISession session)
            : base(custName, item => item.ID, session, key => key >= 0)
        {}

        public void Add(MonitoredProcess process)
        {
            AddInternal(process);
        }

        public void AddProcessFeature(MonitoredProcFeature feature)
        {
            PerformOperation(session => session.Save(feature));
        }

        public void Update(MonitoredProcess process)
        {
            UpdateInternal(process);
        }

        public void Remove(MonitoredProcess process)
        {
            RemoveInternal(process);
        }

        public void RemoveProcessFeature(MonitoredProcFeature feature)
        {
            this.PerformOperation(session => session.Delete(feature));
        }

        /// <summary>
        /// Deletes every row of all three tables without loading entities, all in one operation.
        /// </summary>
        public void RemoveAll()
        {
            HqlDelete<MonitoredProcFeature> procFeatures = Hql.Delete<MonitoredProcFeature>(Hql.Table<MonitoredProcFeature>());
            HqlDelete<MonitoredProcUnreleased> procUnreleased = Hql.Delete<MonitoredProcUnreleased>(Hql.Table<MonitoredProcUnreleased>());
            HqlDelete<MonitoredProcess> monitoredProcesses = Hql.Delete<MonitoredProcess>(Hql.Table<MonitoredProcess>());

            // Feature and unreleased rows, which belong to a process, are deleted before the
            // processes they belong to, so no child row is left pointing at a removed process.
            this.PerformOperation(session =>
            {
                session.ExecuteUpdate(procFeatures);
                session.ExecuteUpdate(procUnreleased);
                session.ExecuteUpdate(monitoredProcesses);
            });
        }

        public void RemoveProcessUnreleased(MonitoredProcUnreleased unreleased)
        {
            this.PerformOperation(session => session.Delete(unreleased));
        }

        /// <summary>
        /// Returns null when no row has this ID. Collections are initialized only on request and
        /// while the session is still open; uninitialized ones cannot be read after it closes.
        /// </summary>
        public MonitoredProcess GetByID(int procID, bool initFeatures, bool initReleased)
        {
            MonitoredProcess result = null;
            using (CurrentSession session = this.GetCurrentSession())
            {
                result = session.Value.Get<MonitoredProcess>(procID);

                if (result != null)
                {
                    if (initFeatures)
                        NHibernateUtil.Initialize(result.ProcFeatures);
                    if (initReleased)
                        NHibernateUtil.Initialize(result.ProcUnreleased);
                }
            }
            return result;
        }

        public int GetNumberOfUnmanagedProcesses()
        {
            // Counts rows flagged IsFake that are not marked deleted; rows whose deleted flag
            // holds anything other than True are counted.
            return GetCountInternal(item => item.IsFake == CharBool.True && item.IsDeleted != CharBool.True);
        }

        /// <summary>
        /// Loads and initializes exactly as GetByID does, for callers that use this name.
        /// </summary>
        public MonitoredProcess GetProcessFeatureByProcessId(int procID, bool initFeatures, bool initReleased)
        {
            MonitoredProcess result = null;
            using (CurrentSession session = this.GetCurrentSession())
            {
                result = session.Value.Get<MonitoredProcess>(procID);

                if (result != null)
                {
                    if (initFeatures)
                        NHibernateUtil.Initialize(result.ProcFeatures);
                    if (initReleased)
                        NHibernateUtil.Initialize(result.ProcUnreleased);
                }
            }
            return result;
        }

        /// <summary>
        /// SingleOrDefault throws if more than one process shares the name, and returns null if
        /// none does. Both operands of the non-short-circuit &amp; are evaluated, but the
        /// collections are initialized only when a row was found and proxies were requested.
        /// </summary>
        private MonitoredProcess GetByName(ISession session, String procName, Boolean initProxies)
        {
            MonitoredProcess result = null;

            result = session.QueryOver<MonitoredProcess>().Where(m => m.ProcName == procName).SingleOrDefault<MonitoredProcess>();

            if (result != null & initProxies)
            {
                NHibernateUtil.Initialize(result.ProcFeatures);
                NHibernateUtil.Initialize(result.ProcUnreleased);
            }
            return result;
        }

        /// <summary>
        /// Runs the session-taking overload inside PerformOperation so its lookup and
        /// initialization share one session.
        /// </summary>
        public MonitoredProcess GetByName(String procName, Boolean initProxies)
        {
            return this.PerformOperation(session => GetByName(session, procName, initProxies));
        }

        /// <summary>
        /// Null input throws; an empty list returns an empty array without touching the database.
        /// </summary>
        public ICollection<MonitoredProcess> GetByNames(List<String> processNames, bool initFeatures = false, bool initUnreleased = false, bool readOnly = false)
        {
            if (processNames == null)
                throw new ArgumentNullException("processNames");
            if (processNames.Count == 0)
                return EmptySequence.Array<MonitoredProcess>();

            // The detached query is built once and bound to the session only inside the operation.
            QueryOver<MonitoredProcess, MonitoredProcess> query = QueryOver.Of<MonitoredProcess>().Where(item => item.ProcName.IsIn(processNames));

            return this.PerformOperation(session =>
            {
                InitFetchProperties(query, initFeatures, initUnreleased);

                var queryOver = query.GetExecutableQueryOver(session);

                if (readOnly)
                    queryOver.ReadOnly();

                // Eager fetches join child rows, which repeats the parent once per child.
                // DistinctRootEntity collapses them, so a process with three features comes back
                // once instead of three times.
                return queryOver.TransformUsing(Transformers.DistinctRootEntity).List();
            });
        }

        /// <summary>
        /// By default both deleted and unmanaged processes are returned; each false flag adds one
        /// filter. The single initProxies flag drives the fetching of both collections.
        /// </summary>
        public IList<MonitoredProcess> GetAll(Boolean initProxies, Boolean includeDeleted, bool includeUnmanaged = true)
        {
            return this.PerformOperation(session =>
            {
                var query = session.QueryOver<MonitoredProcess>();
                if (!includeDeleted)
                    query.Where(m => m.IsDeleted != CharBool.True);
                if (!includeUnmanaged)
                    query.Where(m => m.IsFake != CharBool.True);

                this.InitFetchProperties(query, initProxies, initProxies);
                return query.TransformUsing(Transformers.DistinctRootEntity).List();
            });

        }

        /// <summary>
        /// Adds eager joins for the chosen collections. It must run before the query is listed to
        /// have any effect.
        /// </summary>
        private void InitFetchProperties(NHibernate.IQueryOver<MonitoredProcess, MonitoredProcess> query, Boolean fetchFeatures, Boolean fetchUnreleased)
        {
            if (fetchFeatures)
                query.Fetch(item => item.ProcFeatures).Eager();

            if (fetchUnreleased)
                query.Fetch(item => item.ProcUnreleased).Eager();
        }        

        /// <summary>
        /// Sets ShutIdleSessions to False on every process in one bulk update. It returns true when
        /// at least one row was affected, so an empty table gives false.
        /// </summary>
        public Boolean DisableProcessesShutIdleSessionsAction()
        {
            var query = Hql.Table<MonitoredProcess>();
            var updateQuery = Hql.Update(query)
                .Set(item => item.ShutIdleSessions, CharBool.False);

            return this.PerformOperation(session => session.ExecuteUpdate(updateQuery)) > 0;
        }

        /// <summary>
        /// Same bulk reset for TrackIdleTimes, but the affected-row count is discarded.
        /// </summary>
        public void DisableProcessesTrackIdleTimesAction()
        {
            var query = Hql.Table<MonitoredProcess>();
            var updateQuery = Hql.Update(query)
                .Set(item => item.TrackIdleTimes, CharBool.False);

            this.PerformOperation(session => session.ExecuteUpdate(updateQuery));
        }

        /// <summary>
        /// Returns enabled processes only. When the active agent is not licensed, processes whose
        /// release method is TrackActivity are also left out.
        /// </summary>
        internal IList<MonitoredProcess> GetEnabled(BravaTiaLicensingManager licensingManager)
        {
            if (licensingManager == null)
                throw new ArgumentNullException("licensingManager");

            QueryOver<MonitoredProcess, MonitoredProcess> query = QueryOver.Of<MonitoredProcess>()
                .Where(item => item.Enabled == CharBool.True);

            if (!licensingManager.IsActiveAgentLicensed)
            {
                query.Where(m => m.ReleaseMethod != LicenseReleaseMethod.TrackActivity);
            }

            return this.PerformOperation(session => query.GetExecutableQueryOver(session).List());
        }

        /// <summary>
        /// Matches on both name and vendor. Only the unreleased collection can be initialized here;
        /// features stay lazy.
        /// </summary>
        public MonitoredProcess GetByVendorProcess(String processName, String vendorName, bool initUnreleased)
        {
            MonitoredProcess result = null;
            using (CurrentSession session = this.GetCurrentSession())
            {
                result = session.Value.QueryOver<MonitoredProcess>().Where(m => m.ProcName == processName).And(m => m.Vendor == vendorName).SingleOrDefault<MonitoredProcess>();

                if (result != null & initUnreleased)
                {
                    NHibernateUtil.Initialize(result.ProcUnreleased);
                }
            }
            return result;
        }

        /// <summary>
        /// Selects IsFake processes whose vendor is in the list. An empty list is not
        /// short-circuited here, unlike GetByNames.
        /// </summary>
        public IList<MonitoredProcess> GetUnmanagedByVendors(List<string> vendors, bool initFeatures = false, bool includeDeleted = true)
        {
            if(vendors == null)
                throw new ArgumentNullException("vendors");

            var query = QueryOver.Of<MonitoredProcess>().Where(item => item.IsFake == CharBool.True && item.Vendor.IsIn(vendors));

            // This filter keeps only rows whose deleted flag is exactly False, which is stricter
            // than the != True test used in GetAll.
            if (!includeDeleted)
            {
                query.Where(x => x.IsDeleted == CharBool.False);
            }

            return this.PerformOperation(session =>
            {
                var queryOver = query.GetExecutableQueryOver(session);
                // Only features can be fetched here; unreleased rows are never eagerly loaded.
                InitFetchProperties(queryOver, initFeatures, fetchUnreleased: false);
                return queryOver.TransformUsing(Transformers.DistinctRootEntity).List();
            });
        }

        /// <summary>
        /// Looks up the stored feature with the same name under the same parent process. It returns
        /// null if there is none and throws if there are several.
        /// </summary>
        public MonitoredProcFeature GetMonitoredProcessFeatureByNameAndProcess(MonitoredProcFeature feature)
        {
            if(feature == null)
                throw new ArgumentNullException("feature");

            var query = QueryOver.Of<MonitoredProcFeature>().Where(f => f.FeatureName == feature.FeatureName)
                .And(f => f.ParentProc == feature.ParentProc);

            return this.PerformOperation(session => query.GetExecutableQueryOver(session).SingleOrDefault());
        }

        /// <summary>
        /// Creates an unmanaged (IsFake) process with a single feature and saves it on the caller's
        /// session, so the caller controls flushing and committing. The result is null when the
        /// trimmed name already exists.
        /// </summary>
        public MonitoredProcess AddUnlicensedMonitoredProcess(UnmanagedProcessFeature featureProcess, string vendorName, ISession session, String custName, bool useDefaultProcessSettings, ConfigService configService)
        {
            if(featureProcess == null)
                throw new ArgumentNullException("featureProcess");
            if(configService == null)
                throw new ArgumentNullException("configService");

            MonitoredProcess result = new MonitoredProcess();
            // Trimming before the existence check means " app " and "app" are treated as the same
            // process.
            string processName = featureProcess.ProcName.Trim();
            if (!this.ExistsInternal(item => item.ProcName == processName))
            {
                result.ProcName = processName;
                result.ProcDesc = processName;
                result.Vendor = vendorName;
                result.Enabled = CharBool.True;
                result.IsFake = CharBool.True;
                result.IsDeleted = CharBool.False;

                // The feature points back to its parent so the relationship is set from both sides
                // before saving.
                result.ProcFeatures = new HashSet<MonitoredProcFeature> 
                { 
                    new MonitoredProcFeature()
                    {
                        FeatureName = featureProcess.FeatureName.Trim(),
                        ParentProc = result
                    }
                };

                if (!useDefaultProcessSettings)
                {
                    result.TrackIdleTimes = featureProcess.TrackIdleTimes;
                    result.IoRate = featureProcess.IoRate;
                    result.MinInacivityTimeInMinutes = featureProcess.MinInacivityTimeInMinutes;
                    result.CpuRate = featureProcess.CpuRate;
                    result.UserRate = featureProcess.UserRate;
                    // Cycle time has a floor of 60 seconds: 30 becomes 60, while 90 stays 90.
                    result.CycleTimeInSeconds = Math.Max(featureProcess.CycleTimeInSeconds, 60);
                    // Any value other than True, including unexpected characters, is stored as
                    // False.
                    result.ShutIdleSessions = featureProcess.ShutIdleSessions == CharBool.True ? CharBool.True : CharBool.False;
                    result.ConsiderCPU = featureProcess.ConsiderCPU;
                    result.ReleaseMethod = featureProcess.ReleaseMethod;
                    result.ReleaseThreshold = featureProcess.ReleaseThreshold;
                    result.MinIdleTimeInMinutes = featureProcess.MinIdleTimeInMinutes;
                    // A procedure ID of 0 means none is attached. Otherwise a template holding
                    // only the ID is assigned to reference an existing row.
                    if (featureProcess.ProcedureID != 0)
                    {
                        result.AgentProcedure = new AgentProcedureTemplate() { ID = featureProcess.ProcedureID };
                    }
                }
                else
                {
                    // With default settings, values come from configuration instead of the feature
                    // description; consider-CPU and the release method are fixed here.
                    result.TrackIdleTimes = configService.GetBool("save_process_activity", false).AsChar();
                    result.IoRate = configService.GetDouble("extension_io_rate", 0);
                    result.MinInacivityTimeInMinutes = configService.GetInt("minimum_inactivity_time_in_minutes", -1);
                    result.CpuRate = configService.GetDouble("extension_cpu_rate", 0);
                    result.UserRate = configService.GetDouble("extension_user_rate", 0);
                    result.CycleTimeInSeconds = configService.GetInt("default_extension_cycle_time", -1);
                    result.ShutIdleSessions = configService.GetBool("shut_idle_sessions", false).AsChar();
                    result.ConsiderCPU = CharBool.True;
                    result.ReleaseMethod = LicenseReleaseMethod.BeatCountFromEvent;
                    result.ReleaseThreshold = configService.GetInt("default_trashhold", -1);
                    result.MinIdleTimeInMinutes = configService.GetInt("default_idle_timeout_in_minutes", -1);
                }
                
                session.Save(result);
                _logger.DebugFormat("Process added to JALDEREN_MONITORED_PROCESS table. process name: {0}", result.ProcName);
            }
            else
            {
                result = null;
                _logger.Error("Process with the same name already exists.");
            }
            return result;
        }

        /// <summary>
        /// Copies the names of the vendor's licenses into the process's feature set inside one
        /// transaction. It logs and returns when the process or the licenses are missing.
        /// </summary>
        public void AddVendorFeaturesToMonitoredProcess(int monitoredProcessID, String vendorName, String custName)
        {
            using (CurrentSession session = this.GetCurrentSession())
            using (CurrentSession.ActiveTransaction transaction = session.BeginTransaction())
            {
                // Features are initialized because the duplicate check below iterates them.
                var monitoredProcess = this.GetByID(monitoredProcessID, initFeatures: true, initReleased: false);

                if (monitoredProcess != null)
                {
                    LicenseRepository licenseRepo = new LicenseRepository(custName);

                    var vendorLicenses = licenseRepo.GetByVendor(vendorName);
                    if (vendorLicenses != null && vendorLicenses.Count > 0)
                    {
                        if (monitoredProcess.ProcFeatures == null)
                            monitoredProcess.ProcFeatures = new HashSet<MonitoredProcFeature>();

                        foreach (License lic in vendorLicenses)
                        {
                            // Matches by feature name only. If the process already has A and the
                            // vendor licenses A and B, only B is added.
                            if (!monitoredProcess.ProcFeatures.Any(item => item.FeatureName == lic.Name))
                            {
                                _logger.Info(String.Format("Found feature: {0} for vendor: {1}", lic.Name, vendorName));

                                monitoredProcess.ProcFeatures.Add(new MonitoredProcFeature()
                                {
                                    FeatureName = lic.Name,
                                    ParentProc = monitoredProcess
                                });
                            }
                        }

                        // Update and commit happen only when licenses were found. In the other
                        // branches the transaction is disposed without committing.
                        session.Value.Update(monitoredProcess);

                        transaction.CommitIfInternal();
                    }
                    else
                    {
                        _logger.Info(String.Format("No existing features were found for vendor: {0}", vendorName));
                    }
                }
                else
                {
                    _logger.Error(String.Format("Monitored process id: {0} does not exist. Cant add vendor: {1} features to it", monitoredProcessID, vendorName));
                }
            }
        }

        /// <summary>
        /// A process must match the given release method and also have ShutIdleSessions set to
        /// True.
        /// </summary>
        internal IList<MonitoredProcess> GetLicenseReleaseEnabledByMethod(LicenseReleaseMethod licenseReleaseMethod)
        {
            return GetAllInternal(item => item.ReleaseMethod == licenseReleaseMethod && item.ShutIdleSessions == CharBool.True);
        }

        #region members

        /// <summary>
        /// One static logger is shared by every repository instance.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MonitoredProcessRepository));

        #endregion
    }
}
