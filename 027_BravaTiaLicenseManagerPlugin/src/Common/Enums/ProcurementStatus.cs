namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    /// <summary>
    /// Superseded and expired can both apply at once, so SupersededAndExpired is its own value.
    /// </summary>
    public enum ProcurementStatus
    {
        Valid,
        Superseded,
        Expired,
        SupersededAndExpired,
        Future
    }
}
