/*
 * Contract for a vendor extension: a Vendor string, a method returning LicenseManagerInfo, and one
 * turning such info into an IList of LicenseManager.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.VO;

namespace BravaTia.Shared.VendorsExtensions
{
    public interface IVendorExtension
    {
        String Vendor { get; }
        LicenseManagerInfo GetLicenseManagerInfo();
        IList<LicenseManager> ParseLicenseManagerInfo(LicenseManagerInfo serverInfo);
    }
}
