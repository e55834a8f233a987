/*
 * Wraps a required log4net ILog. Create turns a null logger into a null LogWriter, which the
 * LogWriterExtensions methods accept and treat as logging switched off.
 */
using log4net;

namespace BravaTia.Shared
{
    public sealed class LogWriter
    {
        public LogWriter([NotNull] ILog logger)
        {
            if (logger == null)
            {
                throw new System.ArgumentNullException(nameof(logger));
            }

            Logger = logger;
        }

        public ILog Logger { get; }

        public static LogWriter Create([CanBeNull] ILog logger)
        {
            if (logger == null)
            {
                return null;
            }

            return new LogWriter(logger);
        }
    }
}
