/*
 * Schedules a daily job for one customer that files a shutdown request for every license still in
 * use, then prunes orphan agent procedures. Start reads the on/off flag and the time of day from
 * the customer's configuration and passes them to StartShutDownAllSessionAtNightTimer, which arms
 * a timer for the first run at that time. The Elapsed handler disables the timer while DoWork
 * runs, switches the interval to 24 hours and re-arms it unless Stop has set _shouldStop. The
 * timer and the stop flag are shared between the caller's thread and the timer's thread-pool
 * callbacks.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using System;
using System.Threading;
using System.Timers;

namespace BravaTia.Server.Logic
{
    public class ApplicationsCloser
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ApplicationsCloser));
        /// <summary>
        /// Created on the first enabled start and reused by later starts, so restarting does not
        /// pile up extra timers.
        /// </summary>
        private System.Timers.Timer _shutDownAllSessionAtNightTimer;
        /// <summary>
        /// Set only by Stop; checked before and after each run, so a run already in progress
        /// finishes but is not rescheduled.
        /// </summary>
        private bool _shouldStop;
        private string _customerName;
        DateTime _recentshutDownAllSessionAtNightCheck;

        internal ApplicationsCloser(string custName)
        {
            _customerName = custName;
            _recentshutDownAllSessionAtNightCheck = (DateTime)System.Data.SqlTypes.SqlDateTime.MinValue; //indicates this was never executed yet
        }

        ~ApplicationsCloser()
        {
            StopShutDownAllSessionAtNightTimer();
        }
        /// <summary>
        /// This function stops the ShutDownAllSessionAtNightTimer
        /// </summary>
        private void StopShutDownAllSessionAtNightTimer()
        {
            // Null when the feature was never enabled, in which case there is nothing to release.
            if (_shutDownAllSessionAtNightTimer != null)
            {
                _logger.Info("Stopping Shut Down All Session At Night Timer");
                _shutDownAllSessionAtNightTimer.Enabled = false;
                _shutDownAllSessionAtNightTimer.Dispose();
            }
        }

        /// <summary>
        /// This function initiates the thread that close all open applications
        /// </summary>
        public void StartShutDownAllSessionAtNightTimer(string runShutDownAll, string shutDownAllTime)
        {
            // When the flag is off, an existing timer is only disabled, not disposed, so a later
            // call with the flag on can re-arm it.
            if (ServerTools.ConvertToBool(runShutDownAll))
            {
                TimeSpan nowTime = DateTime.Now.TimeOfDay;
                TimeSpan resolvTestTime = ServerTools.ConvertToTimespan(shutDownAllTime);
                _logger.Info(string.Format("Starting shut Down All Session At Night thread. Resolve time: {0}", resolvTestTime));

                TimeSpan defaultInterval = new TimeSpan(24, 0, 0);//24 hours
                // A target earlier than the current time of day moves to tomorrow; e.g. now 22:00
                // and target 02:00 gives 26:00, so the delay is 4 hours.
                if (resolvTestTime < nowTime)
                {
                    resolvTestTime = resolvTestTime.Add(defaultInterval);
                }
                TimeSpan delay = resolvTestTime - nowTime;
                _logger.Info("shut Down All Session At Night will run after " + delay.ToString());

                if (_shutDownAllSessionAtNightTimer == null)
                {
                    _shutDownAllSessionAtNightTimer = new System.Timers.Timer();
                }
                else
                {
                    // Disabling before the Interval changes keeps the old schedule from firing
                    // while the new delay is set.
                    _shutDownAllSessionAtNightTimer.Enabled = false;
                }
                _shutDownAllSessionAtNightTimer.Interval = delay.TotalMilliseconds;
                // Removing the handler first keeps exactly one subscription however many times
                // this method runs; removing one that is not attached does nothing.
                _shutDownAllSessionAtNightTimer.Elapsed -= new ElapsedEventHandler(ShutDownAllSessionAtNightTimer_Elapsed);
                _shutDownAllSessionAtNightTimer.Elapsed += new ElapsedEventHandler(ShutDownAllSessionAtNightTimer_Elapsed);
                _shutDownAllSessionAtNightTimer.Enabled = true;
            }
            else
            {
                if (_shutDownAllSessionAtNightTimer != null)
                {
                    _logger.Info("Shutting down applications options was turned off. Stopping timer");
                    _shutDownAllSessionAtNightTimer.Enabled = false;
                }
            }
        }

        /// <summary>
        /// This function is the callback timer that is called when timer elapses
        /// 
        /// </summary>
        private void ShutDownAllSessionAtNightTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Thread.Name can be assigned only once per thread and pool threads are reused, so it
            // is set only while still empty.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "ShutDownAllSessionAtNightTimer Thread";

            // Disabled during the work so a slow run cannot overlap the next tick.
            _shutDownAllSessionAtNightTimer.Enabled = false;

            if (!_shouldStop)
            {
                DoWork();

                // Only the first tick uses the computed delay; every later run comes 24 hours
                // after the previous one finishes, because the timer is re-enabled only
                // afterwards.
                int newInterval = 24 * 3600 * 1000; //24 hours
                if (_shutDownAllSessionAtNightTimer.Interval != newInterval)
                {
                    _shutDownAllSessionAtNightTimer.Interval = newInterval;
                }

                if (!_shouldStop)
                {
                    _shutDownAllSessionAtNightTimer.Enabled = true;
                }
            }
        }

        private void DoWork()
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false, 120))
                {
                    // One INSERT ... SELECT adds a shutdown request for every used-license row
                    // with no END_TIME_UTC, all stamped with the single UTC time bound below.
                    ISQLQuery query = session.CreateSQLQuery("insert into " + Tables.JALDEREN_SHUTDOWN_REQUESTS + "(LICENSE_IN_USE_ID, REQUEST_DATE_UTC)\r\n" +
                                                               "select ID, :dateUTC from " + Tables.JALDEREN_USED_LICENSES_HS + " WHERE END_TIME_UTC IS NULL");
                    query.SetDateTime("dateUTC", DateTime.UtcNow);
                    int addedRows = query.ExecuteUpdate();
                    if (addedRows > 0)
                    {
                        _logger.Info(addedRows.ToString() + " requests were added to JALDEREN_SHUTDOWN_REQUESTS");
                    }
                }

                //cleanup all Orphan procedures
                int before = AgentProcedure.Procedures.Count;
                // The removed count is the size difference around the cleanup; it sits in the same
                // try, so a failed insert skips this step.
                AgentProcedure.RemoveOrphanProcedures();
                _logger.Debug(before - AgentProcedure.Procedures.Count + " Orphan procedures removed");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the Elapsed handler still re-arms the timer, so the
                // next day's run still happens.
                _logger.Error("Failed to insert data from jalderen_used_licenses to JALDEREN_SHUTDOWN_REQUESTS", ex);
            }
        }

        internal void Start()
        {
            // Both settings are read at call time, so calling Start again applies changed
            // configuration.
            StartShutDownAllSessionAtNightTimer(CustomerMapper.Map[_customerName].Config.Get("run_shutdown_all"), CustomerMapper.Map[_customerName].Config.Get("shutdown_all_time"));
        }
        internal void Stop()
        {
            // The flag is set before the timer stops so a tick already running sees it and does
            // not re-enable the timer.
            _shouldStop = true;
            if (_shutDownAllSessionAtNightTimer != null)
            {
                _shutDownAllSessionAtNightTimer.Stop();
            }
        }
    }
}
