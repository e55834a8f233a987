namespace BravaTia.LicenseManager.MitaRex.Enums
{
    /// <summary>
    /// Values follow declaration order, Evaluation 0 through Trial 11, so add new members only at
    /// the end.
    /// </summary>
    public enum BravaTiaLicenseTypes
    {
        Evaluation,
        Light,
        SingleVendor,
        Pro,
        Enterprise,
        Academic,
        Legacy,
        NotLicensed,
        SiteLicense,
        Standard,
        LiveMonitoring,
        Trial
    }
}
