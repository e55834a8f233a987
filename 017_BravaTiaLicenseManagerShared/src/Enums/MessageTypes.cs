namespace BravaTia.LicenseManager.Shared.Enums
{
    public enum MessageTypes
    {
        None = 0,

        Error = 1,

        GetLicenseAvailability = 2,
        LicenseAvailability = 3,

        GetVendorDefinedInformation = 4,
        VendorDefinedInformation=5,

        GetLicenseManagerDetails = 6

    }
}
