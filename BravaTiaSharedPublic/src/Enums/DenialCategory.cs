/*
 * Many names share a number, so parsing any alias gives the same stored value, and turning a
 * number back into a name yields only one of its aliases. For example, NoLicenses,
 * DENIED_INSUFFICIENT and LicenseInUse all equal Unavailable, which is 5.
 */
namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Category of a license denial. Stored as a number (CATEGORY).
    /// </summary>
    public enum DenialCategory
    {
        /// <summary>
        /// An alias may name a member declared further down; C# allows that.
        /// </summary>
        UNKNOWN = Unknown,
        Other = Unknown,
        Unknown = 0,
        OtherErrors = Unknown,
        LICENSING = Licensing,
        Licensing = 1,
        FeatureNotAuthorized = Licensing,
        USER = 2,
        BORROW = 3,
        SERVER = Server,
        LicensingServerComponent = Server,
        InternalFailoverError = Server,
        Server = 4,
        NoLicenseAvailable = Unavailable,
        NoLicenses = Unavailable,
        Unavailable = 5,
        DENIED_INSUFFICIENT = Unavailable,
        LicenseInUse = Unavailable,
        External = 6,
        Internal = 7,
        Configuration = 8,
        Hardware = 9,
        Network = 10,
        Security = 11,
        Software = 12,
    }
}
