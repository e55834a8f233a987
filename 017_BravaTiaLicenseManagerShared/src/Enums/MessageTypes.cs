namespace BravaTia.LicenseManager.Shared.Enums
{
    /// <summary>
    /// One value per message; the names used by the server (037), the licence engine (046) and the
    /// installer (029) are aliases of it. Member order is chosen so that ToString() of the two reply
    /// values gives 046's names (LmAvailabilityRsp, LmVendorKeyRsp).
    /// </summary>
    public enum MessageTypes
    {
        /// <summary>
        /// Only 0 to 7 are distinct values. Each alias must equal one of them, so parsing any of a
        /// message's names gives the same value and comparisons work across all names.
        /// </summary>
        None = 0,
        Undefined = None,

        Error = 1,
        ERROR = Error,

        GetLicenseAvailability = 2,
        LmAvailabilityReq = GetLicenseAvailability,
        LICENSING = GetLicenseAvailability,
        QueryLicenseAvailability = GetLicenseAvailability,
        LmAvailabilityRsp = 3,
        LicenseAvailability = LmAvailabilityRsp,
        Availability = LmAvailabilityRsp,
        ResponseLicenseAvailability = LmAvailabilityRsp,

        GetVendorDefinedInformation = 4,
        LmVendorKeyReq = GetVendorDefinedInformation,
        VENDOR = GetVendorDefinedInformation,
        QueryVendorDefined = GetVendorDefinedInformation,
        VendorDefinedInformation=5,
        Vendor = VendorDefinedInformation,
        VendorDefinedResponse = VendorDefinedInformation,
        LmVendorKeyRsp = VendorDefinedInformation,

        GetLicenseManagerDetails = 6,
        LmServerReq = GetLicenseManagerDetails,
        GET_LICENSE_SERVICES_DETAILS = GetLicenseManagerDetails,
        LicenseServerDetails = GetLicenseManagerDetails,

        Request = 7,
        GetLicense = Request
    }
}
