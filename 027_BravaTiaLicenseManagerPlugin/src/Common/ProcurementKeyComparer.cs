/*
 * Equality comparer that treats two IProcurement values as the same entry when their license data
 * match, whatever their Status, ComponentsInfo or SN. It can be passed to Distinct, Contains, a
 * Dictionary or other APIs that take an IEqualityComparer, so that such entries collapse into one.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class ProcurementKeyComparer : EqualityComparer<IProcurement>
    {
        /// <summary>
        /// Checks if all of procurement's key data is equal.
        /// This comparation doesn't include 'Status'.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns>True in case of all key data is equal, false - otherwise</returns>
        public override bool Equals(IProcurement x, IProcurement y)
        {
            // Two nulls count as equal and one null as unequal. The same reference is equal
            // without any field being compared.
            if (x == null && y == null)
                return true;
            if (x == null || y == null)
                return false;

            if (ReferenceEquals(x, y))
                return true;
            // Every nested check must pass for the result to be true; the first mismatch falls
            // through to false. Nullable dates match when both are null or equal, and strings
            // match ordinally, with null equal only to null.
            if (x.Policy.Equals(y.Policy))
                if (x.ExpirationDate.Equals(y.ExpirationDate))
                    if (x.Quantity.Equals(y.Quantity))
                        if (x.IssuingDate.Equals(y.IssuingDate))
                            if (x.StartDate.Equals(y.StartDate))
                                if (string.Equals(x.AssetInfo, y.AssetInfo))
                                    if (string.Equals(x.VendorInfo, y.VendorInfo))
                                        if (string.Equals(x.Notice, y.Notice))
                                            if (string.Equals(x.Signature, y.Signature))
                                                if (string.Equals(x.Sign2, y.Sign2))
                                                    if (string.Equals(x.Issuer, y.Issuer))
                                                        if (x.Borrow.Equals(y.Borrow))
                                                            if (x.Overdraft.Equals(y.Overdraft))
                                                                if (string.Equals(x.DistInfo, y.DistInfo))
                                                                    if (string.Equals(x.UserInfo, y.UserInfo))
                                                                        return true;
            return false;
        }

        /// <summary>
        /// Combines the fields Equals compares, so matching keys give matching hashes, with null or
        /// empty strings contributing 0. The obj argument is dereferenced directly, so it must not
        /// be null.
        /// </summary>
        public override int GetHashCode(IProcurement obj)
        {
            unchecked
            {
                const int prime = 16777619;
                const int seed = (int)2166136261;
                // Starting from the FNV offset basis, each field is folded in by multiplying with
                // the FNV prime and XORing; unchecked lets the products wrap around.
                var hashcode = seed;
                hashcode *= prime;
                hashcode = hashcode ^ obj.Policy.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ obj.ExpirationDate.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ obj.Quantity.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ obj.IssuingDate.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ obj.StartDate.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.AssetInfo) ? 0 : obj.AssetInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.VendorInfo) ? 0 : obj.VendorInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.Notice) ? 0 : obj.Notice.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ obj.Quantity.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.Signature) ? 0 : obj.Signature.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.Sign2) ? 0 : obj.Sign2.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.Issuer) ? 0 : obj.Issuer.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ obj.Borrow.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ obj.Overdraft.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.DistInfo) ? 0 : obj.DistInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(obj.UserInfo) ? 0 : obj.UserInfo.GetHashCode());
                return hashcode;
            }
        }
    }
}
