/*
 * Holds one vendor's name, version, status and error text, plus two fixed description strings for
 * when some or all vendors are down.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    /// <summary>
    /// Status of one vendor.
    /// </summary>
    public class VendorDetails : IVendorDetails
    {
        public static readonly string STATUS_DESCRIPTION_SOME_VENDORS_DOWN = "Some vendors down";
        public static readonly string STATUS_DESCRIPTION_ALL_VENDORS_DOWN = "All vendors down";

        public string Error { get; set; }

        public string Name { get; set; }

        public VendorStatus Status { get; set; }

        public string Version { get; set; }
    }
}
