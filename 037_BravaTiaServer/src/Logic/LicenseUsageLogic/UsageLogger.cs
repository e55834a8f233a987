using System;
using System.Linq;
using System.Text;

using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

using log4net;
using log4net.Core;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Provide structured logging for license usage processing.
    /// </summary>
    internal sealed class UsageLogger
    {
        /// <summary>
        /// Writable console logger.
        /// </summary>
        private readonly ILog Log;

        /// <summary>
        /// Create new instance based with defined <paramref name="log"/>.
        /// </summary>
        /// <param name="log">Writable console logger.</param>
        public UsageLogger(ILog log = null)
        {
            // A null log falls back to the logger named for this type.
            this.Log = log ?? LogManager.GetLogger(typeof(UsageLogger));
        }

        /// <summary>
        /// Write info message
        /// </summary>
        /// <param name="message">Info message.</param>
        public void Info(string message)
        {
            this.Write(Level.Info, message);
        }

        /// <summary>
        /// Write info message
        /// </summary>
        /// <param name="format">Info message format.</param>
        /// <param name="args">Arguments to be inserted into <paramref name="format"/>.</param>
        /// <example>
        /// if <paramref name="format"/> is "Value = {0}, OtherValue = {1}", than you should pass any value
        /// instead of {0}, and other value instead of {1}
        /// </example>
        public void Info(string format, params object[] args)
        {
            this.Write(Level.Info, format, args);
        }

        /// <summary>
        /// Write debug message
        /// </summary>
        /// <param name="message">Debug message.</param>
        public void Debug(string message)
        {
            this.Write(Level.Debug, message);
        }

        /// <summary>
        /// Write debug message
        /// </summary>
        /// <param name="format">Debug message format.</param>
        /// <param name="args">Arguments to be inserted into <paramref name="format"/>.</param>
        /// <example>
        /// if <paramref name="format"/> is "Value = {0}, OtherValue = {1}", than you should pass any value
        /// instead of {0}, and other value instead of {1}
        /// </example>
        public void Debug(string format, params object[] args)
        {
            this.Write(Level.Debug, format, args);
        }

        /// <summary>
        /// Write warn message
        /// </summary>
        /// <param name="message">Warn message.</param>
        public void Warn(string message)
        {
            this.Write(Level.Warn, message);
        }

        /// <summary>
        /// Write warn message
        /// </summary>
        /// <param name="format">Warn message.</param>
        /// <param name="args">Arguments to be inserted into <paramref name="format"/>.</param>
        /// <example>
        /// if <paramref name="format"/> is "Value = {0}, OtherValue = {1}", than you should pass any value
        /// instead of {0}, and other value instead of {1}
        /// </example>
        public void Warn(string format, params object[] args)
        {
            this.Write(Level.Warn, format, args);
        }

        /// <summary>
        /// Write error message
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="exception">Optional. If you what to log exception.</param>
        public void Error(string message, Exception exception = null)
        {
            // Choosing the overload explicitly avoids resolving to the params object[] Write and
            // formatting the exception as an argument.
            if (exception != null)
            {
                this.Write(Level.Error, message, exception);
            }
            else
            {
                this.Write(Level.Error, message);
            }
        }

        /// <summary>
        /// Write error message
        /// </summary>
        /// <param name="format">Error message.</param>
        /// <param name="args">Arguments to be inserted into <paramref name="format"/>.</param>
        /// <example>
        /// if <paramref name="format"/> is "Value = {0}, OtherValue = {1}", than you should pass any value
        /// instead of {0}, and other value instead of {1}
        /// </example>
        public void Error(string format, params object[] args)
        {
            this.Write(Level.Error, format, args);
        }

        /// <summary>
        /// Write message of <paramref name="level"/> considering <paramref name="format"/> and <paramref name="args"/>.
        /// </summary>
        /// <param name="level">Log4net level.</param>
        /// <param name="format">Any message format.</param>
        /// <param name="args">Arguments to be inserted into <paramref name="format"/>.</param>
        /// <example>
        /// if <paramref name="format"/> is "Value = {0}, OtherValue = {1}", than you should pass any value
        /// instead of {0}, and other value instead of {1}
        /// </example>
        public void Write(Level level, string format, params object[] args)
        {
            // With no args, string.Format still parses the text, so literal braces in format must
            // be doubled or it throws FormatException.
            string message = string.Format(format, args);
            this.Write(level, message);
        }

        /// <summary>
        /// Write message of <paramref name="level"/> and <paramref name="ex"/>
        /// </summary>
        /// <param name="level">Log4net level.</param>
        /// <param name="message">Message to be logged.</param>
        /// <param name="ex">Exception that should be logged.</param>
        public void Write(Level level, string message, Exception ex = null)
        {
            // Passing typeof(UsageLogger) as the caller type lets log4net attribute location info
            // to the caller of this wrapper rather than to the wrapper itself.
            this.Log.Logger.Log(typeof(UsageLogger), level, message, ex);
        }

        /// <summary>
        /// Create new <see cref="TimeLogger"/> instance for <paramref name="eventName"/> event passed.
        /// </summary>
        /// <param name="eventName">Event name to be logged to the console.</param>
        /// <returns>New instance.</returns>
        /// <remarks>
        /// Normally you should put this logger inside <code>using</code>
        /// </remarks>
        public TimeLogger CreateTimeLogger(string eventName)
        {
            if (eventName == null)
            {
                throw new ArgumentNullException("eventName");
            }

            return new TimeLogger(this, eventName);
        }

        /// <summary>
        /// Log time of execution.
        /// </summary>
        internal sealed class TimeLogger : IDisposable
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="TimeLogger"/> class.
            /// </summary>
            /// <param name="logger">Console logger.</param>
            /// <param name="eventName">The event name to be logged to the console.</param>
            internal TimeLogger(UsageLogger logger, string eventName)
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
                // DateTime.Now is local time, so a clock or daylight-saving change during the
                // timed block skews the reported span.
                this.Start = DateTime.Now;

                this.Logger.Debug("{0} started: {1}", this.EventName, this.Start);
            }

            /// <summary>
            /// Console logger.
            /// </summary>
            private UsageLogger Logger { get; set; }

            /// <summary>
            /// Event name to be logged.
            /// </summary>
            private string EventName { get; set; }

            /// <summary>
            /// Date time when <see cref="TimeLogger"/> has been created to the console.
            /// </summary>
            private DateTime Start { get; set; }

            /// <summary>
            ///  Log event name, end and total time to the console.
            /// </summary>
            public void Dispose()
            {
                DateTime end = DateTime.Now;
                TimeSpan span = end - this.Start;

                // Dispose logs each time it is called, so disposing twice writes the finish line
                // twice.
                this.Logger.Debug("{0} finished: {1} Execution time: {2}", this.EventName, end, span);
            }
        }
    }

    /// <summary>
    /// Provide extensions to help logging all objects in this assembly.
    /// </summary>
    internal static class UsageLoggerExtensions
    {
        /// <summary>
        /// Indent string to be inserted if a structured data is being logged.
        /// </summary>
        private const string IndentString = "    ";

        /// <summary>
        /// If null object is being logged than it coverts to this string. 
        /// </summary>
        private const string NullString = "<NULL>";

        /// <summary>
        /// Default format provide for this assembly.
        /// </summary>
        private static readonly IFormatProvider FormatProvider = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns <see cref="IUsage"/> as a string considering log formatting.
        /// </summary>
        /// <param name="usage">Any instance of <see cref="IUsage"/>.</param>
        /// <returns>Formatted string.</returns>
        public static string ToLogString(this IUsage usage)
        {
            if (usage == null)
            {
                throw new ArgumentNullException("usage");
            }

            // When EndTime is not set yet, the candidate end is shown; if both are null,
            // NullString is printed.
            DateTime? endTime = usage.EndTime ?? usage.EndTimeCandidate;

            return string.Format(
                "ID = {0}, Source = {1}, Start = {2}, End = {3}",
                usage.ID.ValueOrNullString(),
                usage.CreationSource,
                usage.StartTime,
                endTime.ValueOrNullString());
        }

        /// <summary>
        /// Returns <see cref="Sessions"/> as a string considering log formatting.
        /// </summary>
        /// <param name="sessions">Any instance of <see cref="Sessions"/>.</param>
        /// <returns>Formatted string.</returns>
        public static string ToLogString(this Sessions sessions)
        {
            if (sessions == null)
            {
                throw new ArgumentNullException("sessions");
            }

            StringBuilder builder = new StringBuilder("Sessions: \n");

            // Session types with no entries are skipped, so an empty Sessions still yields just
            // the header line.
            var sessionsToLog = sessions.Where(item => item.Value.Count > 0);
            bool first = true;
            foreach (var item in sessionsToLog)
            {
                // A blank line separates groups but is not written before the first group.
                if (!first)
                {
                    builder.AppendLine();
                }

                builder.Indent()
                    .AppendFormat("{0} sessions: Count = {1}", item.Key, item.Value.Count);
                builder.AppendLine();

                // Each usage line has no trailing newline in its format, so lines from one group
                // run together on a single line.
                LogTop(item.Value, builder, "    {0}", asString: (usage) => usage.ToLogString());

                first = false;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns <see cref="UsageLimitCollection"/> as a string considering log formatting.
        /// </summary>
        /// <param name="usages">Any instance of <see cref="UsageLimitCollection"/>.</param>
        /// <param name="usageLimitName">Name of <paramref name="usages"/> object.</param>
        /// <returns>Formatted string.</returns>
        public static string ToLogString(this UsageLimitCollection usages, string usageLimitName)
        {
            if (usages == null)
            {
                throw new ArgumentNullException("usages");
            }

            if (usageLimitName == null)
            {
                throw new ArgumentNullException("usageLimitName");
            }

            var builder = new StringBuilder();

            builder.AppendFormat("{0}: ", usageLimitName);

            // Output shape depends on the count: "<Empty>" plus a newline, a single item inline
            // with no newline, or one indented line per item.
            if (usages.Count == 0)
            {
                builder.AppendLine("<Empty>");
            }
            else if (usages.Count == 1)
            {
                builder.Append(usages.First());
            }
            else
            {
                builder.AppendLine();
                // Items are formatted through their ToString.
                LogTop(usages, builder, "    {0}" + Environment.NewLine);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns <see cref="SessionsState"/> as a string considering log formatting.
        /// </summary>
        /// <param name="state">Any instance of <see cref="SessionsState"/>.</param>
        /// <returns>Formatted string.</returns>
        public static string ToLogString(this SessionsState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            StringBuilder builder = new StringBuilder("State:\n");

            // Only the check time uses the invariant culture; UsageLimit below uses the current
            // culture.
            builder.AppendFormat(FormatProvider, "Check time:{0}\n", state.Time);
            builder.AppendFormat("UsageLimit:{0}\n", state.UsageLimit);

            builder.AppendFormat("States:\n");

            // add sessions counts by session types
            LogTop(state.Sessions, builder, "\t{0}\n");

            return builder.ToString();
        }

        /// <summary>
        /// Add all items from <paramref name="items"/> collection to the <paramref name="builder"/> considering all options
        /// </summary>
        /// <typeparam name="T">Any type to be log.</typeparam>
        /// <param name="items">Items to be logged.</param>
        /// <param name="builder">String builder to store logged values.</param>
        /// <param name="format">Format to be applied to any <paramref name="items"/>.</param>
        /// <param name="top">Number of <paramref name="items"/> to be logged. 0 for all.</param>
        /// <param name="asString">Optional. Convert any item to string by using this function.</param>
        /// <remarks>
        /// if <paramref name="format"/> is "Value = {0}" than you should pass any item instead of {0}.
        /// </remarks>
        private static void LogTop<T>(System.Collections.Generic.IEnumerable<T> items, StringBuilder builder, string format, int top = 0, Func<T, string> asString = null)
        {
            int index = 0;
            foreach (T item in items)
            {
                // The item is passed as a single object so that format gets exactly one argument,
                // whether or not asString is supplied.
                builder.AppendFormat(format, (asString != null) ? asString(item) : (object)item);

                if (top != 0)
                {
                    // index is counted after appending, so top = N writes N+1 items before "..."
                    // is written. A top of 0 writes all items.
                    if (++index > top)
                    {
                        builder.AppendLine("...");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Add empty prefix for each line.
        /// </summary>
        /// <param name="builder">String to be formatted</param>
        /// <returns>The same string builder.</returns>
        private static StringBuilder Indent(this StringBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }

            return builder.Append(IndentString);
        }

        /// <summary>
        /// Returns original if not null string of value or <see cref="NullString"/> string.
        /// </summary>
        /// <param name="value">Any value.</param>
        /// <returns>Original object if is not null or <see cref="NullString"/> string.</returns>
        private static object ValueOrNullString(this object value)
        {
            // This returns the value itself rather than its string, so string.Format still applies
            // normal formatting to non-null values.
            return value ?? NullString;
        }
    }
}
