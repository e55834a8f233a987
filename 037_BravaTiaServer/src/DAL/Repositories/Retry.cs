/*
 * Runs an action again after failures, waiting a fixed interval before each repeat.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Repositories
{
    public static class Retry
    {
        public static void Do(Action action, TimeSpan retryInterval, int maxAttemptCount = 3)
        {
            // Wraps the action as a function returning null, so one loop serves both overloads.
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, maxAttemptCount);
        }

        public static T Do<T>(Func<T> action, TimeSpan retryInterval, int maxAttemptCount = 3)
        {
            var exceptions = new List<Exception>();

            // With 3 attempts and a 2-second interval, a failing action runs three times with two
            // waits, and all three exceptions are then thrown together. A count of zero or less
            // never runs the action and throws an empty AggregateException.
            for (int attempted = 0; attempted < maxAttemptCount; attempted++)
            {
                try
                {
                    if (attempted > 0)
                    {
                        System.Threading.Thread.Sleep(retryInterval);
                    }
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }
            throw new AggregateException(exceptions);
        }
    }
}
