/*
 * Runs a background schedule that, for a customer licensed for TokenFlex, invokes
 * TokenFlexLogic.Nightly once a day at a time read from that customer's configuration. Start
 * launches the loop on the thread pool without awaiting it. Stop, also called from the finalizer,
 * cancels the shared CancellationTokenSource, which ends the loop and interrupts any pending
 * delay. Exceptions thrown by a nightly run are logged and do not end the schedule.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.TokenFlex;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using BravaTia.Server.Logic.Licensing;
using System.Threading;
using System.Data.Common;
using NHibernate;

namespace BravaTia.Server
{
    public class SystemTasksExecutor
    { 
        private ILog Logger { get; }
        private string CustomerName { get; }
        /// <summary>
        /// Created once per executor and never replaced. Cancellation is permanent, so calling
        /// Start after Stop gives a loop that exits at once.
        /// </summary>
        private CancellationTokenSource CancellationToken { get; } = new CancellationTokenSource();

        public SystemTasksExecutor(string customerName, ILog logger = null)
        {
            Logger = logger ?? LogManager.GetLogger(typeof(SystemTasksExecutor));
            CustomerName = customerName;
        }

        async Task RunTokenFlexNightlyComputation()
        {
            // Licensing is checked once at start; if it fails, nothing is scheduled.
            if (!BravaTiaLicensingManager.Instance(CustomerName).IsTokenFlexLicensed)
                return; //don't run the task if TokenFlex is not licensed

            // The second argument is a zero TimeSpan, which means 00:00 as a time of day.
            var tmToRun = CustomerMapper.Map[CustomerName].Config.GetTimeSpan("token_flex_computation_time", default(TimeSpan));
            Logger.InfoFormat("Starting scheduled task for updating TokenFlex computation daily at: {0}", tmToRun);
            var logic = new TokenFlexLogic(CustomerName, Logger);
            await RunTaskDailyAtATime(logic.Nightly, tmToRun, CancellationToken);
            Logger.InfoFormat("Stopping scheduled task for updating TokenFlex computation daily at: {0}", tmToRun);
        }

        async Task RunTaskDailyAtATime(Func<Task> action, TimeSpan timeToRun, CancellationTokenSource cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var now = DateTime.Now.TimeOfDay;
                // Example: a timeToRun of 02:00 at a now of 23:00 becomes 26:00, giving a 3-hour
                // wait. The shifted value then stays above any TimeOfDay, so later passes wait
                // 26:00 minus now, about 24 hours after each run. If timeToRun equals now, the
                // wait is zero and the task runs immediately.
                if (timeToRun < now)
                {
                    timeToRun = timeToRun.Add(new TimeSpan(24, 0, 0));
                }
                var timeToGo = timeToRun - now;
                Logger.InfoFormat("Updating TokenFlex computation task is scheduled to run in: {0}", timeToGo);
                // A cancel during the wait makes Task.Delay end with a TaskCanceledException,
                // which lies outside the try block and leaves the loop.
                await Task.Delay(timeToGo, cancellationToken.Token);
                // This re-check skips the run when cancellation arrives just as the delay
                // completes.
                if (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps the daily schedule alive after a failed run.
                        Logger.Error("Scheduled TokenFlex computation failed", ex);
                    }
                }
            }
        }

        /// <summary>
        /// If the executor is collected without an explicit Stop, this still cancels the loop.
        /// </summary>
        ~SystemTasksExecutor()
        {
            Stop();
        }

        internal void Start()
        {
            // Fire-and-forget: the returned task is not stored or awaited.
            Task.Run(RunTokenFlexNightlyComputation);
        }

        internal void Stop()
        {
            CancellationToken?.Cancel();
        }
    }
}
