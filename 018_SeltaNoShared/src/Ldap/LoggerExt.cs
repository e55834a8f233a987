/*
 * Wraps an operation with debug log lines for its start and its finish, including the elapsed
 * time. Each call tags both of its lines with the same random six-character hex prefix, so the
 * pair can be matched when operations interleave. The finish line is written in finally, so it
 * appears even when the operation throws, and the exception still propagates.
 */
using System;
using System.Threading.Tasks;
using log4net;
using System.Diagnostics;

namespace SeltaNo.Shared.Ldap
{
    public static class LoggerExt
    {
        public static T LogOperation<T>(this ILog log, Func<T> operation, string operationDescription, Func<T, string> resultMakerText)

        {
            string operationPrefixId = Guid.NewGuid().ToString("N").Substring(0, 6);
            log.Debug($"[{operationPrefixId}] Start operation {operationDescription}");
            var sw = Stopwatch.StartNew();
            T result = default;
            try
            {
                result = operation();
                return result;
            }
            finally
            {
                sw.Stop();
                // If the operation threw, result is still default(T), and that is what
                // resultMakerText receives. Any exception from the text maker is swallowed,
                // leaving an empty result text.
                string resultText = SafeExecute(() => resultMakerText(result));
                log.Debug($"[{operationPrefixId}] Finished operation elapsed: {sw.Elapsed} {resultText}");

            }

        }

        public static async Task LogAsyncOperation(this ILog log, Func<Task> operation, string operationDescription)
        {
            string operationPrefixId = Guid.NewGuid().ToString("N").Substring(0, 6);
            log.Debug($"[{operationPrefixId}] Start operation {operationDescription}");
            var sw = Stopwatch.StartNew();
            try
            {

                // ConfigureAwait(false) lets the finally block continue on any thread instead of
                // the captured context.
                await operation().ConfigureAwait(false);

            }
            finally
            {
                sw.Stop();

                log.Debug($"[{operationPrefixId}] Finished operation elapsed: {sw.Elapsed}");

            }

        }

        private static string SafeExecute(Func<string> func)
        {
            try
            {
                return func();
            }
            catch
            {
                return string.Empty;
            }
        }
    }

}
