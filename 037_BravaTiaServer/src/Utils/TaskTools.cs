/*
 * Runs an action after a delay unless the token is cancelled first; cancelling before the delay
 * ends means the action never runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BravaTia.Server.Utils
{
    public static class TaskTools
    {
        public static void RunDelayedTask(Action<Task> action, TimeSpan delay, CancellationToken token)
        {
            Task.Delay(delay, token)
                .ContinueWith(action, token);
        }
    }
}
