/*
 * Holds one license package's identity, dates, components and supersede and suite flags, and
 * supplies FLEXlmPackageKeyComparer so that packages can be matched by key. The comparer treats
 * two packages as the same when their name, vendor, version and issuing date agree. It ignores
 * start date, components and flags.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class FLEXlmPackage : ILicensePackage
    {
        public string PackageName { get; set; }
        public string Vendor { get; set; }
        public string Version { get; set; }

        public IList<ILicensePackageComponent> PackageComponents { get; set; }

        public bool Supersedes { get; set; }
        public string[] SupersedingList { get; set; }

        public bool Suite { get; set; }
        public bool SuiteReserved { get; set; }

        public DateTime? IssuingDate { get; set; }
        public DateTime? StartDate { get; set; }
    }

    class FLEXlmPackageKeyComparer : IEqualityComparer<FLEXlmPackage>
    {
        public bool Equals(FLEXlmPackage x, FLEXlmPackage y)
        {
            // String comparison is ordinal and case-sensitive. A null string differs from an empty
            // one here even though both hash the same. Both arguments are dereferenced, so neither
            // may be null.
            return string.Equals(x.PackageName, y.PackageName)
                   && string.Equals(x.Vendor, y.Vendor)
                   && string.Equals(x.Version, y.Version)
                   && Equals(x.IssuingDate, y.IssuingDate);
        }

        public int GetHashCode(FLEXlmPackage obj)
        {
            unchecked // Overflow is fine, just wrap
            {
                // The hash starts from a fixed seed. For each key field it multiplies by a fixed
                // number, XORs in that field's hash and wraps on overflow. Null or empty strings
                // and a missing date contribute 0, and the fields are the same ones Equals
                // compares.
                int hash = (int)2166136261;
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.PackageName) ? 0 : obj.PackageName.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Vendor) ? 0 : obj.Vendor.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Version) ? 0 : obj.Version.GetHashCode());
                hash = hash * 16777619 ^ (obj.IssuingDate.HasValue ? obj.IssuingDate.GetHashCode() : 0);
                return hash;
            }
        }
    }
}
