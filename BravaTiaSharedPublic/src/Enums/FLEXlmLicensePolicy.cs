namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Kind of a license-file entry (parsed case-insensitively from its first word).
    /// </summary>
    public enum FLEXlmLicensePolicy
    {
        FEATURE = 0,
        INCREMENT = 1,
        UPGRADE = 2,
        licpolicy_upgrade = UPGRADE,
        UNCOUNTED = 3,
        Uncounted = UNCOUNTED,
    }
}
