/*
 * Server logger kinds with explicit values; zero, None, is the default.
 */
namespace BravaTia.Server.Utils
{
    public enum ServerLoggerNeeded 
    {
        None=0,
        Broker = 1,
        Unmanaged = 2
    }
}
