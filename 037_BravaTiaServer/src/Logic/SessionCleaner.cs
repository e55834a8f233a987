/*
 * Runs background cleanup for one customer on three System.Timers.Timers. The first fires every
 * minute: it removes expired login sessions and ages out the shared permission cache, and on its
 * first tick it also empties the temporary tables. The second starts after one second and then
 * fires hourly to delete unused borrow audit records. The third starts after one second and then
 * fires daily to delete week-old alerts and old active-agent users. Each handler disables its
 * timer while it works and re-enables it only if Stop has not set the stop flag.
 * UserPermissionCache keeps permission lookups by user and resource with their last access time,
 * so CleanSessions can drop entries left idle.
 */
#region

using System;
using System.Timers;
using log4net;
using NHibernate;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Properties;

#endregion

namespace BravaTia.Server.Logic
{    /// <summary>
     /// Contains timers that implements SW checkout removal for sessions that ended
     /// while the BravaTia messaging system was unavailable, and cleaning sessions
     /// for which Checkouts were not removed due to a problem of the license server
     /// </summary>
    public class SessionCleaner
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(SessionCleaner));
       
        private Timer _sessionCleanerTimer;        
        private Timer _sessionCleanerHourlyTimer;
        private Timer _sessionCleanerDailyTimer;        
        /// <summary>
        /// Set only by Stop. Each handler checks it before and after its work, so a run in progress
        /// does not re-enable its timer.
        /// </summary>
        private bool _shouldStop;
        /// <summary>
        /// Static, so one hourly gate is shared by every SessionCleaner instance. Its default value
        /// is DateTime.MinValue, which makes the first CleanSessions call clear the cache at once.
        /// </summary>
        private static DateTime _lastDeletesCache;
        private string _customerName;
        /// <summary>
        /// Read from configuration on every access, so changing use_acl takes effect on the next
        /// minute tick without a restart.
        /// </summary>
        private bool UseACL
        {
            get
            {
                return CustomerMapper.Map[_customerName].Config.GetBool("use_acl");
            }
        }
        /// <summary>
        /// Cleared after the first attempt at emptying the temporary tables, whether the deletes
        /// succeeded or not, so they are tried only once per instance.
        /// </summary>
        private bool _isStartUP = true;

        internal SessionCleaner(string custName)
        {
            _customerName = custName;
        }

        /// <summary>
        /// The finalizer only disposes the minute timer. The hourly and daily timers are not
        /// touched here.
        /// </summary>
        ~SessionCleaner()
        {
            StopSessionCleanerTimer();
        }

        private void StopSessionCleanerTimer()
        {
            if (_sessionCleanerTimer != null)
            {
                _logger.Info("Stopping session cleaner Timer");
                _sessionCleanerTimer.Dispose();                
            }
        }

        /// <summary>
        /// Timer creation failures are logged and not rethrown. CleanSessions still runs once,
        /// synchronously, after the try block, so sessions are cleaned at start even if no timer
        /// was created.
        /// </summary>
        public void StartSessionCleanerTimer()
        {
            try
            {
                _logger.Info($"StartSessionCleanerTimer config val useAcl = {UseACL}");

                // The minute timer keeps its 60-second interval. The hourly and daily timers below
                // start at one second so their first runs happen right after start.
                _sessionCleanerTimer = new Timer(60000);
                _sessionCleanerTimer.Elapsed += SessionCleanerTimer_Elapsed;
                _sessionCleanerTimer.Enabled = true;
                _sessionCleanerTimer.Start();
                
                _sessionCleanerHourlyTimer = new Timer(1000);
                _sessionCleanerHourlyTimer.Elapsed += SessionCleanerHourlyTimer_Elapsed;
                _sessionCleanerHourlyTimer.Enabled = true;
                _sessionCleanerHourlyTimer.Start();

                _sessionCleanerDailyTimer = new Timer(1000);
                _sessionCleanerDailyTimer.Elapsed += SessionCleanerDailyTimer_Elapsed;
                _sessionCleanerDailyTimer.Enabled = true;
                _sessionCleanerDailyTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Fatal("StartSessionCleanderTimer failed", ex);
            }
            CleanSessions();
        }

        private void SessionCleanerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "SessionCleanerTimer Thread";
            // Disabling the timer first keeps a slow clean from overlapping the next 60-second
            // tick on another pool thread.
            _sessionCleanerTimer.Enabled = false;
            if (!_shouldStop)
            {
                CleanSessions();
                // Runs on every minute tick but does real work only on the first one, about 60
                // seconds after start.
                CleanTMPTables();

                if (!_shouldStop)
                {
                    _sessionCleanerTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Use to clean tables where need to add an hourly job
        /// </summary>
        private void SessionCleanerHourlyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "SessionCleanerHourlyTimer Thread";
            _sessionCleanerHourlyTimer.Enabled = false;
            if (!_shouldStop)
            {
                CleanBorrowAuditLogTable();

                // 3600000 ms is 60 × 60 × 1000, one hour. The interval is set only after the first
                // one-second tick.
                if (_sessionCleanerHourlyTimer.Interval != 3600000)
                {
                    _sessionCleanerHourlyTimer.Interval = 3600000;
                }

                if (!_shouldStop)
                {
                    _sessionCleanerHourlyTimer.Enabled = true;
                }
            }
        }

        private void SessionCleanerDailyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "SessionCleanerDailyTimer Thread";
            _sessionCleanerDailyTimer.Enabled = false;
            if (!_shouldStop)
            {
                RemoveOldAlerts();
                RemoveOldActiveAgentUsers();

                // 24 × 60 × 60 × 1000 = 86400000 ms, one day.
                int dailyTimerInterval = (24 * 60 * 60 * 1000);
                if (_sessionCleanerDailyTimer.Interval != dailyTimerInterval)
                {
                    _sessionCleanerDailyTimer.Interval = dailyTimerInterval;
                }

                if (!_shouldStop)
                {
                    _sessionCleanerDailyTimer.Enabled = true;
                }
            }
        }

        private void RemoveOldAlerts()
        {
            try
            {
                // The cutoff is seven days back, cut to midnight. For example, at 15:30 UTC the
                // value seven days earlier at 15:30 becomes 00:00 that day, so records dated that
                // day but after midnight are kept.
                DateTime nowUtc = DateTime.UtcNow.AddDays(-7);
                DateTime nowSql = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day);
                AlertRepository alertRepository = new AlertRepository(_customerName);
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                // Both repositories get the same cutoff. If the first delete throws, the console
                // alerts are not deleted on this run.
                alertRepository.DeleteOlderThan(nowSql);
                consoleAlertRepository.DeleteOlderThan(nowSql);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete old alerts", ex);
            }
        }

        private void RemoveOldActiveAgentUsers()
        {
            try
            {
                CustomerMapper.Map[_customerName].ActiveAgentUserService.DeleteOld();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete old active agent users", ex);
            }
        }

        /// <summary>
        /// Does nothing unless use_acl is true. Exceptions are logged, and the next minute tick
        /// retries.
        /// </summary>
        private void CleanSessions()
        {
            try
            {
                if (UseACL)
                {
                    // Clears the cache at most once an hour. The clear removes only entries not
                    // read in the last two hours, so entries in recent use survive.
                    if ((DateTime.Now.Subtract(_lastDeletesCache) > new TimeSpan(1, 0, 0)))
                    {
                        ResourceManager._userPermissionCache.ClearRecent(new TimeSpan(2, 0, 0));
                        _lastDeletesCache = DateTime.Now;
                    }

                    var config = CustomerMapper.Map[_customerName].Config;
                    // easyadmin_session_lifetime is in minutes, and its default of 0 turns session
                    // expiry off.
                    double euAdminLifetime = config.GetDouble("easyadmin_session_lifetime", 0);

                    if (euAdminLifetime != 0)
                    {
                        LoginSessionService loginSessions = CustomerMapper.Map[_customerName].LoginSessions;
                        // Example: with a lifetime of 30, sessions from before UtcNow minus 30
                        // minutes are removed. The guest-account setting is passed on to
                        // RemoveSessions.
                        DateTime deleteBefore = DateTime.UtcNow.AddMinutes(-euAdminLifetime);
                        bool enableGuestAccount = config.GetEnableGuestAccount();
                        loginSessions.RemoveSessions(deleteBefore, enableGuestAccount, _logger);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error performing session cleaning", ex);
            }
        }

        private void CleanBorrowAuditLogTable()
        {
            try
            {
                var logAuditActionRepository = new LogAuditActionRepository(_customerName);
                logAuditActionRepository.DeleteBorrowsNotInUse();
            }
            catch (Exception ex)
            {
                _logger.Error("Error trying to delete jalderen_log_borrow_actions records", ex);
            }
        }

        private void CleanTMPTables()
        {
            try
            {

                if (_isStartUP)
                    {

                        // Delete content (not drop) for tmp tables
                        string deleteCommandDialect;
                        // Firebird gets DELETE FROM and other database types get TRUNCATE TABLE.
                        // Both empty a table without dropping it.
                        var dbType = SessionProducer.Instance.DBType;
                        if (dbType == "Firebird")
                        {
                            deleteCommandDialect = "DELETE FROM {0}";
                        }
                        else
                        {
                            deleteCommandDialect = "TRUNCATE TABLE {0}";
                        }

                        try
                        {
                        // Each table is emptied in its own session and its own try/catch, so a
                        // failure on one table does not stop the other two.
                        using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                        {
                            
                            string fullDeleteCommand = string.Format(deleteCommandDialect, Tables.JALDEREN_TMP_TIMES);
                            ISQLQuery deleteQuery = session.CreateSQLQuery(fullDeleteCommand);
                            deleteQuery.ExecuteUpdate();
                        }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error trying to delete jalderen_tmp_times records", ex);
                        }
                    
                        try
                        {
                            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                            {
                                string fullDeleteCommand = string.Format(deleteCommandDialect, Tables.JALDEREN_TMP_LEVELS);
                                ISQLQuery deleteQuery = session.CreateSQLQuery(fullDeleteCommand);
                                deleteQuery.ExecuteUpdate();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error trying to delete jalderen_tmp_levels records", ex);
                        }

                        try
                        {
                            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                            {
                                string fullDeleteCommand = string.Format(deleteCommandDialect, Tables.JALDEREN_TMP_AD_GRP_USRS);                                
                                ISQLQuery deleteQuery = session.CreateSQLQuery(fullDeleteCommand);
                                deleteQuery.ExecuteUpdate();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error trying to delete jalderen_tmp_ad_grp_usrs records", ex);
                        }
                    _isStartUP = false;
                    }
                        
            }
            catch (Exception ex)
            {
                _logger.Error("Error cleaning temporary tables", ex);
            }

        }

        /// <summary>
        /// Starts all three timers and runs one session clean at once. Calling it again creates new
        /// timers and leaves the earlier ones running.
        /// </summary>
        internal void Start()
        {
            StartSessionCleanerTimer();
        }
        /// <summary>
        /// Stops the timers without disposing them. The flag is set first, so a handler already
        /// running sees it and does not re-enable its timer.
        /// </summary>
        internal void Stop()
        {
            _shouldStop = true;
            if (_sessionCleanerTimer != null)
            {
                _sessionCleanerTimer.Stop();
            }
            if (_sessionCleanerHourlyTimer != null)
            {
                _sessionCleanerHourlyTimer.Stop();
            }
            if (_sessionCleanerDailyTimer != null)
            {
                _sessionCleanerDailyTimer.Stop();
            }
        }
    }

    /// <summary>
    /// Class which caches user/resource permissions, prevent sending too many queries to DB
    /// </summary>
    public class UserPermissionCache
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(UserPermissionCache));

        /// <summary>
        /// Keys are strings built from the user id and resource name. Values are
        /// VO.UserPermissionCacheItem objects that carry their last access time.
        /// </summary>
        private System.Collections.Hashtable _hash;

        public UserPermissionCache()
        {
            _hash = new System.Collections.Hashtable();
        }        

        /// <summary>
        /// The existence check and the insert run under one lock, so two threads adding the same
        /// key cannot both reach Hashtable.Add, which would throw on a duplicate. A second Add for
        /// an existing key is ignored and does not replace its permission.
        /// </summary>
        public void Add(int userID, string resourceName, ACLPermissionType permission)
        {
            try
            {
                lock (_hashLocker)
                {
                    if (!this.Contains(userID, resourceName))
                    {
                        VO.UserPermissionCacheItem item = new VO.UserPermissionCacheItem(userID, resourceName, permission);
                        // Both parts are trimmed. For example, user 42 with resource " Reports "
                        // gives the key "42_Reports", the same key Get and Contains build.
                        string key = userID.ToString().Trim() + "_" + resourceName.Trim();
                        _hash.Add(key, item);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add resource to cache, user id: " + userID.ToString() + " resource name: "+ resourceName, ex);
            }
        }

        /// <summary>
        /// Returns null when the entry is absent or when lookup fails, for example on a null
        /// resource name, which throws on Trim and is logged.
        /// </summary>
        public VO.UserPermissionCacheItem Get(int userID, string resourceName)
        {
            VO.UserPermissionCacheItem result = null;
            try
            {
                if (this.Contains(userID, resourceName))
                {
                    string key = userID.ToString().Trim() + "_" + resourceName.Trim();
                    VO.UserPermissionCacheItem item = (VO.UserPermissionCacheItem)_hash[key];
                    // Reading an entry refreshes its access time and stores it back, so
                    // ClearRecent treats it as recently used.
                    item.RecentAccessTime = DateTime.Now;
                    _hash[key] = item;
                    result = item;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get ACLPermissionType for user id: " + userID.ToString() + " and resource name: "+ resourceName, ex);
            }
            return result;
        }

        /// <summary>
        /// Takes no lock and catches nothing, so a null resource name throws to the caller here.
        /// </summary>
        public bool Contains(int userID, string resourceName)
        {
            string key = userID.ToString().Trim() + "_" + resourceName.Trim();
            return _hash.ContainsKey(key);
        }

        public void Clear()
        {
            _hash.Clear();
        }

        /// <summary>
        /// Removes every entry whose last access is older than the given span. For example, with a
        /// span of two hours, an entry last read three hours ago is removed.
        /// </summary>
        public void ClearRecent(TimeSpan time)
        {
            string keyItem = "";
            // The lock statement covers the whole try block, so Add cannot insert entries during
            // the scan and removal.
            lock (_hashLocker)
            try
            {
                // Keys are collected first and removed afterwards, because removing from a
                // Hashtable while enumerating it makes the enumerator throw.
                System.Collections.Generic.List<string> keysToDelete = new System.Collections.Generic.List<string>();
                // goes over the hashtable and remove all old items
                foreach (System.Collections.DictionaryEntry entry in _hash)
                {
                    keyItem = (string)entry.Key;
                    VO.UserPermissionCacheItem item = (VO.UserPermissionCacheItem)_hash[keyItem];
                    if ((System.DateTime.Now.Subtract(item.RecentAccessTime)) > time)
                    {// if item does not recently used, remove it
                        keysToDelete.Add(keyItem);
                    }
                }

                foreach (string key in keysToDelete)
                {
                    _hash.Remove(key);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to clear recent in cache", ex);
            }
        }

        /// <summary>
        /// Static, so every UserPermissionCache instance shares this one lock object.
        /// </summary>
        private static object _hashLocker = new object();
    }
}
