namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// How checkouts of one feature share a license (sent to the broker as a number).
    /// </summary>
    public enum CheckoutPolicy
    {
        Normal = 0,
        // each checkout counts; removal matches user, host and display
        EXCLUDE = NonDuplicable,
        NonDuplicable = 1,
        SiteStacking = 2,
        // removal matches user and host
        REGULAR = UserHostStacking,
        UserHostStacking = 3,
        NamedUserStacking = 4,
        User = NamedUserStacking,
        PermitHold = 5,
        Host = 6,
        Workstation = 7,
    }
}
