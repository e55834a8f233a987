
/*
 * Broker command execution states, numbered implicitly from UNKNOWN at 0.
 */
namespace BravaTia.Server.Enums
{
    public enum BrokerCommandExecutionStatus
    {
        UNKNOWN, NEW, ON_PROCESS, OK, ERROR,
    };
}
