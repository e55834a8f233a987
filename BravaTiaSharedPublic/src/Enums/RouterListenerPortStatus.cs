namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Status of a router listener port.
    /// </summary>
    public enum RouterListenerPortStatus
    {
        Running = 0,
        Stopped = 1,
    }
}
