using System;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    /// <summary>
    /// Status of one vendor. The members are implemented explicitly, so they are reachable only
    /// through IVendorDetails.
    /// </summary>
    public class VendorDetails : IVendorDetails
    {
        /// <summary>
        /// Summary texts used when some or all vendors are down.
        /// </summary>
        public static readonly string STATUS_DESCRIPTION_SOME_VENDORS_DOWN = "Some vendors down";
        public static readonly string STATUS_DESCRIPTION_ALL_VENDORS_DOWN = "All vendors down";

        string IVendorDetails.Error { get; set; }

        string IVendorDetails.Name { get; set; }

        VendorStatus IVendorDetails.Status { get; set; }

        string IVendorDetails.Version { get; set; }
    }
}
