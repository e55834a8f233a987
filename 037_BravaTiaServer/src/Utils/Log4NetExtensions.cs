/*
 * Gives ILog extra Debug/Info/Warn/Error/Fatal "FormatEx" calls that all end in Write, taking
 * either a format with params arguments or an interpolated string split into its format and
 * arguments. Write checks the level first, takes a trailing Exception off the arguments, formats
 * only when arguments remain, and hands the text and exception to the underlying logger.
 */
using System;
using System.Globalization;
using System.Linq;
using log4net;
using log4net.Core;

namespace BravaTia.Server.Utils
{
    /// <summary>
    /// Format-style logging that is safe for already formatted text: without arguments the text
    /// is logged as it is (braces included), and a trailing exception argument is logged as the
    /// exception. Nothing is formatted when the level is off.
    /// </summary>
    public static class Log4NetExtensions
    {
        public static void DebugFormatEx(this ILog log, string format, params object[] args) => Write(log, Level.Debug, format, args);

        public static void InfoFormatEx(this ILog log, string format, params object[] args) => Write(log, Level.Info, format, args);

        public static void WarnFormatEx(this ILog log, string format, params object[] args) => Write(log, Level.Warn, format, args);

        public static void ErrorFormatEx(this ILog log, string format, params object[] args) => Write(log, Level.Error, format, args);

        public static void FatalFormatEx(this ILog log, string format, params object[] args) => Write(log, Level.Fatal, format, args);

        /// <summary>
        /// The interpolated string's Format holds the numbered holes and GetArguments their values,
        /// so a trailing exception hole reaches Write as the last argument like in the params
        /// overloads.
        /// </summary>
        public static void DebugFormatEx(this ILog log, FormattableString message) => Write(log, Level.Debug, message.Format, message.GetArguments());

        public static void InfoFormatEx(this ILog log, FormattableString message) => Write(log, Level.Info, message.Format, message.GetArguments());

        public static void WarnFormatEx(this ILog log, FormattableString message) => Write(log, Level.Warn, message.Format, message.GetArguments());

        public static void ErrorFormatEx(this ILog log, FormattableString message) => Write(log, Level.Error, message.Format, message.GetArguments());

        public static void FatalFormatEx(this ILog log, FormattableString message) => Write(log, Level.Fatal, message.Format, message.GetArguments());

        /// <summary>
        /// Shared by every overload; a null log or a disabled level returns before any argument is
        /// inspected or formatted.
        /// </summary>
        private static void Write(ILog log, Level level, string format, object[] args)
        {
            if (log == null || !log.Logger.IsEnabledFor(level))
                return;

            args = args ?? new object[0];
            // Only the last argument is checked: DebugFormatEx("Loaded {0}", 5, ex) logs "Loaded
            // 5" with ex attached, while an exception in an earlier position is formatted as text.
            Exception exception = args.LastOrDefault() as Exception;
            if (exception != null)
                args = args.Take(args.Length - 1).ToArray();

            // With no arguments left the format is logged unchanged, so text holding braces cannot
            // make string.Format throw; InvariantCulture keeps numbers and dates the same whatever
            // the thread culture.
            string message = args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, format, args) : format;
            // Passing this class as the boundary type lets log4net report the caller of the
            // extension, not this helper, as the location.
            log.Logger.Log(typeof(Log4NetExtensions), level, message, exception);
        }
    }
}
