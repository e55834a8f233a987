namespace BravaTia.LicenseManager.MitaRex.Enums
{
    /// <summary>
    /// SeltaNo is 0 and BravaTiaOptionsFile 1, set by member order.
    /// </summary>
    public enum BravaTiaLicensingProduct
    {
        SeltaNo,
        BravaTiaOptionsFile,
        // The server's (037) names for the same two products.
        License_Usage_Monitoring = SeltaNo,
        Options_File = BravaTiaOptionsFile,
        BravaTia_OPTIONS_FILE = BravaTiaOptionsFile
    }
}
