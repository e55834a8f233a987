namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Enabled state of a license server ('0', '1', other).
    /// </summary>
    public enum LicenseServerEnableStatus
    {
        False = 0,
        True = 1,
        Unknown = 2,
    }
}
