namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Status of a license router.
    /// </summary>
    public enum RouterStatus
    {
        OK = 0,
        Active = 1,
        ActiveWithErrors = 2,
        Disabled = 3,
        Disconnected = 4,
        Pass = 5,
        Blocked = 6,
        Fail = 7,
    }
}
