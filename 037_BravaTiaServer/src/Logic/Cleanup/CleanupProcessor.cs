/*
 * Runs one customer's cleanup jobs of three kinds (license history over a time range, groups, and
 * users), each driven by its own System.Timers timer so the work leaves the caller's thread.
 * CleanData routes a request by type, and the starter either counts rows and adds a new
 * DataCleanup progress record, or, when the request already carries TotalRecords, loads the
 * existing record by process name and resumes from its handled count. History work advances one
 * window of at most a day per timer tick, each deleted in one NHibernate transaction, with the
 * handled count and window end written back after the commit. Group and user work each run in a
 * single tick: groups go through a DalChunkProcessor sized by the configured DeleteChunkSize,
 * users are deleted in batches of 1000, and the progress record is updated as they go. Stop sets a
 * flag and stops all timers.
 */
using log4net;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Repositories;
using static BravaTia.Server.DAL.Tables;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using BravaTia.Server.Logic.Alerts;
using SeltaNo.Shared.AppConfig;
using ISession = NHibernate.ISession;

namespace BravaTia.Server.Logic.Cleanup
{
    public class CleanupProcessor
    {
        private string _customerName;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// MinValue means no window has been computed yet; the first tick replaces it with the
        /// resume point or the requested start, and each later tick adds one day.
        /// </summary>
        private DateTime _processHistoryStartTime = DateTime.MinValue;
        /// <summary>
        /// End of the current window: either the request end or the window start plus one day,
        /// whichever the 24-hour check picks.
        /// </summary>
        private DateTime _processHistoryEndTime = DateTime.MaxValue;
        private System.Timers.Timer _historyCleanerTimer;
        private System.Timers.Timer _groupsCleanupTimer;
        private System.Timers.Timer _usersCleanupTimer;
        /// <summary>
        /// Set only by Stop; read at the start of every tick and again before the history timer is
        /// re-armed.
        /// </summary>
        private bool _shouldStop;
        private CleanupDataRequest _historyRequest;
        private CleanupDataRequest _usersRequest;
        private CleanupDataRequest _groupsRequest;
        private DAL.Domain.DataCleanup _historyDataCleanup;
        private DAL.Domain.DataCleanup _groupsDataCleanup;
        private DAL.Domain.DataCleanup _usersDataCleanup;
        /// <summary>
        /// History handled-row total; seeded from NumberOfRecordsHandled when resuming and
        /// increased by each window's row count before it is saved.
        /// </summary>
        private int _historyProcessedRecords;
        private int _groupsProcessedRecords;
        /// <summary>
        /// Users handled-row total, seeded the same way on resume and increased by each batch's
        /// delete result.
        /// </summary>
        private int _usersProcessedRecords;
        /// <summary>
        /// Guard for the history tick, 0 idle and 1 running, changed only through Interlocked so an
        /// overlapping Elapsed call returns at once.
        /// </summary>
        private int _historyTickRunning;
		private readonly DalChunkProcessor _chunkProcessor;
		private readonly IAppConfigJalderen _jalderenConfig;


        /// <summary>
        /// When no config is passed a new AppConfigJalderen is created; its DeleteChunkSize sets
        /// the chunk size used for group deletion.
        /// </summary>
        public CleanupProcessor(string custName, IAppConfigJalderen jalderenConfig = null)
        {
            _customerName = custName;
            _jalderenConfig = jalderenConfig ?? new AppConfigJalderen();
            _chunkProcessor = new DalChunkProcessor(_jalderenConfig.DeleteChunkSize);
        }

        /// <summary>
        /// Handles one history window per tick. The timer is disabled while the window is worked on
        /// so ticks cannot pile up, and it is re-enabled only when the range is not done and Stop
        /// has not been called. Example: StartTime at day 0 00:00 and EndTime at day 2 12:00 give
        /// windows day 0 to day 1, day 1 to day 2, then day 2 00:00 to 12:00 because fewer than 24
        /// hours remain; that last window reaches EndTime, so the record is closed.
        /// </summary>
        private void HistoryCleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Takes the guard; if another tick already holds it, this call returns without
            // touching the timer or any state.
            if (Interlocked.CompareExchange(ref _historyTickRunning, 1, 0) != 0)
            {
                return;
            }

            _historyCleanerTimer.Enabled = false;

