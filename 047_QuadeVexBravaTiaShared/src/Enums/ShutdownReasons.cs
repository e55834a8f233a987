namespace QuadeVex.BravaTia.Shared.Enums
{
    public enum ShutdownReasons
    {
        /// <summary>
        /// These values are set explicitly, so they stay the same if members are reordered.
        /// </summary>
        Normal = 0,
        ServerShutdown = 1,
        Unknown = 2,
        // Other spellings used by the servers (037 src/QuadeVex), agents (048) and extension (050).
        NORMAL = Normal, Manual = Normal,
        AutomaticShutdown = ServerShutdown, APPLICATION_CLOSING = ServerShutdown,
        UNKNOWN = Unknown
    }
}
