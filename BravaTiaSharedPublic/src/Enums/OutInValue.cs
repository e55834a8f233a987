namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Direction of a usage-log action.
    /// </summary>
    public enum OutInValue
    {
        Out = OUT,
        OUT = 0,
        In = IN,
        IN = 1,
        Denied = DENIED,
        DENIED = 2,
        DENY = DENIED,
    }
}
