namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Where a license's checkout policy (dup group) came from. Stored as a number.
    /// </summary>
    public enum CheckoutPolicySource
    {
        Vendor = 0,
        Customer = 1,
        Manual = 2,
        DupGroup = 3,
        DupGroupConfigFile = 4,
    }
}
