/*
 * Wraps an optional log4net logger so that callers can write debug, warning and error messages
 * without checking for a logger themselves. Each public method picks the matching ILog method
 * through a selector lambda and passes it to one of three private Write overloads, which drop the
 * message when no logger was given. The nested TimeLogger writes one debug line when it is created
 * and another with the elapsed time when it is disposed, so wrapping work in a using block logs
 * its duration.
 */
using System;
using System.Diagnostics;
using log4net;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal sealed class Logger
    {
        /// <summary>
        /// Null means every message is silently discarded; it is set once, in the constructor.
        /// </summary>
        private readonly ILog Log;

        /// <param name="log">Log can be null</param>
        public Logger(ILog log = null)
        {
            Log = log;
        }
           
        public void Debug(string message)
        {
            Write(l => l.Debug, message);
        }

        public void Debug(string format, params object[] args)
        {
            Write(l => l.DebugFormat, format, args);
        }

        public void Warn(string message)
        {
            Write(l => l.Warn, message);
        }

        public void Warn(string format, params object[] args)
        {
            Write(l => l.WarnFormat, format, args);
        }

        public void Error(string message, Exception exception = null)
        {
            if (exception != null)
                Write(l => l.Error, message, exception);
            else
                Write(l => l.Error, message);
        }

        public void Error(string format, params object[] args)
        {
            Write(l => l.ErrorFormat, format, args);
        }

        /// <summary>
        /// The selector returns a method bound to the given ILog, e.g. l =&gt; l.Debug yields
        /// Log.Debug, which is then called with the message; the selector never runs when Log is
        /// null.
        /// </summary>
        private void Write(Func<ILog, Action<string>> method, string message)
        {
            if (Log != null)
                method.Invoke(Log).Invoke(message);
        }

        private void Write(Func<ILog, Action<string, object[]>> method, string format, params object[] args)
        {
            if (Log != null)
                method.Invoke(Log).Invoke(format, args);
        }

        private void Write(Func<ILog, Action<string, Exception>> method, string message, Exception exception)
        {
            if (Log != null)
                method.Invoke(Log).Invoke(message, exception);
        }

        public TimeLogger CreateTimeLogger(string eventName)
        {
            if (eventName == null)
                throw new ArgumentNullException("eventName");

            return new TimeLogger(this, eventName);
        }

        internal sealed class TimeLogger : IDisposable
        {
            internal TimeLogger(Logger logger, string eventName)
            {
                if (logger == null)
                    throw new ArgumentNullException("logger");
                if (eventName == null)
                    throw new ArgumentNullException("eventName");

                Logger = logger;
                EventName = eventName;
                // DateTime.Now is local clock time, so the logged duration can be off if the clock
                // or daylight saving changes during the event.
                Start = DateTime.Now;

                Logger.Debug("\n{0} started: {1}", EventName, Start);
            }

            private Logger Logger { get; set; }
            private string EventName { get; set; }
            private DateTime Start { get; set; }

            /// <summary>
            /// Dispose stops nothing; a second call logs again with a later finish time.
            /// </summary>
            public void Dispose()
            {
                var Finish = DateTime.Now;
                var ExecutionTime = Finish - Start;

                Logger.Debug("{0} finished: {1}\n Execution time: {2}\n", EventName, Finish, ExecutionTime);
            }
        }
    }
}
