namespace QuadeVex.BravaTia.Shared.Enums
{
    public enum ShutdownReasons
    {
        /// <summary>
        /// These values are set explicitly, so they stay the same if members are reordered.
        /// </summary>
        Normal = 0,
        ServerShutdown = 1
    }
}
