/*
 * Polls one broker command's execution status in its customer's repository until the status leaves
 * NEW or ON_PROCESS or a timeout passes. Run blocks the caller: it runs the polling loop on a
 * thread-pool task, waits for it, and stores the outcome in TaskState. Call SetIntervals before
 * Run to replace the defaults of 2000 ms between polls and a 100 second limit. On timeout the
 * command row is written as UNKNOWN, and any exception also leaves TaskState UNKNOWN.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BravaTia.Server.Logic.Broker
{
    internal class TaskStateHandler
    {
        public BrokerCommandExecutionStatus TaskState { get; private set; }

        /// <summary>
        /// Milliseconds between polls, while POLLING_TIMEOUT is in seconds, matching the
        /// SetIntervals parameter names.
        /// </summary>
        private int POLLING_INTERVAL = 2000;
        private int POLLING_TIMEOUT = 100;

        private int _taskId;
        private string _customerName;
        private ILog _logger;

        public TaskStateHandler(int taskId, string customerName, ILog logger)
        {
            _taskId = taskId;
            _customerName = customerName;
            _logger = logger;
        }

        public void SetIntervals(int pollingIntervalMS, int pollingTimeoutSecs)
        {
            POLLING_INTERVAL = pollingIntervalMS;
            POLLING_TIMEOUT = pollingTimeoutSecs;
        }


        public void Run()
        {
            try
            {
                _logger.InfoFormatEx($"Running TaskStateHandler for task id: {_taskId}, customer: {_customerName}");
                // The source cancels itself after POLLING_TIMEOUT seconds, so with the default it
                // fires about 100 seconds after this line.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(POLLING_TIMEOUT));

                var task = Task<BrokerCommandExecutionStatus>.Run(
                    async () =>
                    {
                        return await WaitKillResut(_taskId, _customerName, cts.Token).ConfigureAwait(false);
                    });

                // Blocks until polling ends, and a repository exception is rethrown here and
                // caught below, so TaskState becomes UNKNOWN without the row being updated.
                TaskState = task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormatEx($"Error getting task {_taskId} status", ex);
                TaskState = BrokerCommandExecutionStatus.UNKNOWN;
            }
            _logger.InfoFormatEx($"TaskStateHandler for task id: {_taskId}, customer: {_customerName} Finished. TaskState: {TaskState}");
        }

        async Task<BrokerCommandExecutionStatus> WaitKillResut(int taskID, string customerName, CancellationToken token)
        {
            BrokerCommandExecutionStatus rez = BrokerCommandExecutionStatus.NEW;

            // Cancellation is checked only here, between polls, so the loop can run past the
            // timeout by up to one delay plus one repository read.
            while ((rez == BrokerCommandExecutionStatus.NEW || rez == BrokerCommandExecutionStatus.ON_PROCESS)
                    && !token.IsCancellationRequested)
            {
                rez = await GetTaskState(taskID, customerName).ConfigureAwait(false);

                if (rez == BrokerCommandExecutionStatus.NEW || rez == BrokerCommandExecutionStatus.ON_PROCESS)
                {
                    await Task.Delay(POLLING_INTERVAL);
                }
            }

            // This check runs even when the loop ended on a final status, so a status read just as
            // the timeout passed is replaced by UNKNOWN.
            if (token.IsCancellationRequested)
            {
                _logger.ErrorFormat("task state check was canceled. probably timeout. taskId:{0}", _taskId);
                await SetTaskState(taskID, BrokerCommandExecutionStatus.UNKNOWN, customerName);
                rez = BrokerCommandExecutionStatus.UNKNOWN;
            }

            return rez;
        }

        Task SetTaskState(int taskID, BrokerCommandExecutionStatus state, string customerName)
        {
            var repo = new BrokerLmCommandsRepository(customerName);
            repo.UpdateCommandStatus(taskID, state);
            _logger.DebugFormatEx($"Broker Command ID: {taskID} ExecutionResult was updated to: {state}]");
            return Task.CompletedTask;
        }

        Task<BrokerCommandExecutionStatus> GetTaskState(int taskID, string customerName)
        {
            // A missing row reads as NEW, so polling continues until the timeout rather than
            // failing at once.
            BrokerCommandExecutionStatus result = BrokerCommandExecutionStatus.NEW;
            var repo = new BrokerLmCommandsRepository(customerName);
            var row = repo.GetById(taskID);

            if (row != null)
            {
                _logger.DebugFormatEx(
                    $"Broker Command ID: {row.ID}, Type [{row.Command}] ExecutionResult: {row.ExecutionResult}. Command Data: [{row.CommandData}]");
                result = row.ExecutionResult;
            }

            return Task.FromResult(result);
        }
    }
}
