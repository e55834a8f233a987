/*
 * Decides whether two features are the same license feature by identity fields, ignoring
 * quantities, procurements and product name. Equals handles nulls and reference identity and
 * requires both or neither to have a parent package. It then compares name, duplicate group under
 * a lenient rule, host IDs, token settings, license type, vendor, the vendor string after
 * Truncate(1000), version, kind and additional key, and recurses into the parents. GetHashCode
 * hashes the same fields except the two that equality treats loosely.
 */
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class FeatureKeyComparer : EqualityComparer<IFeature>
    {
        public override bool Equals(IFeature x, IFeature y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            if (x == y)
            {
                return true;
            }

            if ((x.ParentPackageFeature == null && y.ParentPackageFeature != null) || (x.ParentPackageFeature != null && y.ParentPackageFeature == null))
                return false;

            if (!string.Equals(x.FeatureName, y.FeatureName))
                return false;

            var isEqual = true;
            isEqual = isEqual && CompareDupGroup(x.DupGroup, y.DupGroup);
            isEqual = isEqual && string.Equals(x.HostIDs, y.HostIDs);
            isEqual = isEqual && x.IsTokenBased.Equals(y.IsTokenBased);
            isEqual = isEqual && x.LicenseType.Equals(y.LicenseType);
            isEqual = isEqual && x.NumOfTokens.Equals(y.NumOfTokens);
            isEqual = isEqual && string.Equals(x.Vendor, y.Vendor);

            var vendorString1 =
                y.VendorString.Truncate(1000);

            var vendorString2 =
                x.VendorString.Truncate(1000);

            isEqual = isEqual && string.Equals(vendorString2, vendorString1);

            isEqual = isEqual && string.Equals(x.Version, y.Version);
            isEqual = isEqual && x.FeatureKind == y.FeatureKind;
            isEqual = isEqual && string.Equals(x.AdditionalKey, y.AdditionalKey);

            // This call binds to this comparer's IFeature overload, so the comparison walks the
            // whole parent chain with the same rules.
            if (isEqual && x.ParentPackageFeature != null && y.ParentPackageFeature != null)
                isEqual = isEqual && Equals(x.ParentPackageFeature, y.ParentPackageFeature);

            return isEqual;
        }

        /// <summary>
        /// Returns true when either side is None, when both are equal (including both null), or
        /// when one is Host and the other null; every other pair differs. For example, Host against
        /// null is equal, but null against a value that is neither None nor Host is not.
        /// </summary>
        private bool CompareDupGroup(FLEXlmDupGroup? dupGroup1, FLEXlmDupGroup? dupGroup2)
        {
            bool isEqual = false;

            if (dupGroup1 == FLEXlmDupGroup.None || dupGroup2 == FLEXlmDupGroup.None)
            {
                isEqual = true;
            }
            else
            {
                if (dupGroup1.Equals(dupGroup2))
                {
                    isEqual = true;
                }
                else
                {
                    if (dupGroup1 == FLEXlmDupGroup.Host && dupGroup2 == null)
                    {
                        isEqual = true;
                    }
                    else if (dupGroup2 == FLEXlmDupGroup.Host && dupGroup1 == null)
                    {
                        isEqual = true;
                    }
                }
            }

            return isEqual;
        }

        /// <summary>
        /// DupGroup is not hashed because CompareDupGroup lets different groups be equal. Features
        /// that are equal under this comparer therefore get the same hash in dictionaries.
        /// </summary>
        public override int GetHashCode(IFeature obj)
        {
            // ParentPackageFeature is left out as well as DupGroup, so features that differ only
            // in their parent share a hash while equality still separates them. obj must not be
            // null.
            var hash = unchecked((int)2166136261);
            unchecked
            {
                hash = hash * 16777619; // DupGroup left out, see CompareDupGroup.
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.FeatureName) ? 0 : obj.FeatureName.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.HostIDs) ? 0 : obj.HostIDs.GetHashCode());
                hash = hash * 16777619 ^ obj.IsTokenBased.GetHashCode();
                hash = hash * 16777619 ^ obj.LicenseType.GetHashCode();
                hash = hash * 16777619 ^ obj.NumOfTokens.GetHashCode();
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Vendor) ? 0 : obj.Vendor.GetHashCode());
                var vendorString = obj.VendorString.Truncate(1000);

                // Emptiness is tested on the raw VendorString and the truncated value is hashed,
                // matching the truncated comparison in Equals.
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.VendorString) ? 0 : vendorString.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.Version) ? 0 : obj.Version.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.AdditionalKey) ? 0 : obj.AdditionalKey.GetHashCode());
                hash = hash * 16777619 ^ obj.FeatureKind.GetHashCode();
            }

            return hash;
        }
    }
}
