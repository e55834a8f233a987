namespace BravaTia.LicenseManager.Enums
{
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
        LiveMonitoringAllExpired


    }
}
