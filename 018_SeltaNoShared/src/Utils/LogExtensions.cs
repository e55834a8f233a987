using System;
using log4net;

namespace SeltaNo.Shared.Utils
{
    public static class LogExtensions
    {
        /// <summary>
        /// Logs an error with its exception.
        /// </summary>
        public static void ErrorExt(this ILog log, string message, Exception exception)
        {
            log.Error(message, exception);
        }
    }
}
