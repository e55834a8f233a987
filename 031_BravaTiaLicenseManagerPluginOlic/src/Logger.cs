/*
 * Lets callers log through an optional log4net ILog without checking it for null first. Each
 * public Debug, Warn and Error overload passes a lambda that picks the matching ILog method to one
 * of three private Write helpers. A helper calls that method only when a log was supplied.
 * CreateTimeLogger returns a disposable TimeLogger that writes a debug line when it is created and
 * another with the elapsed time when it is disposed, so it fits around a block in a using
 * statement.
 */
using log4net;
using System;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
    internal sealed class Logger
    {
        private readonly ILog Log;

        /// <summary>
        /// With the default null, every logging call and timing message does nothing instead of
        /// throwing.
        /// </summary>
        public Logger(ILog log = null)
        {
            this.Log = log;
        }

        public void Debug(string message)
        {
            // The lambda only selects an ILog member, and Write invokes it after its null check,
            // so Log is never dereferenced when it is absent.
            this.Write(l => l.Debug, message);
        }

        public void Debug(string format, params object[] args)
        {
            this.Write(l => l.DebugFormat, format, args);
        }

        public void Warn(string message)
        {
            this.Write(l => l.Warn, message);
        }

        public void Warn(string format, params object[] args)
        {
            this.Write(l => l.WarnFormat, format, args);
        }

        /// <summary>
        /// A null exception goes to the single-argument Error overload, so log4net receives a null
        /// exception only through the format overloads.
        /// </summary>
        public void Error(string message, Exception exception = null)
        {
            if (exception != null)
            {
                this.Write(l => l.Error, message, exception);
            }
            else
            {
                this.Write(l => l.Error, message);
            }
        }

        public void Error(string format, params object[] args)
        {
            this.Write(l => l.ErrorFormat, format, args);
        }

        /// <summary>
        /// Invoking the selector lazily means no ILog member is touched when Log is null.
        /// </summary>
        private void Write(Func<ILog, Action<string>> method, string message)
        {
            if (this.Log != null)
            {
                method(this.Log)(message);
            }
        }

        private void Write(Func<ILog, Action<string, object[]>> method, string format, params object[] args)
        {
            if (this.Log != null)
            {
                method(this.Log)(format, args);
            }
        }

        private void Write(Func<ILog, Action<string, Exception>> method, string message, Exception exception)
        {
            if (this.Log != null)
            {
                method(this.Log)(message, exception);
            }
        }

        public TimeLogger CreateTimeLogger(string eventName)
        {
            if (eventName == null)
            {
                throw new ArgumentNullException("eventName");
            }
            return new TimeLogger(this, eventName);
        }

        internal sealed class TimeLogger : IDisposable
        {
            internal TimeLogger(Logger logger, string eventName)
            {
                if (logger == null)
                {
                    throw new ArgumentNullException("logger");
                }
                if (eventName == null)
                {
                    throw new ArgumentNullException("eventName");
                }
                this.Logger = logger;
                this.EventName = eventName;
                // Start is local time, and Dispose subtracts it from a second local reading, so a
                // start at 10:00:00.000 and a dispose at 10:00:02.500 log 00:00:02.5000000.
                this.Start = DateTime.Now;
                this.Logger.Debug("\n{0} started: {1}", this.EventName, this.Start);
            }

            private Logger Logger { get; set; }

            private string EventName { get; set; }

            private DateTime Start { get; set; }

            /// <summary>
            /// Dispose only logs, so a second call writes another finished line measured from the
            /// same Start.
            /// </summary>
            public void Dispose()
            {
                DateTime now = DateTime.Now;
                TimeSpan time = now - this.Start;
                this.Logger.Debug("{0} finished: {1}\n Execution time: {2}\n", this.EventName, now, time);
            }
        }
    }
}
