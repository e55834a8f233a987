namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    public enum VendorStatus
    {
        UP,
        Down
    }
}
