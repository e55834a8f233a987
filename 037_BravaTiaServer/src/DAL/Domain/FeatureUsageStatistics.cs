/*
 * Decides when two feature usage statistics rows refer to the same feature key, so they can be
 * grouped or de-duplicated in hashed collections. The comparer's key is feature name, license
 * type, version, vendor and additional key. The FeatureUsageStatistics entity carries that key
 * plus counts and timestamps for one license server.
 */
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// Version and AdditionalKey treat null and empty as equal. FeatureName and Vendor are compared
    /// with plain string equality, so there null and "" differ.
    /// </summary>
    public class FeatureUsageStatisticsKeyComparer : IEqualityComparer<FeatureUsageStatistics>
    {
        public bool Equals(FeatureUsageStatistics x, FeatureUsageStatistics y)
        {
            // Two nulls are equal and one null is not. Same reference short-circuits to true
            // before any field is read.
            if (x == null && y == null) { return true; }
            if (x == null || y == null) { return false; }
            if (x == y) { return true; }

            if (!string.Equals(x.FeatureName, y.FeatureName)) { return false; }

            return true &&
            x.LicenseType.Equals(y.LicenseType) &&
            ((string.IsNullOrEmpty(x.Version) && string.IsNullOrEmpty(y.Version)) || (string.Equals(x.Version, y.Version))) &&
            (string.Equals(x.Vendor, y.Vendor)) &&
            ((string.IsNullOrEmpty(x.AdditionalKey) && string.IsNullOrEmpty(y.AdditionalKey)) || (string.Equals(x.AdditionalKey, y.AdditionalKey)));
        }

        /// <summary>
        /// Mixes each key field in turn by multiplying by a prime and xoring the field's hash. A
        /// null or empty string contributes 0, so values that Equals treats as equal also hash
        /// equally.
        /// </summary>
        public int GetHashCode(FeatureUsageStatistics obj)
        {
            int p = 16777619;
            // The seed exceeds int.MaxValue, so the unchecked cast wraps it to a negative int
            // rather than failing.
            int hash = unchecked((int)2166136261);

            // Overflow from repeated multiplication is expected and wraps silently inside this
            // block.
            unchecked
            {
                hash = (hash * p) ^ (string.IsNullOrEmpty(obj.FeatureName) ? 0 : obj.FeatureName.GetHashCode());
                hash = (hash * p) ^ obj.LicenseType.GetHashCode();
                hash = (hash * p) ^ (string.IsNullOrEmpty(obj.Vendor) ? 0 : obj.Vendor.GetHashCode());
                hash = (hash * p) ^ (string.IsNullOrEmpty(obj.Version) ? 0 : obj.Version.GetHashCode());
                hash = (hash * p) ^ (string.IsNullOrEmpty(obj.AdditionalKey) ? 0 : obj.AdditionalKey.GetHashCode());
            }
            return hash;
        }
    }

    /// <summary>
    /// One counted sample per feature key: InUse, Reserved and Total, with execution and output
    /// times, tied to its LicenseServer.
    /// </summary>
    public class FeatureUsageStatistics
    {
        public virtual int? ID { get; set; }
        public virtual LicenseServer LicenseServer { get; set; }
        [StringLength(100)]
        public virtual string Vendor { get; set; }
        [StringLength(100)]
        public virtual string FeatureName { get; set; }
        [StringLength(100)]
        public virtual string Version { get; set; }
        [StringLength(35)]
        public virtual LicenseTypes LicenseType { get; set; }
        public virtual DateTime ExecutionTimeUtc { get; set; }
        public virtual DateTime OutputTimeUtc { get; set; }
        public virtual int InUse { get; set; }
        public virtual int Reserved { get; set; }
        public virtual int Total { get; set; }
        public virtual string AdditionalKey { get; set; }
    }
}
