/*
 * Lists license states. The members after each grouping comment are simply appended, and the last
 * three reuse existing values.
 */
namespace BravaTia.LicenseManager.Enums
{
    /// <summary>
    /// Members without an explicit value are numbered from 0 in declaration order, so inserting one
    /// in the middle shifts the numbers of every later member.
    /// </summary>
    public enum LicenseStatus
    {
        LicenseFileNotFound,
        Light,
        EvaluationAllExpired,
        EvaluationNotAllExpired,
        FullAllExpired,
        FullNotAllExpired,
        LightAllExpired,
        LicenseVersionNotSupported,
        LicenseFileIsInvalid,
        LiveMonitoring,
        LiveMonitoringAllExpired,
        // GetLicenseInfo (046)
        Trial,
        TrialExpired,
        BravaTiaTerm,
        BravaTiaTermExpired,
        Permanent,
        PermanentExpired,
        Subscription,
        SubscriptionExpired,
        // installer (029)
        Valid,
        Expired,
        NotYetValid,
        InvalidFileFormat,
        CloudValid,
        CloudNotValid,
        MeteringValid,
        MeteringNotValid,
        AddOnValid,
        AddOnNotValid,
        NotStarted,
        ValidExpired,
        ExpiresOnFirstUse,
        Expiring,
        Undefined,
        ValidTrial,
        ValidLight,
        ValidEnterprise,
        ValidCompliance,
        ACTIVE,
        INITIAL,
        EXPIRED,
        EXPIRED_GRACE_PERIOD,
        // other spellings of one status (014, 029)
        Unlicensed = LicenseFileNotFound,
        MissingLicenseFiles = LicenseFileNotFound,
        InvalidLicenseFileVersion = LicenseVersionNotSupported
    }
}
