namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Protocol of a router listener port.
    /// </summary>
    public enum RouterListenerPortProtocol
    {
        TCP = 0,
        UDP = 1,
    }
}
