namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Kind of log a broker or plug-in sends.
    /// </summary>
    public enum LogReaderType
    {
        DebugLog = 0,
        Debug = DebugLog,
        AccessLog = 1,
        LmUtil = AccessLog,
        AuditLog = 2,
    }
}