            if (!_shouldStop)
            {
                // Restores the one-second pace: a window with no history rows sets the interval to
                // 1 ms so the next day is reached almost at once.
                _historyCleanerTimer.Interval = 1000;

                DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);

                // Timer callbacks run on thread-pool threads, so the name is set only if the
                // thread has none, and the priority is lowered for the deletion work.
                Thread thread = Thread.CurrentThread;
                if (thread.Name == null)
                {
                    thread.Name = "History Cleaning Thread " + _historyRequest.ProcessName;
                }
                thread.Priority = ThreadPriority.Lowest;

                // On the first tick, a ProcessCurrentTime supplied by a restart wins over the
                // user's StartTime so already committed windows are not redone.
                if (_processHistoryStartTime == DateTime.MinValue)
                {
                    if (_historyRequest.ProcessCurrentTime > DateTime.MinValue)
                    {
                        _processHistoryStartTime = _historyRequest.ProcessCurrentTime;
                    }
                    else
                    {
                        _processHistoryStartTime = _historyRequest.StartTime;
                    }
                }
                else
                {
                    _processHistoryStartTime = _processHistoryStartTime.AddDays(1);
                }


                // Caps the window at the requested end: with 30 hours left the window is one full
                // day, with 10 hours left it ends exactly at EndTime.
                if ((_historyRequest.EndTime - _processHistoryStartTime).TotalHours < 24)
                {
                    _processHistoryEndTime = _historyRequest.EndTime;
                }
                else
                {
                    _processHistoryEndTime = _processHistoryStartTime.AddDays(1);
                }


                // Closings statistics, denials, temp levels and license usage history for the
                // window share one session and transaction; DeleteLicenseUsageHistory commits it,
                // and any exception rolls the window back and raises an Alert-severity console
                // alert.
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    using (NHibernate.ITransaction transaction = session.BeginTransaction())
                    {
                        try
                        {
                            dataCleanupRep.DeleteStatistics(JALDEREN_STATISTICS_CLOSINGS, "CLOSING_TIME_UTC", _processHistoryStartTime, _processHistoryEndTime, session);
                            dataCleanupRep.DeleteDenials(_processHistoryStartTime, _processHistoryEndTime, session);
                            dataCleanupRep.DeleteTempLevels(_processHistoryStartTime, _processHistoryEndTime, session);
                            DeleteLicenseUsageHistory(_processHistoryStartTime, _processHistoryEndTime, session, transaction);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error", ex);
                            ProcessAlert("History deletion process error", Enums.AlertSeverity.Alert);
                            transaction.Rollback();
                        }
                    }
                }

