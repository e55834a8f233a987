/*
 * State of one vendor daemon: name, version, error text, and a VendorStatus that is either up or
 * down.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface IVendorDetails
    {
        string Error { get; set; }
        string Name { get; set; }
        VendorStatus Status { get; set; }
        string Version { get; set; }
    }
}
