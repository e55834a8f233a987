/*
 * Schedules and runs directory synchronization for a single sync definition, copying LDAP entities
 * and their per-sync links into the database and then into application objects. A timer fires at
 * the next scheduled time and enqueues a request on a shared blocking queue, carrying the
 * Synchronize method as its action; callers can also run one entity or a preview directly. A run
 * connects to LDAP and the database, scans LDAP, diffs the scan against stored rows, saves the
 * diff, then applies added, updated, changed-link and deleted-link results. Synchronize,
 * SynchronizeOneEntity and BuildPreview share one lock, so only one of them runs at a time on an
 * instance. Start must be called with the queue before the timer can request runs, and Stop halts
 * rescheduling.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Server.Logic.LDAP.SyncLogic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Timers;
using NHibernate;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP
{
    public class Synchronizer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Synchronizer));

        /// <summary>
        /// Next scheduled run time per sync definition id, used only in interval mode; it is
        /// static, so every Synchronizer instance reads and writes the same map, and a definition's
        /// entry lets later calls step forward from the previous slot instead of from StartFrom.
        /// </summary>
        private static readonly Dictionary<int, DateTime> SyncJobsSchedulingRunningTimes =
            new Dictionary<int, DateTime>();

        private readonly LdapConnector _ldapConnector;
        private readonly BravaTiaConnector _bravaTiaConnector;
        /// <summary>
        /// Set only by Start; RequestRun reads it to check for duplicates and to enqueue.
        /// </summary>
        private BlockingCollection<SyncManager.SyncronizationRequest> _syncManagerRequestQueue;
        private readonly ConfigLdapDomain _ldapDomain;
        /// <summary>
        /// One-shot in practice: the Elapsed handler stops it, resets Interval to the time until
        /// the next slot, and Synchronize's finally block starts it again.
        /// </summary>
        private readonly Timer _syncTimer;
        // ReSharper disable once MemberCanBePrivate.Global
        public ConfigLdapSyncDef LdapSyncDef { get; set; }
        /// <summary>
        /// Matches entities by their data, not just by key; MakeChangedEntities uses it to find
        /// scanned entities equal to stored ones.
        /// </summary>
        private readonly LdapEntitiyDataComparer _entityDataComparer = new LdapEntitiyDataComparer();
        private readonly LdapEntityKeyComparer _entityKeyComparer = new LdapEntityKeyComparer();
        private readonly LdapBasicSyncEntitiyComparer _syncEntityDataComparer = new LdapBasicSyncEntitiyComparer();
        private readonly LdapSyncEntityKeyComparer _syncEntityKeyComparer = new LdapSyncEntityKeyComparer();
        private readonly ConfigLdapSyncDefRepository _configLdapSyncDefRepository = new ConfigLdapSyncDefRepository();
        /// <summary>
        /// Lock shared by Synchronize, SynchronizeOneEntity and BuildPreview so a timer-driven run,
        /// a single-entity run and a preview never overlap on one instance.
        /// </summary>
        private readonly object _syncRunning = new object();
        /// <summary>
        /// Volatile because the timer thread and the queue consumer read it while Start and Stop
        /// write it from other threads; it starts true until Start enables an enabled definition.
        /// </summary>
        internal volatile bool Stopped = true;


        /// <summary>
        /// Creates and connects only the database connector for the given definition; the LDAP
        /// connector, domain, LdapSyncDef and timer are left unset by this constructor.
        /// </summary>
        public Synchronizer(ConfigLdapSyncDef sync)
        {
            _bravaTiaConnector = new BravaTiaConnector();
            _bravaTiaConnector.Connect(sync);
        }

        /// <summary>
        /// Computes the delay to the first run (which also stores the next run time for saved
        /// definitions), logs a description of the schedule, and creates the timer without starting
        /// it; Start must be called to begin scheduling.
        /// </summary>
        public Synchronizer(ConfigLdapDomain domain, ConfigLdapSyncDef sync)
        {
            _ldapDomain = domain;
            LdapSyncDef = sync;
            var intervalToStart = GetIntervalInMillisec(true);

            var intervalStr = string.Empty;
            // ByInterval '1' means repeat every SyncInterval hours; otherwise the LdapSyncDays
            // list of weekdays drives the schedule.
            if (LdapSyncDef.ByInterval == '1')
            {
                intervalStr = $" Interval (hours): [{LdapSyncDef.SyncInterval}].";
            }
            else if (LdapSyncDef.LdapSyncDays != null && LdapSyncDef.LdapSyncDays.Count > 0)
            {
                intervalStr = " On ";
                foreach (var day in LdapSyncDef.LdapSyncDays.OrderBy(x => x.WeekDay))
                {
                    // WeekDay is a 1-based string mapped to System.DayOfWeek by subtracting one,
                    // so "1" is Sunday; for days "2" and "4" the text becomes " On Monday,
                    // Wednesday, " before trimming.
                    intervalStr += (DayOfWeek) (int.Parse(day.WeekDay) - 1) + ", ";
                }

                // Removes the trailing comma and space left by the loop, so " On Monday,
                // Wednesday, " becomes " On Monday, Wednesday" and then gets a period.
                intervalStr = intervalStr.TrimEnd(',', ' ');
                intervalStr += ".";
            }

            var recentSyncStr = LdapSyncDef.RecentSyncUtc?.ToString("G") ?? "";
            // Enabled is stored as the string "1" for true; any other value logs False.
            var enabledStr = Convert.ToString(sync.Enabled == "1");

            Logger.Info(
                $"New Ldap Synchronizer created for sync  [{sync.Id},{sync.Name}] on domain: [{domain.DomainName}] [{((LDAPServers)domain.LdapServerType).ToString()}]. User name: [{domain.Username}]. Enabled: [{enabledStr}]. Start time: [{sync.StartFrom}:00].{intervalStr} Recent synchronization time (utc): [{recentSyncStr}]. Next synchronization will be in: [{TimeSpan.FromMilliseconds(intervalToStart)}]");

            // The first Elapsed fires after the computed delay; StartFrom is logged as an hour, so
            // "6" appears as "6:00".
            _syncTimer = new Timer(intervalToStart);
            _syncTimer.Elapsed += SyncTimer_Elapsed;
            _ldapConnector = new LdapConnector();
            _bravaTiaConnector = new BravaTiaConnector();
        }

        /// <summary>
        /// Returns milliseconds from now until the next run and, for saved definitions, persists
        /// that run time. Interval mode steps from StartFrom (first call) or the stored slot by
        /// SyncInterval hours until it passes now; weekday mode picks the nearest listed weekday at
        /// StartFrom hour, wrapping into next week when none remains this week.
        /// </summary>
        private long GetIntervalInMillisec(bool firstInit)
        {
            long millisecsToStart;
            var origNow = DateTime.Now;
            var now = origNow.Date;
            DateTime nextRunTime;

            if (LdapSyncDef.ByInterval == '1')
            {
                var syncDateTime = now;
                // firstInit is true from the constructor, so a new Synchronizer always restarts
                // the schedule from today's StartFrom hour even if the static map already holds a
                // slot for this id.
                if (firstInit || !SyncJobsSchedulingRunningTimes.ContainsKey(LdapSyncDef.Id))
                {
                    // when syncing for the first time, start it only after the specified startup interval.
                    int startHour = int.Parse(LdapSyncDef.StartFrom);
                    syncDateTime = syncDateTime.AddHours(startHour);
                }
                else
                {
                    // Later calls continue from the slot computed last time, keeping runs on the
                    // grid StartFrom + n × SyncInterval.
                    syncDateTime = SyncJobsSchedulingRunningTimes[LdapSyncDef.Id];
                }

                var timeLeft = syncDateTime - origNow;
                var nextSyncDateTime = syncDateTime;
                // Example: StartFrom "6", SyncInterval 4, now 13:30 on first init; 06:00 is past,
                // so it steps to 10:00, then 14:00, and returns 30 minutes. When the timer then
                // fires just after 14:00, the stored 14:00 is already past and the next slot
                // becomes 18:00.
                if (timeLeft.TotalMilliseconds < 0)
                {
                    nextSyncDateTime = nextSyncDateTime.AddHours(LdapSyncDef.SyncInterval);
                    // Loops until the slot is at or after now, so a long pause (for example the
                    // host being stopped for a day) skips all missed slots rather than firing them
                    // one after another.
                    while (nextSyncDateTime < origNow)
                    {
                        nextSyncDateTime = nextSyncDateTime.AddHours(LdapSyncDef.SyncInterval);
                    }

                    timeLeft = nextSyncDateTime - origNow;
                }

                // Saved even when the slot was in the future, so the next call with firstInit
                // false starts from this exact time.
                SyncJobsSchedulingRunningTimes[LdapSyncDef.Id] = nextSyncDateTime;
                nextRunTime = nextSyncDateTime;
                millisecsToStart = (long) timeLeft.TotalMilliseconds;
            }
            else
            {
                // When no weekdays are listed, the target stays at midnight of today.
                if (LdapSyncDef.LdapSyncDays.Count > 0)
                {
                    // search for the next week day to run synchronization from today onwards 
                    var syncDays = LdapSyncDef.LdapSyncDays.OrderBy(x => x.WeekDay);
                    var found = false;
                    foreach (var weekDay in syncDays)
                    {
                        // Both sides use 1-based weekdays: DayOfWeek is 0-based from Sunday, so
                        // one is added. Example: today Wednesday (3 + 1 = 4) and days "2","6" give
                        // diffs -2 and 2, so Friday is chosen.
                        int diffDay = int.Parse(weekDay.WeekDay) - ((int) origNow.DayOfWeek + 1);
                        // Today only counts if the current hour is still before StartFrom; at or
                        // after that hour, today's slot is treated as already passed.
                        if (diffDay > 0 || (diffDay == 0 && origNow.Hour < int.Parse(LdapSyncDef.StartFrom)))
                        {
                            now = now.AddDays(diffDay)
                                .AddHours(double.Parse(LdapSyncDef.StartFrom));
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // could not find day to run, move to first week day based on the seven days cycle (Sat-Sun)        
                        int diffDay = 7 + int.Parse(syncDays.First().WeekDay) - ((int) origNow.DayOfWeek + 1);
                        // Wraps to the earliest listed day next week. Example: today Wednesday
                        // (4), only day "2", StartFrom "8": 7 + 2 - 4 = 5 days ahead, so Monday at
                        // 08:00.
                        now = now.AddDays(diffDay)
                            .AddHours(double.Parse(LdapSyncDef.StartFrom));
                    }
                }

                // nextRunTime is persisted below; the difference to the original now becomes the
                // timer delay.
                nextRunTime = now;
                millisecsToStart = (long) (now - origNow).TotalMilliseconds;
            }

            // Unsaved definitions (Id 0 or less) have no row to update, so only the in-memory
            // schedule is computed.
            if (LdapSyncDef.Id > 0)
            {
                _configLdapSyncDefRepository.UpdateNextRunTime(LdapSyncDef.Id, nextRunTime);
            }

            return millisecsToStart;
        }

        /// <summary>
        /// Runs on a timer thread. The timer stays stopped after this handler; it is restarted by
        /// Synchronize's finally block once the queued run completes.
        /// </summary>
        private void SyncTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            _syncTimer.Stop();
            if (Stopped == false)
            {
                // firstInit false makes interval mode continue from the stored slot rather than
                // from StartFrom.
                var intervalTimeSpan = GetIntervalInMillisec(false);
                _syncTimer.Interval = intervalTimeSpan;
                // The interval is set before the request is queued, so when Synchronize restarts
                // the timer it already counts toward the next slot.
                RequestRun();
            }
        }

        /// <summary>
        /// Enqueues a run for this definition unless one is already queued or this definition is
        /// the one currently running; if another definition is running, the request is still queued
        /// and a warning alert is raised.
        /// </summary>
        internal void RequestRun()
        {
            // Scans the pending items of the shared queue; a second request for the same
            // definition id is dropped, so at most one is waiting per definition.
            if (_syncManagerRequestQueue.Any(x => x.SyncDef.Id == LdapSyncDef.Id))
            {
                Logger.Info($"Synchronization cycle skipped [{LdapSyncDef.Id},{LdapSyncDef.Name}]. Sync already in queue.");
                return;
            }

            // The running definition id comes from the SyncManager singleton; an overlap with
            // itself raises a console alert recommending a longer interval or different days.
            if (LdapSyncDef.Id == SyncManager.Instance().GetCurrentRunningSyncDefId())
            {
                ConsoleAlertHelper.AddConsoleAlert(null, "Sync cycle was skipped",
                    $"Sync {LdapSyncDef.Name} at {DateTime.Now.ToShortDateString()} at {DateTime.Now.ToShortTimeString()} was skipped  since previous sync was still running. We recommend you to increase interval time. Or change the sync days and hours.",
                    AlertSeverity.Warning, AlertSource.LDAP);

                Logger.Info($"Synchronization cycle skipped [{LdapSyncDef.Id},{LdapSyncDef.Name}]. Sync currently  running.");
                return;
            }

            // A positive id means some other definition is running; this request is queued behind
            // it and an alert names the running one.
            if (SyncManager.Instance().GetCurrentRunningSyncDefId() > 0)
            {
                ConsoleAlertHelper.AddConsoleAlert(null, "Sync has queued",
                    $"Sync {LdapSyncDef.Name} which schedule to {DateTime.Now.ToShortDateString()} at {DateTime.Now.ToShortTimeString()} has queued since sync {SyncManager.Instance().GetCurrentRunningSyncName()} was still running. The sync will be executed when his turn arrives.",
                    AlertSeverity.Warning, AlertSource.LDAP);
            }

            Logger.Info($"Adding synchronization [{LdapSyncDef.Id},{LdapSyncDef.Name}] to execution Q");
            // The request pairs this definition with Synchronize; whatever takes it off the queue
            // calls that method.
            _syncManagerRequestQueue.Add(new SyncManager.SyncronizationRequest
                {SyncDef = LdapSyncDef, SyncronizationAction = Synchronize});
        }

        #region Public

        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public void Start(BlockingCollection<SyncManager.SyncronizationRequest> requestQ)
        {
            // Disabled definitions ("1" means enabled) leave Stopped true and the timer idle, and
            // do not store the queue.
            if (LdapSyncDef.Enabled == "1")
            {
                // Must be set before the timer starts, because the Elapsed handler calls
                // RequestRun, which uses this queue.
                _syncManagerRequestQueue = requestQ;
                Stopped = false;
                _syncTimer.Start();
            }
            else
            {
                Logger.DebugFormat("Do not start synchronizer for disabled syncDef [{0},{1}]", LdapSyncDef.Id,
                    LdapSyncDef.Name);
            }
        }

        /// <summary>
        /// Synchronizes one stored sync entity by id under the shared lock: connects to LDAP and
        /// the database, reads that one entry from LDAP, diffs and saves it, then applies the data
        /// changes. All exceptions are logged and alerted, not thrown to the caller.
        /// </summary>
        public void SynchronizeOneEntity(int entityId)
        {
            lock (_syncRunning)
            {
                LogLdapInfo($"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] Start synchronization for entity");
                try
                {
                    // Without an LDAP license, only the SyncBravaTiaUsers sync type may run.
                    if (BravaTiaLicensingManager.Instance().IsLDAPLicensed || LdapSyncDef.SyncType == (int) LdapSyncType.SyncBravaTiaUsers)
                    {
                        // A failed LDAP connection logs an error and skips the run; the database
                        // connector is only connected after LDAP succeeds.
                        if (_ldapConnector.Connect(LdapSyncDef, _ldapDomain))
                        {
                            _bravaTiaConnector.Connect(LdapSyncDef);
                            // SyncAnEntity saves the structural diff to the database; SyncData
                            // then applies the resulting added, changed and deleted items.
                            var syncStructureResult = SyncAnEntity(entityId);
                            SyncData(syncStructureResult);
                            LogLdapInfo($"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] Finished synchronization for entity");
                        }
                        else
                        {
                            LogLdapError($"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] Could not run synchronization for entity, since can not connect to LDAP server");
                        }
                    }
                    else
                    {
                        LogLdapError(
                            $"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] Ldap group synchronization licensing expired. Sync: {LdapSyncDef.Name} of type: {(LdapSyncType) LdapSyncDef.SyncType} will not be carried out");
                    }
                }
                catch (Exception exception)
                {
                    // Failures from the scan or the database save end up here, since SyncAnEntity
                    // and UpdateLdapStructureInDb rethrow after logging.
                    LogLdapError($"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] Failed to run synchronization for entity.", exception);
                }
            }
        }

        /// <summary>
        /// Full run under the shared lock: checks licensing, stamps RecentSyncUtc, connects, scans
        /// LDAP, saves the diff, applies data changes, and finally restarts the schedule timer.
        /// Exceptions are logged and alerted rather than rethrown.
        /// </summary>
        public void Synchronize()
        {
            lock (_syncRunning)
            {
                LogLdapInfo(
                    $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Start synchronization. sync type: [{(LdapSyncType) LdapSyncDef.SyncType}], objects to sync: [{LdapSyncDef.ObjectsTypeToSync}], sync name: {LdapSyncDef.Name}, only active users:{LdapSyncDef.BravatiaUsersOnly == 1}, StartNodePath:{LdapSyncDef.StartNodePath}");
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    if (BravaTiaLicensingManager.Instance().IsLDAPLicensed || LdapSyncDef.SyncType == (int) LdapSyncType.SyncBravaTiaUsers)
                    {
                        // The recentSync time is set to the beginning of the sync. --> inorder to set it to the values from LDAP query time.
                        LdapSyncDef.RecentSyncUtc = DateTime.UtcNow;
                        // RecentSyncUtc is already set when this check runs, so even a failed
                        // connection changes the in-memory stamp.
                        if (_ldapConnector.Connect(LdapSyncDef, _ldapDomain))
                        {
                            _bravaTiaConnector.Connect(LdapSyncDef);
                            // The scan, the database save and SyncData must run in this order:
                            // SyncData consumes the DTO result built by the save.
                            var syncScanResult = MakeSyncStructure();
                            var syncStructureResult = UpdateLdapStructureInDb(syncScanResult);
                            SyncData(syncStructureResult);
                            LogLdapInfo($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Finished synchronization. elapsed:{sw.Elapsed}.");
                        }
                        else
                        {
                            LogLdapError(
                                $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Could not run synchronization of sync because ldap server are not available");
                        }
                    }
                    else
                    {
                        LogLdapError(
                            $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Ldap group synchronization licensing expired. Sync: {LdapSyncDef.Name} of type: {(LdapSyncType)LdapSyncDef.SyncType} will not be carried out");
                    }
                }
                catch (Exception e)
                {
                    LogLdapError($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to run synchronization. elapsed:{sw.Elapsed}.", e);
                }
                finally
                {
                    // Restarts the timer that the Elapsed handler stopped; skipped once Stop has
                    // set Stopped, and when the timer is already running, for example after a
                    // queued run that the timer did not trigger.
                    if (!_syncTimer.Enabled && !Stopped)
                    {
                        _syncTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the scan mode, logs the entity count, and rethrows after logging any failure so
        /// Synchronize's catch reports it.
        /// </summary>
        private SyncScanResult MakeSyncStructure()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // BravatiaUsersOnly 1 scans only users whose names are already known in the
                // database. Any other value runs a full structure scan.
                SyncScanResult syncScanResult =
                    LdapSyncDef.BravatiaUsersOnly == 1 ? SyncActiveUsersStructure() : SyncStructure();

                Logger.Info(
                    $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Finished making ldap structure (Ldap entities {syncScanResult.Entities.Count}). elapsed:{sw.Elapsed}");

                return syncScanResult;
            }
            catch (Exception exception)
            {
                Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed make ldap structure. elapsed:{sw.Elapsed}",
                    exception);
                throw;
            }
        }

        /// <summary>
        /// Writes to the log and also raises a console alert of Notice severity with the same
        /// message.
        /// </summary>
        private static void LogLdapInfo(string message)
        {
            Logger.Info(message);
            ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Notice, AlertSource.LDAP);
        }

        /// <summary>
        /// Writes to the log with the optional exception and raises a console alert of Alert
        /// severity; the exception is not included in the alert.
        /// </summary>
        private static void LogLdapError(string message, Exception exception = null)
        {
            Logger.Error(message, exception);
            ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Alert, AlertSource.LDAP);
        }

        /// <summary>
        /// Loads the stored sync entity DTOs for this definition and scans LDAP only for users
        /// whose names the database already holds, in non-preview mode.
        /// </summary>
        private SyncScanResult SyncActiveUsersStructure()
        {
            IList<LdapSyncEntityDto> dbSyncEntities = _bravaTiaConnector.GetLdapSyncEntityDtos(LdapSyncDef);
            return GetActiveUsersSyncScanResult(dbSyncEntities, false);
        }

        /// <summary>
        /// Shared by the active-users run and the preview: reads all user names from the database,
        /// logs the count (and every name at debug level), then asks the LDAP connector for
        /// matching users.
        /// </summary>
        private SyncScanResult GetActiveUsersSyncScanResult(IList<LdapSyncEntityDto> dbSyncEntities, bool isPreview)
        {
            Stopwatch sw = Stopwatch.StartNew();
            var names = _bravaTiaConnector.GetAllJalderenUserNames();
            sw.Stop();
            Logger.Info(
                $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Loaded {names.Length} ACTIVE users from DATABASE. elapsed: {sw.Elapsed}");
            if (Logger.IsDebugEnabled)
            {
                var usernamesMessage =
                    $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Usernames: ({string.Join(",", names)}). elapsed:{sw.Elapsed}";
                Logger.Debug(usernamesMessage);
            }

            // Blocks the calling thread on the asynchronous LDAP query until it completes.
            return _ldapConnector.GetActiveUsers(dbSyncEntities, names, isPreview).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Loads one stored sync entity by id, fetches just that entry from LDAP, and runs the same
        /// database diff and save as a full run; errors are logged and rethrown, and the elapsed
        /// time is logged either way.
        /// </summary>
        private SyncStructureResult SyncAnEntity(int entityId)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                LdapSyncEntityDto syncEntityDto = _bravaTiaConnector.GetLdapSyncEntity(entityId, LdapSyncDef);
                SyncScanResult syncScanResult = _ldapConnector.GetLdapEntity(syncEntityDto);
                return UpdateLdapStructureInDb(syncScanResult);
            }
            catch (Exception exception)
            {
                Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] Failed sync entity", exception);
                throw;
            }
            finally
            {
                Logger.Info($"[{LdapSyncDef.Id},{LdapSyncDef.Name},{entityId}] SyncAnEntity finished. elapsed: {sw.Elapsed}");
            }
        }

        /// <summary>
        /// Wraps SyncDataCore and swallows its exceptions after logging, so a failure while
        /// applying data does not undo the database structure already saved by
        /// UpdateLdapStructureInDb.
        /// </summary>
        private void SyncData(SyncStructureResult syncStructureResult)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                SyncDataCore(syncStructureResult);
            }
            catch (Exception e)
            {
                Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to Sync Data for sync. elapsed:{sw.Elapsed}", e);
            }
            finally
            {
                Logger.Info($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Finished data synchronization. elapsed: {sw.Elapsed}");
            }
        }

        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once UnusedMember.Global
        public void SyncDataCore(SyncStructureResult syncStructureResult)
        {
            // The four steps run in this order: new entities, updated entities, changed sync
            // links, then deleted sync links.
            Logger.Debug($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Start SyncData");

            HandleAddedEntities(syncStructureResult);
            HandleUpdatedEntities(syncStructureResult);
            HandleUpdatedSyncEntities(syncStructureResult);
            HandleDeletedSyncEntities(syncStructureResult);
        }

        /// <summary>
        /// Applies deletions one sync entity at a time, each with its own session and transaction;
        /// a failure rolls back only that item and the loop continues.
        /// </summary>
        private void HandleDeletedSyncEntities(SyncStructureResult syncStructureResult)
        {
            if (syncStructureResult.DeletedSyncEntities == null || syncStructureResult.DeletedSyncEntities.Count <= 0)
            {
                return;
            }

            foreach (var syncEntity in syncStructureResult.DeletedSyncEntities)
            {
                using (var session = SessionProducer.Instance.OpenSession())
                using (var tran = session.BeginTransaction())
                {
                    try
                    {
                        _bravaTiaConnector.HandleDeleteSyncEntity(syncEntity, session);
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(
                            $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to handle deletion of sync entity: {syncEntity.Path}",
                            e);
                        tran.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// Applies changed and new sync links, each in its own session and transaction; items whose
        /// ShouldBeSync is false are only logged at debug level.
        /// </summary>
        private void HandleUpdatedSyncEntities(SyncStructureResult syncStructureResult)
        {
            if (syncStructureResult.ChangedSyncEntities == null || syncStructureResult.ChangedSyncEntities.Count <= 0)
            {
                return;
            }

            foreach (var syncEntity in syncStructureResult.ChangedSyncEntities)
            {
                if (syncEntity.ShouldBeSync)
                {
                    using (var session = SessionProducer.Instance.OpenSession())
                    using (var tran = session.BeginTransaction())
                    {
                        try
                        {
                            // Changed links go through the add handler as well, so the same call
                            // serves newly created and updated links.
                            _bravaTiaConnector.HandleAddSyncEntity(syncEntity, session);
                            tran.Commit();
                        }
                        catch (Exception e)
                        {    
                            Logger.Error(
                                $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to handle adding sync entity:{syncEntity.Path}",
                                e);
                            tran.Rollback();
                        }
                    }
                }
                else
                {
                    Logger.DebugFormat(
                        $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Sync entity {syncEntity.Path} should not be sync, so will not be updated.");
                }
            }
        }

        /// <summary>
        /// Adds new entities in two passes: container-like types (Product, Group, Domain, OU,
        /// License) first with no property map, then User and Computer entities with their LDAP
        /// properties; any other type is not handled here.
        /// </summary>
        private void HandleAddedEntities(SyncStructureResult syncStructureResult)
        {
            if (syncStructureResult.NewEntities == null || syncStructureResult.NewEntities.Count <= 0)
            {
                return;
            }

            foreach (var entity in syncStructureResult.NewEntities)
            {
                if (entity.EntityType == LdapEntityType.Product ||
                    entity.EntityType == LdapEntityType.Group        ||
                    entity.EntityType == LdapEntityType.Domain       ||
                    entity.EntityType == LdapEntityType.OU           ||
                    entity.EntityType == LdapEntityType.License)
                {
                    // These calls take no session; how they are persisted is left to the
                    // connector.
                    _bravaTiaConnector.HandleAddEntity(entity, null);
                }
            }

            // Users and computers are handled only after every container in the batch has been
            // handled by the first pass.
            foreach (var entity in syncStructureResult.NewEntities)
            {
                if (entity.EntityType == LdapEntityType.User ||
                    entity.EntityType == LdapEntityType.Computer)
                {
                    Dictionary<string, string> updatedProperties = null;
                    // A user or computer with no entry in EntitiesUpdatedProperties, keyed by
                    // LdapUniqueId, is skipped with a debug message.
                    if (syncStructureResult.EntitiesUpdatedProperties != null &&
                        syncStructureResult.EntitiesUpdatedProperties.TryGetValue(entity.LdapUniqueId,
                            out updatedProperties))
                    {
                        _bravaTiaConnector.HandleAddEntity(entity, updatedProperties);
                    }
                    else
                    {
                        Logger.DebugFormat("No entityProperties for new entity :{0}, LdapUniqueId:{1}",
                            entity.Name,
                            entity.LdapUniqueId);
                    }
                }
            }
        }

        /// <summary>
        /// Applies property updates for changed entities, each in its own session and transaction,
        /// so one failing entity is rolled back and logged while the rest continue.
        /// </summary>
        private void HandleUpdatedEntities(SyncStructureResult syncStructureResult)
        {
            if (syncStructureResult.ChangedEntities == null  || syncStructureResult.ChangedEntities.Count <= 0)
            {
                return;
            }

            foreach (var entity in syncStructureResult.ChangedEntities)
            {
                Dictionary<string, string> updatedProperties = null;
                // Entities with no property map for their LdapUniqueId are skipped and only logged
                // at debug level.
                if (syncStructureResult.EntitiesUpdatedProperties != null &&
                    syncStructureResult.EntitiesUpdatedProperties.TryGetValue(entity.LdapUniqueId,
                        out updatedProperties))
                {
                    using (var session = SessionProducer.Instance.OpenSession())
                    using (var tran = session.BeginTransaction())
                    {
                        try
                        {
                            _bravaTiaConnector.HandleUpdatedEntity(entity, updatedProperties, session);
                            tran.Commit();
                        }
                        catch (Exception e)
                        {
                            Logger.Error(
                                $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to update entity:{entity.Name}, LdapUniqueId:{entity.LdapUniqueId}",
                                e);
                            tran.Rollback();
                        }
                    }
                }
                else
                {
                    Logger.Debug(
                        $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] No entityProperties for updated entity:{entity.Name}, LdapUniqueId:{entity.LdapUniqueId}");
                }
            }
        }

        /// <summary>
        /// Builds the sync logic for this definition from the given stored sync entities and the
        /// preview flag, then runs the LDAP scan with it.
        /// </summary>
        private SyncScanResult LdapScan(bool isPreview, IList<LdapSyncEntityDto> dbSyncEntities)
        {
            SimpleSync ldapLogicSync = SyncLogicFactory.CreateLogic(LdapSyncDef, dbSyncEntities, isPreview);
            return _ldapConnector.GetLdapEntities(LdapSyncDef, ldapLogicSync);
        }

        /// <summary>
        /// Full-scan path for real runs: reads the stored sync entity DTOs, then scans with the
        /// sync logic in non-preview mode.
        /// </summary>
        private SyncScanResult SyncStructure()
        {
            IList<LdapSyncEntityDto> dbSyncEntities = _bravaTiaConnector.GetLdapSyncEntityDtos(LdapSyncDef);
            SimpleSync ldapLogicSync = SyncLogicFactory.CreateLogic(LdapSyncDef, dbSyncEntities, false);
            return _ldapConnector.GetLdapEntities(LdapSyncDef, ldapLogicSync);
        }

        /// <summary>
        /// Maps the four domain collections to DTO lists and packs them, with the property map
        /// passed through unchanged, into the result SyncData consumes.
        /// </summary>
        private static SyncStructureResult CreateSyncStructure(IEnumerable<LdapEntity> newEntities,
            IEnumerable<LdapEntity> changedEntities, IEnumerable<LdapSyncEntity> deletedSyncEntities,
            IEnumerable<LdapSyncEntity> changedSyncEntities,
            Dictionary<string, Dictionary<string, string>> entitiesUpdatedProperties)
        {
            var ldapMapper = new LdapDtoMapper();
            List<LdapEntityDto> newEntitiesDto = newEntities.Select(ldapMapper.Map).ToList();
            List<LdapEntityDto> changedEntitiesDto =
                changedEntities.Select(ldapMapper.Map).ToList();
            List<LdapSyncEntityDto> changedSyncEntitiesDto =
                changedSyncEntities.Select(e => ldapMapper.Map(e)).ToList();
            List<LdapSyncEntityDto> deletedSyncEntitiesDto =
                deletedSyncEntities.Select(e => ldapMapper.Map(e)).ToList();
            var syncStructureResult = new SyncStructureResult(newEntitiesDto, changedEntitiesDto,
                changedSyncEntitiesDto,
                deletedSyncEntitiesDto, entitiesUpdatedProperties);
            return syncStructureResult;
        }

        /// <summary>
        /// Runs the diff-and-save and, whether it succeeds or throws, logs the four result counts;
        /// the counts log empty when the core threw, since the result is still null.
        /// </summary>
        private SyncStructureResult UpdateLdapStructureInDb(SyncScanResult scanResult)
        {
            Logger.Info("start UpdateLdapStructureInDb");
            
            Stopwatch sw = Stopwatch.StartNew();
            SyncStructureResult syncStructureResult = null;
            try
            {
                syncStructureResult = UpdateLdapStructureInDbCore(scanResult);
                return syncStructureResult;
            }
            finally
            {
                var message =
                    $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Finished saving ldap structure in database NEW LDAP entities:{syncStructureResult?.NewEntities?.Count} UPDATE LDAP entities:{syncStructureResult?.ChangedEntities?.Count} CHANGE LDAP Sync entities:{syncStructureResult?.ChangedSyncEntities?.Count} DELETE LDAP Sync entities:{syncStructureResult?.DeletedSyncEntities?.Count}. elapsed:{sw.Elapsed}";
                Logger.Info(message);
            }
        }

        /// <summary>
        /// Diffs the LDAP scan against stored rows in one session and saves the result in two
        /// separate transactions, entities first and sync links second; if the sync link save
        /// fails, the committed entity changes remain.
        /// </summary>
        private SyncStructureResult UpdateLdapStructureInDbCore(SyncScanResult scanResult)
        {
            using (var session = SessionProducer.Instance.OpenSession())
            {
                try
                {
                    // Keyed by LdapUniqueId; two stored entities with the same id make
                    // ToDictionary throw, which the catch logs and rethrows.
                    var dbEntities = _bravaTiaConnector.GetLdapEntities(session).ToDictionary(e => e.LdapUniqueId, e => e);

                    IList<LdapSyncEntity> dbSyncEntities = _bravaTiaConnector.GetLdapSyncEntities(LdapSyncDef, session);


                    LogLdapObjects(dbEntities.Select(e => e.Key), $"DB ENTITIES ({dbEntities.Count})");

                    // New entities are scanned entities whose LdapUniqueId is not yet stored.
                    List<LdapEntity> newEntities = scanResult.Entities.Where(e => !dbEntities.ContainsKey(e.LdapUniqueId))
                        .ToList();
                    // All sync links found in the scan, deduplicated with default equality rather
                    // than the key comparer.
                    LdapSyncEntity[] ldapSyncEntities = scanResult.Entities.SelectMany(e => e.SyncEntities).Distinct()
                        .ToArray();
                    // Despite its name, this holds the stored links that no longer appear in the
                    // scan under the key comparer. Example: stored paths A, B, C and scanned B, C,
                    // D give A, which is deleted below and reported as deleted.
                    List<LdapSyncEntity> changedSyncEntities = dbSyncEntities.Except(scanResult.Entities
                            .SelectMany(e => e.SyncEntities)
                            .Distinct(), _syncEntityKeyComparer)
                        .ToList();
                    // Only links belonging to newly found entities count as new; a stored one with
                    // the same key is excluded.
                    List<LdapSyncEntity> newSyncEntities = newEntities.SelectMany(e => e.SyncEntities)
                        .Except(dbSyncEntities, _syncEntityKeyComparer)
                        .ToList();

                    List<LdapEntity> changedEntities = MakeChangedEntities(scanResult, dbSyncEntities, newEntities,
                        dbEntities);

                    // Must run before the sync link step, so entity rows are committed ahead of
                    // the links that point to them.
                    SaveEntities(session, newEntities, changedEntities);

                    // Scanned links other than the new ones, merged onto their stored rows where a
                    // path matches.
                    List<LdapSyncEntity> changedSyncEntitiesFixed =
                        MakeChangedSyncEntities(dbSyncEntities, ldapSyncEntities, newSyncEntities, dbEntities);

                    SaveSyncEntities(session, dbSyncEntities, changedSyncEntities, newSyncEntities,
                        changedSyncEntitiesFixed);

                    // Reported to SyncData as its changed links, new ones included, so both pass
                    // through HandleUpdatedSyncEntities.
                    var updatedChangedSyncEntities =
                        changedSyncEntitiesFixed.Concat(newSyncEntities).ToList();

                    // Argument order maps the removed-link list into the deleted parameter and the
                    // merged-plus-new list into the changed parameter.
                    var res = CreateSyncStructure(newEntities, changedEntities, changedSyncEntities,
                        updatedChangedSyncEntities, scanResult.EntryProperties);
                    return res;
                }
                catch (Exception exception)
                {
                    Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to update ldap structure in DB.", exception);

                    throw;
                }
            }
        }

        /// <summary>
        /// Logs the three link lists at debug level, then in one transaction deletes, adds and
        /// updates links and updates the sync definition; any failure rolls back all of it and
        /// rethrows.
        /// </summary>
        private void SaveSyncEntities(ISession session, IList<LdapSyncEntity> dbSyncEntities,
            List<LdapSyncEntity> deletedSyncEntities,
            List<LdapSyncEntity> newSyncEntities, List<LdapSyncEntity> changedSyncEntities)
        {
            LogLdapObjects(newSyncEntities.Select(e => e?.Path),
                $"NEW SYNC LDAP ENTITIES ({newSyncEntities.Count})");
            LogLdapObjects(changedSyncEntities.Select(e => e?.Path),
                $"UPDATE SYNC LDAP ENTITIES ({changedSyncEntities.Count})");
            LogLdapObjects(deletedSyncEntities.Select(e => e?.Path),
                $"DELETE SYNC LDAP ENTITIES ({deletedSyncEntities.Count})");
            using (ITransaction tran = session.BeginTransaction())
            {
                try
                {
                    // Deletions run first, then adds, then updates.
                    DeleteSyncEntities(session, deletedSyncEntities, dbSyncEntities);
                    AddSyncEntities(session, newSyncEntities);
                    UpdateSyncEntities(session, changedSyncEntities);

                    // Updating sync DEF after synchronization
                    LdapSyncDef.NextRunTime = _configLdapSyncDefRepository.GetById(LdapSyncDef.Id).NextRunTime;
                    // NextRunTime is reloaded from the repository first, because
                    // GetIntervalInMillisec writes it there directly; updating the in-memory
                    // definition without this would overwrite it with an older value.
                    // RecentSyncUtc set at run start is saved here too.
                    session.Update(LdapSyncDef);

                    tran.Commit();
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    Logger.Error(
                        $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Rollback transaction for Update Ldap Structure In DB due to exception while update ldap data in DB",
                        e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds new and updates changed entities in one transaction; on failure it rolls back, logs
        /// and rethrows, which aborts the whole structure save.
        /// </summary>
        private void SaveEntities(ISession session, List<LdapEntity> newEntities, List<LdapEntity> changedEntities)
        {
            if (Logger.IsDebugEnabled)
            {
                LogLdapObjects(newEntities.Select(e => e.LdapUniqueId), $"NEW LDAP ENTITIES ({newEntities.Count})");
                LogLdapObjects(changedEntities.Select(e => e.LdapUniqueId),
                    $"UPDATE LDAP ENTITIES ({changedEntities.Count})");
            }

            using (ITransaction tran = session.BeginTransaction())
            {
                try
                {
                    AddEntities(session, newEntities);
                    UpdateEntities(session, changedEntities);
                    tran.Commit();
                }
                catch (Exception e)
                {

                    tran.Rollback();
                    Logger.Error(
                        $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Rollback transaction for Update Ldap Structure In DB due to exception while update ldap data in DB",
                        e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Takes the scanned links that are not new and returns them merged with their stored rows,
        /// so existing rows are updated in place and unmatched ones are new objects flagged for
        /// sync.
        /// </summary>
        private List<LdapSyncEntity> MakeChangedSyncEntities(IList<LdapSyncEntity> dbSyncEntities,
            LdapSyncEntity[] ldapSyncEntities, List<LdapSyncEntity> newSyncEntities,
            IDictionary<string, LdapEntity> dbEntities)
        {
            // Uses the key comparer, so a scanned link whose key matches a new one is dropped even
            // if it is another instance.
            var changedSyncEntities = ldapSyncEntities
                .Except(newSyncEntities, _syncEntityKeyComparer).ToList();

            IEnumerable<LdapSyncEntity> syncEntities = FillPropertiesFromDbEntities(dbSyncEntities, changedSyncEntities, dbEntities);

            return syncEntities.ToList();
        }

        /// <summary>
        /// Returns scanned entities whose data differs from the stored copy, plus stored entities
        /// still unlinked to an application object, with stored rows substituted where they exist.
        /// </summary>
        private List<LdapEntity> MakeChangedEntities(SyncScanResult scanResult,
            IEnumerable<LdapSyncEntity> dbSyncEntities, IEnumerable<LdapEntity> newEntities,
            IDictionary<string, LdapEntity> dbEntities)
        {
            // Intersect yields the stored instances whose data the data comparer finds equal to a
            // scanned entity, i.e. the entities that have not changed.
            List<LdapEntity> changedDataEntities = dbSyncEntities.Select(e => e.Entity).Distinct()
                .Intersect(scanResult.Entities, _entityDataComparer).ToList();

            // Unchanged entities marked ShouldSync but with no BravatiaObjectId are forced into
            // the changed list so they get linked again.
            var brokenEntities =
                changedDataEntities.Where(le => le.BravatiaObjectId == null && le.ShouldSync).ToList();
            Logger.DebugFormat("Found [{0}] broken entities (that are not linked to bravatia objects)",
                brokenEntities.Count);

            // Example: scanned X (unchanged), Y (data differs) and Z (new), plus an unchanged
            // stored W with no object id; X and Z drop out, leaving Y and W.
            List<LdapEntity> changedEntities =
                scanResult.Entities
                    .Except(changedDataEntities, _entityKeyComparer)
                    .Except(newEntities, _entityKeyComparer)
                    .Concat(brokenEntities)
                    .Distinct()
                    .ToList();

            // The iterator is lazy; the ToList below is what runs its updates on the stored rows.
            var entity = FillPropertiesFromDbEntities(changedEntities, dbEntities);
      
            return entity.ToList();
        }

        /// <summary>
        /// Lazily merges each scanned link with its stored row matched by case-insensitive path:
        /// the stored row keeps its ShouldBeSync and takes the scanned relation, parent, children
        /// and definition, plus a fresh LastSyncDate; an unmatched link is returned as is with
        /// ShouldBeSync '1'.
        /// </summary>
        private IEnumerable<LdapSyncEntity> FillPropertiesFromDbEntities(IList<LdapSyncEntity> dbSyncEntities, List<LdapSyncEntity> changedSyncEntities, IDictionary<string, LdapEntity> dbEntities)
        {
            foreach (var changedSyncEnt in changedSyncEntities)
            {
                // Copies the stored entity id onto the scanned link's entity so saving the link
                // refers to the existing row.
                var changedEnt = dbEntities.GetValueOrDefault(changedSyncEnt.Entity.LdapUniqueId);
                if (changedEnt != null)
                {
                    changedSyncEnt.Entity.Id = changedEnt.Id;
                }

                // Linear search per link, so the cost grows with the product of changed and stored
                // link counts.
                var dbSyncEntity = dbSyncEntities.FirstOrDefault(de =>
                    de.Path.Equals(changedSyncEnt.Path, StringComparison.OrdinalIgnoreCase));
                if (dbSyncEntity != null)
                {
                    //update changed values                            
                    changedSyncEnt.ShouldBeSync = dbSyncEntity.ShouldBeSync;
                    // The scanned values overwrite the stored row, which is the instance returned
                    // and later updated in the session.
                    dbSyncEntity.RelationBuiltInBravaTia = changedSyncEnt.RelationBuiltInBravaTia;
                    dbSyncEntity.LastSyncDate = LdapSyncDef.RecentSyncUtc ?? DateTime.UtcNow;
                    dbSyncEntity.LdapSyncDef = changedSyncEnt.LdapSyncDef;
                    dbSyncEntity.ParentLdapSyncEntity = changedSyncEnt.ParentLdapSyncEntity;
                    dbSyncEntity.ChildSyncEntities = changedSyncEnt.ChildSyncEntities;

                    yield return dbSyncEntity;
                }
                else
                {
                    // An unmatched link is treated as newly selected for synchronization.
                    changedSyncEnt.ShouldBeSync = '1';
                    yield return changedSyncEnt;
                }
            }
        }

        /// <summary>
        /// Lazily replaces each scanned entity with its stored row, updated with the scanned name,
        /// type and sync time; an entity not stored is returned as is with ShouldBeSync '1'.
        /// </summary>
        private IEnumerable<LdapEntity> FillPropertiesFromDbEntities(IEnumerable<LdapEntity> changedEntities, IDictionary<string, LdapEntity> dbEntities)
        {
            foreach (var ent in changedEntities)
            {
                LdapEntity changedEnt = dbEntities.GetValueOrDefault(ent.LdapUniqueId);

                if (changedEnt != null)
                {
                    // A type change clears the application object link. Example: stored Group with
                    // object id 12 scanned as an OU gets a null object id and type OU.
                    changedEnt.BravatiaObjectId = ent.EntityType == changedEnt.EntityType ? changedEnt.BravatiaObjectId : null;
                    changedEnt.LastSyncDate = LdapSyncDef.RecentSyncUtc ?? DateTime.UtcNow;
                    changedEnt.Name = ent.Name;
                    ent.ShouldBeSync = changedEnt.ShouldBeSync;
                    changedEnt.EntityType = ent.EntityType;
                    // Returning the stored instance lets the session update that existing row
                    // instead of inserting a copy.
                    yield return changedEnt;
                }
                else
                {
                    ent.ShouldBeSync = '1';
                    yield return ent;
                }
            }
        }

        /// <summary>
        /// Debug-only dump of ids or paths under a header, framed by separator lines, with each
        /// line prefixed by the sync id and name.
        /// </summary>
        private void LogLdapObjects(IEnumerable<string> dbObjectsIds, string header)
        {
            if (Logger.IsDebugEnabled)
            {
                var str = $"[{LdapSyncDef.Id},{LdapSyncDef.Name}] ";
                Logger.Debug(str + header);
                Logger.Debug(str + "_______________________________________________________________________________");
                foreach (var id in dbObjectsIds)
                {
                    Logger.Debug(str + id);
                }

                Logger.Debug(str + "_______________________________________________________________________________");
            }
        }

        /// <summary>
        /// Skips the repository call when the list is empty; otherwise adds all items within the
        /// caller's session and transaction.
        /// </summary>
        private void AddSyncEntities(ISession session, IList<LdapSyncEntity> syncEntities)
        {
            if (syncEntities.Count > 0)
            {
                var repository = new LdapSyncEntityRepository();
                repository.Add(session, syncEntities);
            }
        }

        private void UpdateSyncEntities(ISession session, IList<LdapSyncEntity> syncEntities)
        {
            if (syncEntities.Count > 0)
            {
                var repository = new LdapSyncEntityRepository();
                repository.Update(session, syncEntities);
            }
        }

        /// <summary>
        /// Deletes the stored rows whose path exactly matches, case-sensitively, each removed link;
        /// a failing delete is logged and the loop continues.
        /// </summary>
        private void DeleteSyncEntities(ISession session, IList<LdapSyncEntity> deletedSyncEntities,
            IList<LdapSyncEntity> dbSyncEntities)
        {
            foreach (var syncEnt in deletedSyncEntities)
            {
                var dbSyncEntity = dbSyncEntities.FirstOrDefault(de => de.Path == syncEnt.Path);
                if (dbSyncEntity != null)
                {
                    try
                    {
                        session.Delete(dbSyncEntity);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Cant delete sync ent {dbSyncEntity.Path}", exception);
                    }
                }
            }
        }

        /// <summary>
        /// New entities are stamped with the run's RecentSyncUtc, or the current UTC time when it
        /// is unset.
        /// </summary>
        private void AddEntities(ISession session, IList<LdapEntity> entities)
        {
            if (entities.Count > 0)
            {
                var repository = new LdapEntityRepository();
                repository.Add(session, entities, LdapSyncDef.RecentSyncUtc ?? DateTime.UtcNow);
            }
        }

        private void UpdateEntities(ISession session, IList<LdapEntity> entities)
        {
            if (entities.Count > 0)
            {
                var repository = new LdapEntityRepository();
                repository.Update(session, entities);
            }
        }

        /// <summary>
        /// Runs the LDAP scan in preview mode under the shared lock and returns every sync link
        /// found, flattened across entities; nothing is diffed or saved to the database here.
        /// Returns null when LDAP cannot be reached or anything throws.
        /// </summary>
        public IList<LdapSyncEntity> BuildPreview()
        {
            lock (_syncRunning)
            {
                Stopwatch sw = Stopwatch.StartNew();

                Logger.Info($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Start Build Preview of sync ");

                try
                {
                    // The recentSync time is set to the beginning of the sync. --> in order to set it to the values from LDAP query time.
                    LdapSyncDef.RecentSyncUtc = DateTime.UtcNow;
                    // RecentSyncUtc has already been overwritten in memory at this point, even
                    // though the preview saves nothing.
                    if (_ldapConnector.Connect(LdapSyncDef, _ldapDomain))
                    {
                        _bravaTiaConnector.Connect(LdapSyncDef);
                        IList<LdapSyncEntityDto> dbSyncEntities = _bravaTiaConnector.GetLdapSyncEntityDtos(LdapSyncDef);
                        SyncScanResult ldapScanResult = LdapSyncDef.BravatiaUsersOnly == 1
                            ? GetActiveUsersSyncScanResult(dbSyncEntities, true)
                            : LdapScan(isPreview: true, dbSyncEntities: dbSyncEntities);

                        // Links are not deduplicated, so a link attached to several scanned
                        // entities appears once for each of them.
                        var previewResult = ldapScanResult.Entities.SelectMany(e => e.SyncEntities).ToList();

                        Logger.Info($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Finished Build Preview of sync. elapsed: {sw.Elapsed}");

                        return previewResult;
                    }

                    Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Could not run preview because can not connect to Ldap server");
                }
                catch (Exception e)
                {
                    Logger.Error($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Failed to run preview of sync .", e);
                }

                return null;
            }
        }

        /// <summary>
        /// Stops scheduling: with Stopped set, a concurrent Elapsed handler will not queue another
        /// run and Synchronize's finally block will not restart the timer.
        /// </summary>
        internal void Stop()
        {
            Logger.Info($"[{LdapSyncDef.Id},{LdapSyncDef.Name}] Stop synchronizer");
            // Set before stopping the timer so a handler already in progress sees the flag.
            Stopped = true;
            _syncTimer.Stop();
        }

        #endregion
    }
}
