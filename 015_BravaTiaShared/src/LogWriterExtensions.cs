/*
 * Extension methods that pass each call to the matching log4net ILog method on the wrapped Logger.
 * Each uses a null-conditional call, so calling one on a null LogWriter is allowed and does
 * nothing. This lets callers hold an optional logger without checking it for null.
 */
using System;

namespace BravaTia.Shared
{
    public static class LogWriterExtensions
    {
        #region Separate method list

        public static void Fatal([CanBeNull] this LogWriter log, string message)
        {
            log?.Logger.Fatal(message);
        }

        public static void Fatal([CanBeNull] this LogWriter log, string message, System.Exception exception)
        {
            log?.Logger.Fatal(message, exception);
        }

        public static void FatalFormat([CanBeNull] this LogWriter log, string message, params object[] args)
        {
            log?.Logger.FatalFormat(message, args);
        }

        public static void Error([CanBeNull] this LogWriter log, string message)
        {
            log?.Logger.Error(message);
        }

        /// <summary>
        /// The exception itself is passed as the message object, and log4net renders it as the
        /// logged message.
        /// </summary>
        public static void Error([CanBeNull] this LogWriter log, System.Exception exception)
        {
            log?.Logger.Error(exception);
        }

        public static void Error([CanBeNull] this LogWriter log, string message, System.Exception exception)
        {
            log?.Logger.Error(message, exception);
        }

        public static void ErrorFormat([CanBeNull] this LogWriter log, string message, params object[] args)
        {
            log?.Logger.ErrorFormat(message, args);
        }

        public static void Info([CanBeNull] this LogWriter log, string message)
        {
            log?.Logger.Info(message);
        }

        public static void InfoFormat([CanBeNull] this LogWriter log, string message, params object[] args)
        {
            log?.Logger.InfoFormat(message, args);
        }

        public static void Warn([CanBeNull] this LogWriter log, string message)
        {
            log?.Logger.Warn(message);
        }

        public static void Warn([CanBeNull] this LogWriter log, string message, System.Exception exception)
        {
            log?.Logger.Warn(message, exception);
        }

        public static void WarnFormat([CanBeNull] this LogWriter log, string message, params object[] args)
        {
            log?.Logger.WarnFormat(message, args);
        }

        public static void Debug([CanBeNull] this LogWriter log, string message)
        {
            log?.Logger.Debug(message);
        }

        public static void DebugFormat([CanBeNull] this LogWriter log, string message, params object[] args)
        {
            log?.Logger.DebugFormat(message, args);
        }

        #endregion

        #region Other

        /// <summary>
        /// Returns null when there is no logger. A C# using statement accepts a null resource and
        /// skips Dispose, so using (log.CreateTimeLogger("Import")) works either way. If log is not
        /// null but timeScopeName is null, the TimeLogger constructor throws.
        /// </summary>
        [CanBeNull]
        public static TimeLogger CreateTimeLogger([CanBeNull] this LogWriter log, string timeScopeName)
        {
            if (log == null)
            {
                return null;
            }

            return new TimeLogger(log.Logger, timeScopeName);
        }

        #endregion
    }
}
