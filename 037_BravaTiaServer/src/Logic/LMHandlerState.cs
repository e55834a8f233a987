/*
 * Lifecycle states of a handler: initializing, ready, stopping, stopped.
 */
namespace BravaTia.Server.Logic
{
    public enum LMHandlerState
    {
        Initializing,
        Ready,
        Stopping,
        Stopped
    }
}
