/*
 * Aliases share values, so parsing License, FeatureInUse or LicensesUnavailable gives 1, the same
 * as MAX_LICENSES_REACHED, and NotAuthorized gives 4.
 */
namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Kind of a license denial.
    /// </summary>
    public enum DenialType
    {
        GENERIC_DENIAL = Unknown,
        Unknown = 0,
        // no license free
        License = MAX_LICENSES_REACHED,
        MAX_LICENSES_REACHED = 1,
        LicensesUnavailable = MAX_LICENSES_REACHED,
        LicenseUnavailable = MAX_LICENSES_REACHED,
        FeatureInUse = MAX_LICENSES_REACHED,
        MAX_USERS_REACHED = 2,
        Reservation = 3,
        UnlicensedFeature = 4,
        NotAuthorized = UnlicensedFeature,
        System = 5,
        User = 6,
        Connection = 7,
        In = 8,
        automatic = 9,
    }
}
