/*
 * Zero-session indication kinds with explicit values 0 to 3.
 */
namespace BravaTia.Server.Logic.Offline
{
    public enum ZeroSessionsIndicationEnum
    {
        NONE = 0,
        START = 1,
        END = 2,
        SECTION = 3
    }
}
