/*
 * Ranks logging severity; declaration order gives ALL the value 0 up to OFF at 6.
 */
namespace QuadeVex.BravaTia.Client.Enums
{
    public enum LoggingLevel
    {
        ALL,
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL,
        OFF
    }
}
