/*
 * Identifies a license manager feature by name, vendor, version, additional key and license type,
 * for use as a dictionary or set comparer. Strings compare ordinally and case-sensitively.
 */
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{    
    public class LicenseManagerFeatureKey : IEqualityComparer<ILicenseManagerFeature>
    {
        public bool Equals(ILicenseManagerFeature x, ILicenseManagerFeature y)
        {
            return string.Equals(x.Name, y.Name) &&
                   string.Equals(x.Vendor, y.Vendor) &&
                   string.Equals(x.Version, y.Version) &&
                   string.Equals(x.AdditionalKey, y.AdditionalKey) &&
                   x.LicenseType == y.LicenseType;
        }

        /// <summary>
        /// Hashes exactly the fields Equals compares, so equal features always hash alike; null and
        /// empty strings both add 0. Neither method accepts a null feature.
        /// </summary>
        public int GetHashCode(ILicenseManagerFeature obj)
        {
            var hash = unchecked((int)2166136261);
            unchecked
            {
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Name) ? 0 : obj.Name.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Vendor) ? 0 : obj.Vendor.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Version) ? 0 : obj.Version.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.AdditionalKey) ? 0 : obj.AdditionalKey.GetHashCode());
                hash = hash * 16777619 ^ obj.LicenseType.GetHashCode();
            }

            return hash;
        }
    }
}
