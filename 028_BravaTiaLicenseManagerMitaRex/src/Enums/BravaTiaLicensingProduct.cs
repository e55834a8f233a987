namespace BravaTia.LicenseManager.MitaRex.Enums
{
    /// <summary>
    /// SeltaNo is 0 and BravaTiaOptionsFile 1, set by member order.
    /// </summary>
    public enum BravaTiaLicensingProduct
    {
        SeltaNo,
        BravaTiaOptionsFile
    }
}
