namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Keys of the parsed log-action lists (checkouts, denials to resolve, direct denials).
    /// </summary>
    public enum LogActionType
    {
        OUT = Checkout,
        Checkout = 0,
        CloseAction = Checkout,
        Denial = 1,
        DENIAL = Denial,
        COactions = 2,
        IN = COactions,
        DirectDenial = COactions,
    }
}
