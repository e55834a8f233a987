/*
 * Builds hourly general statistics for one customer by asking the repository to create the
 * per-hour record for one hour before the current UTC time. Start aligns the timer to one minute
 * past the hour, and each tick runs the collection, sets a one-hour interval and re-arms unless
 * Stop has been called.
 */
using log4net;
using BravaTia.Server.DAL.Repositories;
using System;
using System.Threading;
using System.Timers;

namespace BravaTia.Server.Logic
{
    public class GeneralStatisticsCollector
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(GeneralStatisticsCollector));

        private System.Timers.Timer _collectorTimer;
        /// <summary>
        /// Set only by Stop, and only once a timer exists.
        /// </summary>
        private bool _shouldStop;

        private string _customerName;

        internal GeneralStatisticsCollector(string custName)
        {
            _customerName = custName;
        }

        ~GeneralStatisticsCollector()
        {
            StopCollectorTimer();
        }

        /// <summary>
        /// This function stops the StatisticsCollectorTimer
        /// </summary>
        private void StopCollectorTimer()
        {
            if (_collectorTimer != null)
            {
                _logger.Info("Stopping Statistics Collector Timer");
                _collectorTimer.Dispose();
            }
        }

        /// <summary>
        /// This function initiates the thread that collects the general server statistics, until it occurs it checks if the thread should stop
        /// </summary>
        private void StartStatisticsCollectorTimer()
        {
            double delay = 1;

            DateTime now = DateTime.Now;
            // Minutes 0 to 2 count as on time: the delay stays at 1 ms so the first tick is almost
            // immediate. Otherwise one collection runs now and the first tick waits for minute 1
            // of the next hour; e.g. 10:17:30 gives 11:01:30 and a delay of 44 minutes.
            if (now.Minute > 2)
            {
                DateTime nextHour = now.AddHours(1).AddMinutes(-now.Minute + 1);
                _logger.Debug("NEXT HOUR: " + nextHour.ToString("G"));
                delay = nextHour.Subtract(now).TotalMilliseconds;
                _logger.Debug("DELAY: " + delay.ToString());

                // Runs on the caller's thread, so Start blocks until this collection finishes.
                DoWork();
            }
            

            _collectorTimer = new System.Timers.Timer(delay);

            _collectorTimer.Elapsed += new ElapsedEventHandler(StCollectorTimer_Elapsed);
            _collectorTimer.Enabled = true;
            _collectorTimer.Start();
        }


        private void StCollectorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "StatisticsCollectorTimer Thread";
            }

            _collectorTimer.Enabled = false;

            if (!_shouldStop)
            {
                DoWork();

                // 3600000 ms is one hour; after the first tick the timer keeps this interval,
                // counted from the end of each run.
                if (_collectorTimer.Interval != 3600000)
                {
                    _collectorTimer.Interval = 3600000;
                }

                if (!_shouldStop)
                {
                    _collectorTimer.Enabled = true;
                }
            }
        }

        private void DoWork()
        {
            try
            {
                GeneralStatisticsPerHourRepository repository = new GeneralStatisticsPerHourRepository(_customerName);
                // The hour passed is the current UTC time minus one hour.
                repository.CreateGeneralStatisticsPerHour(DateTime.UtcNow.AddHours(-1));
            }
            catch (Exception ex)
            {
                _logger.Error("Error collecting general server statistics", ex);
            }
        }

        internal void Start()
        {
            StartStatisticsCollectorTimer();
        }
        internal void Stop()
        {
            // When Start was never called there is no timer, and the flag stays unset.
            if (_collectorTimer != null)
            {
                _shouldStop = true;
                _collectorTimer.Stop();
            }
        }
    }
}
