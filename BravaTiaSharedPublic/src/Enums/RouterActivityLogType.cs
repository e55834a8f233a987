namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Kind of a router activity-log entry.
    /// </summary>
    public enum RouterActivityLogType
    {
        General = 0,
        UserDetails = 1,
    }
}
