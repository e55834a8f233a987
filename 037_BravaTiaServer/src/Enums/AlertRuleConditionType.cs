/*
 * Alert condition kinds with fixed numeric values; Undefined is an alias of Unknown, so both equal
 * 0.
 */
namespace BravaTia.Server.Enums
{
    public enum AlertRuleConditionType
    {
        Undefined = Unknown,
        Unknown = 0,
        FeatureUsageByPercentage = 1,
        LicenseDuplicateUsage = 2,
        FeatureExpirationDate = 3,
        NotConnectedLicenseManagers = 4,
        UsersWithoutDefaultGroup = 5,
        UsersWithoutDefaultProject = 6,
        FeatureUsageByPeriod = 7,
        MaxDenialsByPeriod = 8
    }
}
