/*
 * Parsed contents of a license file: its feature entries, its vendor-defined entries and its
 * license server line.
 */
using BravaTia.LicenseManager.Shared.Domain;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Shared.VO
{
    public class LicenseFile
    {
        public List<ILicenseFeature> Features { get; set; }
        public List<IVendorDefined> VendorDefinedList { get; set; }
        public LicenseServer Server { get; set; }
    }
}
