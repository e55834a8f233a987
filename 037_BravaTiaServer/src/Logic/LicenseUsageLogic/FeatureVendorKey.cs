/*
 * Identifies a feature by feature name and vendor, with a dup-group rule attached. It is built
 * from a log action or a license; only the license form sets the dup-group, falling back to
 * user-and-workstation grouping when the license has none, while the action form leaves it at its
 * default until a subclass assigns it. Equals and GetHashCode use name and vendor only, while the
 * separate comparer also requires the sub-feature name to match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Key for features. Each feature is distinct by it's name and vendor.
    /// </summary>
    public class FeatureVendorKey : IComparer
    {
        private static readonly FLEXlmDupGroup _defaultDupGroup = FLEXlmDupGroup.GroupByUserWorkstation;

        /// <summary>
        ///  Feature name.
        /// </summary>
        public string FeatureName;

        public string SubFeatureName;

        /// <summary>
        /// Vendor name.
        /// </summary>
        public string Vendor;
        protected FLEXlmDupGroup _dupGroup;

        public FeatureVendorKey(OrderedLogAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action", "Can't create FeatureVendorKey when action is null");

            }

            if (action.LogAction == null)
            {
                throw new ArgumentNullException("action.LogAction", "Can't create FeatureVendorKey when action.LogAction is null");
            }


            // Null names become empty strings, so Equals and GetHashCode can call methods on them
            // without null checks.
            FeatureName = action.LogAction.FeatureName ?? "";
            SubFeatureName = action.LogAction.SubFeatureName ?? "";
            Vendor = action.LogAction.Vendor ?? "";
        }

        public FeatureVendorKey(License license)
        {
            if (license == null)
            {
                throw new ArgumentNullException("license", "Can't create FeatureVendorKey when license is null");
            }

            FeatureName = license.Name ?? "";
            Vendor = license.Vendor ?? "";
            _dupGroup = license.DupGroup ?? _defaultDupGroup;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            bool result = false;

            if (obj is FeatureVendorKey)
            {
                // The comparison is exact and case-sensitive and ignores SubFeatureName, so two
                // sub-features of one feature are equal here.
                result = (obj as FeatureVendorKey).FeatureName == FeatureName && (obj as FeatureVendorKey).Vendor == Vendor;
            }

            return result;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Summing the hashes of name and vendor stays consistent with Equals, which compares
            // those same two fields.
            return FeatureName.GetHashCode() + Vendor.GetHashCode();
        }

        public FLEXlmDupGroup DupGroup
        {
            get { return _dupGroup; }
        }

        public override string ToString()
        {
            return $"{Vendor},{FeatureName}";
        }

        /// <summary>
        /// Returns 0 only for equal keys and 1 otherwise, so it tests equality but gives no
        /// ordering.
        /// </summary>
        public int Compare(object x, object y)
        {
            if (!x.Equals(y))
            {
                return 1;
            }

            return 0;
        }
    }

    internal class FeatureVendorKeyComparer : IEqualityComparer<FeatureVendorKey>
    {
        public bool Equals(FeatureVendorKey x, FeatureVendorKey y)
        {
            // Keys equal here are also equal by name and vendor, so reusing the name-and-vendor
            // hash keeps this comparer consistent.
            return (x.FeatureName == y.FeatureName && x.SubFeatureName == y.SubFeatureName && x.Vendor == y.Vendor);
        }

        public int GetHashCode(FeatureVendorKey obj)
        {
            return obj.GetHashCode();
        }
    }
}
