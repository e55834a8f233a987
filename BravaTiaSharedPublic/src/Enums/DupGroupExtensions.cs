/*
 * Converts in both directions between the flag-based DUP_GROUP and the single-valued
 * CheckoutPolicy. Round trips can lose information.
 */
namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Conversions between a FLEXlm DUP_GROUP and the checkout policy the broker understands.
    /// </summary>
    public static class DupGroupExtensions
    {
        public static CheckoutPolicy ToCheckoutPolicy(this FLEXlmDupGroup dupGroup)
        {
            // The order of the checks matters because HasFlag is true whenever the bits are
            // contained: 7 (USER, HOST and DISPLAY) contains 3 and gives UserHostStacking, and
            // SITE|USER (0x11) gives SiteStacking.
            if (dupGroup.HasFlag(FLEXlmDupGroup.SITE))
                return CheckoutPolicy.SiteStacking;
            if (dupGroup.HasFlag(FLEXlmDupGroup.NONE))
                return CheckoutPolicy.NonDuplicable;
            if (dupGroup.HasFlag(FLEXlmDupGroup.UserHost))
                return CheckoutPolicy.UserHostStacking;
            // USER without HOST, such as 5 (USER|DISPLAY), ends here. HOST alone (2) falls through
            // to Normal.
            if (dupGroup.HasFlag(FLEXlmDupGroup.USER))
                return CheckoutPolicy.NamedUserStacking;
            return CheckoutPolicy.Normal;
        }

        public static FLEXlmDupGroup ToFLEXlmDupGroup(this CheckoutPolicy policy)
        {
            switch (policy)
            {
                case CheckoutPolicy.SiteStacking:
                    return FLEXlmDupGroup.SITE;
                case CheckoutPolicy.NonDuplicable:
                    return FLEXlmDupGroup.NONE;
                case CheckoutPolicy.NamedUserStacking:
                    return FLEXlmDupGroup.USER;
                case CheckoutPolicy.Host:
                    return FLEXlmDupGroup.HOST;
                default:
                    // Normal, UserHostStacking and the remaining policies map to 7, which maps
                    // back to UserHostStacking. Host maps to 2, which maps back to Normal.
                    return FLEXlmDupGroup.UniqueBy_USER_HOST_DISPLAY;
            }
        }
    }
}
