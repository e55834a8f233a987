/*
 * Logs how long a scope takes. The constructor records the local start time and logs it at Debug;
 * Dispose logs the finish time and elapsed span at Info, so the class fits a using block. Because
 * the two messages use different levels, the finish line can appear without the start line.
 */
namespace BravaTia.Shared
{
    using System;
    using log4net;

    public sealed class TimeLogger : IDisposable
    {
        public TimeLogger([NotNull] ILog log, string scopeName)
        {
            if (log == null)
            {
                throw new System.ArgumentNullException(nameof(log));
            }

            if (scopeName == null)
            {
                throw new System.ArgumentNullException(nameof(scopeName));
            }

            Log = log;
            ScopeName = scopeName;
            Start = DateTime.Now;
            Log.DebugFormat("\n{0} started: {1}", ScopeName, Start);
        }

        private ILog Log { get; }

        private string ScopeName { get; }

        private DateTime Start { get; }

        #region IDisposable Support

        public void Dispose()
        {
            var finish = DateTime.Now;

            // Elapsed time is the difference between two local clock readings. For example, a
            // start of 10:00:00 and a finish of 10:00:01.25 logs "Execution time:
            // 00:00:01.2500000". Each call to Dispose logs again.
            var span = finish - Start;
            Log.Info($"{ScopeName} finished: {finish}\nExecution time: {span}\n");
        }

        #endregion
    }
}