                // Completion is decided by the window end alone: once it reaches the requested end
                // the record gets its EndTime and a Notice alert is sent, otherwise the timer is
                // re-armed for the next day.
                if (_processHistoryEndTime >= _historyRequest.EndTime)
                {
                    _historyDataCleanup.EndTime = DateTime.UtcNow;
                    if (_historyDataCleanup.NumberOfRecordsHandled < _historyDataCleanup.TotalRecords)//It could happen if the limited user has right to see some of the rows
                    {
                        _historyDataCleanup.TotalRecords = _historyDataCleanup.NumberOfRecordsHandled;
                    }
                    dataCleanupRep.Update(_historyDataCleanup);
                    ProcessAlert("History deletion process has finished.", Enums.AlertSeverity.Notice);
                }
                else
                {
                    if (!_shouldStop)
                    {
                        _historyCleanerTimer.Enabled = true;
                    }
                }
            }

            // Releases the guard on every path that took it, including when Stop was already set.
            Interlocked.Exchange(ref _historyTickRunning, 0);
        }

        /// <summary>
        /// Adds a console alert with the Cleanup source and the severity as text; any failure is
        /// only logged as a warning, so alerting never throws into a tick.
        /// </summary>
        private void ProcessAlert(string alertTitle, AlertSeverity alertSeverity)
        {
            try
            {
                ConsoleAlertRepository consoleAlertReop = new ConsoleAlertRepository(_customerName);
                DAL.Domain.ConsoleAlert alert = new DAL.Domain.ConsoleAlert
                {
                    AlertTitle = alertTitle,
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Severity = alertSeverity.ToString(),
                    Source = AlertSource.Cleanup
                };

                consoleAlertReop.Add(alert);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex);
            }
        }

        /// <summary>
        /// Runs once: the timer is disabled first and never re-enabled here, so all group deletion
        /// happens in this single tick. An exception from DeleteGroups is logged and skips the
        /// Notice alert; a failure while adding the alert is only logged as a warning.
        /// </summary>
        private void GroupsCleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _groupsCleanupTimer.Enabled = false;

            if (!_shouldStop)
            {
                Thread thread = Thread.CurrentThread;
                if (thread.Name == null)
                {
                    thread.Name = "Group Cleaning Thread " + _groupsRequest.ProcessName;
                }
                thread.Priority = ThreadPriority.Lowest;

                try
                {
                    DeleteGroups();
                    _logger.Info("Group deletion process has completed successfully.");
                    try
                    {
                        ConsoleAlertRepository consoleAlertReop = new ConsoleAlertRepository(_customerName);
                        DAL.Domain.ConsoleAlert alert = new DAL.Domain.ConsoleAlert
                        {
                            AlertTitle = "Groups deletion process has finished.",
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Severity = Enums.AlertSeverity.Notice.ToString(),
                            Source = AlertSource.Cleanup
                        };

                        consoleAlertReop.Add(alert);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error", ex);
                }
            }
        }

        /// <summary>
        /// Same single-tick pattern as the group handler: DeleteUsers runs once, its exception is
        /// logged, and the Notice alert is added only after it returns.
        /// </summary>
        private void UsersCleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _usersCleanupTimer.Enabled = false;

            if (!_shouldStop)
            {
                Thread thread = Thread.CurrentThread;
                if (thread.Name == null)
                {
                    thread.Name = "Users cleaning Thread";
                }
                thread.Priority = ThreadPriority.Lowest;

                try
                {
                    DeleteUsers();

                    try
                    {
                        ConsoleAlertRepository consoleAlertReop = new ConsoleAlertRepository(_customerName);
                        DAL.Domain.ConsoleAlert alert = new DAL.Domain.ConsoleAlert
                        {
                            AlertTitle = "Users deletion process has finished.",
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Severity = Enums.AlertSeverity.Notice.ToString(),
                            Source = AlertSource.Cleanup
                        };

                        consoleAlertReop.Add(alert);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error", ex);
                }
            }
        }

        /// <summary>
        /// Routes by ProcessType; any other value is ignored, with no record written and no timer
        /// started. Each kind uses its own timer, request and record fields.
        /// </summary>
        public void CleanData(CleanupDataRequest request)
        {
            switch (request.ProcessType)
            {
                case CleanupType.History:
                    DeleteHistory(request);
                    break;

                case CleanupType.Groups:
                    HandleGroupsDeletion(request);
                    break;

                case CleanupType.Users:
                    HandleUsersDeletion(request);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// A TotalRecords of zero or less means a new run: history rows in the range are counted
        /// and a progress record added, and a range with no rows is closed at once without starting
        /// a timer. A positive TotalRecords means a restart: the stored record is loaded by
        /// ProcessName and its handled count seeds the running total.
        /// </summary>
        private void DeleteHistory(CleanupDataRequest req)
        {
            DataCleanupRepository repo = new DataCleanupRepository(_customerName);
            _historyDataCleanup = new DAL.Domain.DataCleanup();

            if (req.TotalRecords <= 0)
            {
                int rowCount = repo.CalcHistoryRowCount(req.StartTime, req.EndTime);

                _logger.Debug(string.Format("jalderen_used_licenses_hs: there are {0} records to delete", rowCount.ToString()));

                _historyDataCleanup.TotalRecords = rowCount;
                _historyDataCleanup.NumberOfRecordsHandled = 0;
                _historyDataCleanup.CleanupType = CleanupType.History.ToString();
                _historyDataCleanup.StartTime = DateTime.UtcNow;
                _historyDataCleanup.ProcessName = req.ProcessName;
                _historyDataCleanup.ProcessDescription = req.ProcessDescription;
                _historyDataCleanup.UserStartTime = req.StartTime;
                _historyDataCleanup.UserEndTime = req.EndTime;

                repo.Add(_historyDataCleanup);

                if (rowCount == 0)
                {
                    _historyDataCleanup.EndTime = DateTime.UtcNow;
                    if (_historyDataCleanup.NumberOfRecordsHandled < _historyDataCleanup.TotalRecords)//It could happen if the limited user has right to see some of the rows
                    {
                        _historyDataCleanup.TotalRecords = _historyDataCleanup.NumberOfRecordsHandled;
                    }
                    repo.Update(_historyDataCleanup);
                    return;
                }
            }
            else
            {
                DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);
                _historyDataCleanup = dataCleanupRep.GetByName(req.ProcessName);
                _historyProcessedRecords = _historyDataCleanup.NumberOfRecordsHandled.Value;
            }

            _historyRequest = req;
            // Resets the guard before the new timer exists so its first tick is not turned away.
            Interlocked.Exchange(ref _historyTickRunning, 0);
            // The first window runs about one second after start; setting Enabled to true and
            // calling Start do the same thing.
            _historyCleanerTimer = new System.Timers.Timer(1000);
            _historyCleanerTimer.Elapsed += new ElapsedEventHandler(HistoryCleanupTimer_Elapsed);
            _historyCleanerTimer.Enabled = true;
            _historyCleanerTimer.Start();
        }

        /// <summary>
        /// For a new run, SetGroupsWithHistoryIDs runs before the count; when nothing matches, a
        /// record that is already finished with zero totals is added and no timer starts. Otherwise
        /// a record carrying the count is added and the one-shot group timer starts; a restart
        /// loads the record by name instead.
        /// </summary>
        private void HandleGroupsDeletion(CleanupDataRequest req)
        {
            _groupsDataCleanup = new DAL.Domain.DataCleanup();
            GroupRepository repo = new GroupRepository(_customerName);
            DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);

            if (req.TotalRecords <= 0)
            {
                repo.SetGroupsWithHistoryIDs(req.ProcessName);
                int count = repo.CountGroupsToDelete(req.ProcessName, req.CreationSources);

                if (count == 0)
                {
                    _logger.Debug("jalderen_groups: there are no groups to delete");
                    _groupsDataCleanup.NumberOfRecordsHandled = 0;
                    _groupsDataCleanup.CleanupType = CleanupType.Groups.ToString();
                    _groupsDataCleanup.StartTime = DateTime.UtcNow;
                    _groupsDataCleanup.ProcessName = req.ProcessName;
                    _groupsDataCleanup.ProcessDescription = req.ProcessDescription;
                    _groupsDataCleanup.TotalRecords = 0;
                    _groupsDataCleanup.EndTime = DateTime.UtcNow;
                    _groupsDataCleanup.CreationSources = req.CreationSources;
                    dataCleanupRep.Add(_groupsDataCleanup);
                    return;
                }

                _logger.Debug(string.Format("jalderen_groups: there are {0} records to delete", count.ToString()));

                _groupsDataCleanup.NumberOfRecordsHandled = 0;
                _groupsDataCleanup.CleanupType = CleanupType.Groups.ToString();
                _groupsDataCleanup.StartTime = DateTime.UtcNow;
                _groupsDataCleanup.ProcessName = req.ProcessName;
                _groupsDataCleanup.ProcessDescription = req.ProcessDescription;
                _groupsDataCleanup.TotalRecords = count;
                _groupsDataCleanup.CreationSources = req.CreationSources;
                dataCleanupRep.Add(_groupsDataCleanup);
            }
            else
            {
                _groupsDataCleanup = dataCleanupRep.GetByName(req.ProcessName);
                _groupsProcessedRecords = _groupsDataCleanup.NumberOfRecordsHandled.Value;
            }

            _groupsRequest = req;
            _groupsCleanupTimer = new System.Timers.Timer(1000);
            _groupsCleanupTimer.Elapsed += new ElapsedEventHandler(GroupsCleanupTimer_Elapsed);
            _groupsCleanupTimer.Enabled = true;
            _groupsCleanupTimer.Start();
        }

        private void HandleUsersDeletion(CleanupDataRequest req)
        {
            // Mirrors the group starter, with UserRepository doing the marking and counting.
            _usersDataCleanup = new DAL.Domain.DataCleanup();
            UserRepository repo = new UserRepository(_customerName);
            DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);

            if (req.TotalRecords <= 0)
            {
                repo.SetUsersWithHistoryIDs(req.ProcessName);
                int count = repo.CountUsersToDelete(req.ProcessName, req.CreationSources);

                if (count == 0)
                {
                    _logger.Debug("USERS: there are no records to delete");
                    _usersDataCleanup.NumberOfRecordsHandled = 0;
                    _usersDataCleanup.TotalRecords = 0;
                    _usersDataCleanup.CleanupType = CleanupType.Users.ToString();
                    _usersDataCleanup.StartTime = DateTime.UtcNow;
                    _usersDataCleanup.EndTime = DateTime.UtcNow;
                    _usersDataCleanup.ProcessName = req.ProcessName;
                    _usersDataCleanup.ProcessDescription = req.ProcessDescription;
                    // PersonalSettings is left out of the sources stored on the record, while the
                    // request keeps it for counting and deleting; a null source list stays null.
                    _usersDataCleanup.CreationSources = req.CreationSources?
                        .Where(cs => cs != EntityCreationSource.PersonalSettings)
                        .ToList();
                    dataCleanupRep.Add(_usersDataCleanup);
                    return;
                }

                _logger.Debug(string.Format("USERS: there are {0} records to delete", count.ToString()));

                _usersDataCleanup.NumberOfRecordsHandled = 0;
                _usersDataCleanup.TotalRecords = count;
                _usersDataCleanup.CleanupType = CleanupType.Users.ToString();
                _usersDataCleanup.StartTime = DateTime.UtcNow;
                _usersDataCleanup.ProcessName = req.ProcessName;
                _usersDataCleanup.ProcessDescription = req.ProcessDescription;
                _usersDataCleanup.CreationSources = req.CreationSources?
                    .Where(cs => cs != EntityCreationSource.PersonalSettings)
                    .ToList();
                dataCleanupRep.Add(_usersDataCleanup);
            }
            else
            {
                _usersDataCleanup = dataCleanupRep.GetByName(req.ProcessName);
                _usersProcessedRecords = _usersDataCleanup.NumberOfRecordsHandled.Value;
            }

            _usersRequest = req;
            _usersCleanupTimer = new System.Timers.Timer(1000);
            _usersCleanupTimer.Elapsed += new ElapsedEventHandler(UsersCleanupTimer_Elapsed);
            _usersCleanupTimer.Enabled = true;
            _usersCleanupTimer.Start();
        }

        /// <summary>
        /// Counts the window's history rows before deleting them, and it is this count, not a
        /// delete result, that is added to the running total. With no rows it still commits the
        /// other deletions from the same transaction and saves the window end, then sets the
        /// interval to 1 ms so the following day is reached quickly. Example: 200 handled so far
        /// and 50 rows in the window save 250 with ProcessCurrentEndTime set to the window end,
        /// which a restart uses as its next start.
        /// </summary>
        private void DeleteLicenseUsageHistory(DateTime startTime, DateTime endTime, ISession session, NHibernate.ITransaction transaction)
        {
            DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);
            int rowCount = dataCleanupRep.CalcHistoryRowCount(startTime, endTime);

            if (rowCount == 0)
            {
                transaction.Commit();
                _historyDataCleanup.ProcessCurrentEndTime = endTime;
                dataCleanupRep.Update(_historyDataCleanup);
                _historyCleanerTimer.Interval = 1;
                return;
            }

            _historyProcessedRecords += rowCount;
            dataCleanupRep.DeleteLicenseUsageHistory(startTime, endTime, session);
            transaction.Commit();
            _logger.Debug(string.Format("jalderen_used_licenses_hs: {0} records were deleted", _historyDataCleanup.NumberOfRecordsHandled.ToString()));
            _historyDataCleanup.NumberOfRecordsHandled = _historyProcessedRecords;
            _historyDataCleanup.ProcessCurrentEndTime = endTime;
            dataCleanupRep.Update(_historyDataCleanup);
        }

        /// <summary>
        /// Builds the list of group ids again at run time, after marking groups with history ids
        /// again, instead of reusing the count taken at start, then logs it. An empty list closes
        /// the record at once.
        /// </summary>
        private void DeleteGroups()
        {
            GroupRepository groupRepo = new GroupRepository(_customerName);
            DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);

            groupRepo.SetGroupsWithHistoryIDs(_groupsRequest.ProcessName);
            IList<int> groupsIds = groupRepo.GroupsToDelete(_groupsRequest.ProcessName, _groupsRequest.CreationSources);
			int groupsCount = groupsIds.Count;
            _logger.InfoFormat("Deleteting groups. Process Name: {0}. Creation sources: {1}. Number of records to process: {2}",
                _groupsRequest.ProcessName,
                string.Join(", ", _groupsRequest.CreationSources),
                groupsCount);


            if (groupsCount == 0)
            {
                _groupsDataCleanup.EndTime = DateTime.UtcNow;
                if (_groupsDataCleanup.NumberOfRecordsHandled < _groupsDataCleanup.TotalRecords)//It could happen if the limited user has right to see some of the rows
                {
                    _groupsDataCleanup.TotalRecords = _groupsDataCleanup.NumberOfRecordsHandled;
                }
                dataCleanupRep.Update(_groupsDataCleanup);
                return;
            }

			// The chunk processor deletes and saves progress through the two repository delegates;
			// afterwards the handled count is set to the full list size and the record closed.
			_chunkProcessor.ProcessDeleteGroup(
				dataCleanupRep.DeleteGroups,
				dataCleanupRep.Update,
				groupsIds,
				_groupsRequest.ProcessName,
				_groupsRequest.CreationSources,
				_groupsDataCleanup,
				_logger
			);

			_groupsDataCleanup.NumberOfRecordsHandled = groupsCount;
            _groupsDataCleanup.EndTime = DateTime.UtcNow;
            if (_groupsDataCleanup.NumberOfRecordsHandled < _groupsDataCleanup.TotalRecords)//It could happen if the limited user has right to see some of the rows
            {
                _groupsDataCleanup.TotalRecords = _groupsDataCleanup.NumberOfRecordsHandled;
            }
            dataCleanupRep.Update(_groupsDataCleanup);
        }

        /// <summary>
        /// Counts again at run time and closes the record at once when nothing is left. Otherwise
        /// deletes in batches of 1000 until a batch returns fewer: with 2,350 users the calls
        /// return 1000, 1000 and 350, and the saved handled count rises by those amounts on top of
        /// any resumed count.
        /// </summary>
        private void DeleteUsers()
        {
            UserRepository userRepo = new UserRepository(_customerName);
            DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);

            userRepo.SetUsersWithHistoryIDs(_usersRequest.ProcessName);
            int count = userRepo.CountUsersToDelete(_usersRequest.ProcessName, _usersRequest.CreationSources);

            if (count == 0)
            {
                _usersDataCleanup.EndTime = DateTime.UtcNow;
                if (_usersDataCleanup.NumberOfRecordsHandled < _usersDataCleanup.TotalRecords)//It could happen if the limited user has right to see some of the rows
                {
                    _usersDataCleanup.TotalRecords = _usersDataCleanup.NumberOfRecordsHandled;
                }
                dataCleanupRep.Update(_usersDataCleanup);
                return;
            }

            int result;

            do
            {
                result = dataCleanupRep.DeleteUsers(1000, _usersRequest.ProcessName, _usersRequest.CreationSources);

                if (result > 0)
                {
                    _usersProcessedRecords += result;
                    _usersDataCleanup.NumberOfRecordsHandled = _usersProcessedRecords;
                    dataCleanupRep.Update(_usersDataCleanup);
                }
            } while (result == 1000);

            // Runs DeleteTmpNoDelete scoped to this process name only after the delete loop has
            // ended, then lowers TotalRecords if needed and closes the record.
            dataCleanupRep.DeleteTmpNoDelete(_usersRequest.ProcessName);
            if (_usersDataCleanup.NumberOfRecordsHandled < _usersDataCleanup.TotalRecords)//It could happen if the limited user has right to see some of the rows
            {
                _usersDataCleanup.TotalRecords = _usersDataCleanup.NumberOfRecordsHandled;
            }
            _usersDataCleanup.EndTime = DateTime.UtcNow;
            dataCleanupRep.Update(_usersDataCleanup);
        }

        /// <summary>
        /// The flag is set before the timers are stopped, so a history tick already running sees it
        /// and does not re-arm its timer; the step in progress in that tick still completes. Null
        /// timers are those of kinds that never started.
        /// </summary>
        internal void Stop()
        {
            _shouldStop = true;

            if (_historyCleanerTimer != null)
            {
                _historyCleanerTimer.Stop();
            }

            if (_groupsCleanupTimer != null)
            {
                _groupsCleanupTimer.Stop();
            }

            if (_usersCleanupTimer != null)
            {
                _usersCleanupTimer.Stop();
            }
        }
    }
}
