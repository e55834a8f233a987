/*
 * Treats two expiration entries as the same key when expiration date, serial number and issuing
 * date match, ignoring quantity and vendor info; the hash uses exactly these three fields.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class FeatureExpirationKeyComparer : IEqualityComparer<IExpirationDate>
    {
        public bool Equals(IExpirationDate x, IExpirationDate y)
        {
            // Neither argument may be null, since both are dereferenced at once. The issuing date
            // branches give the same result as a lifted ==: both null is equal, and one null is
            // not.
            bool isEqual = x.ExpirationDate == y.ExpirationDate && x.SN == y.SN;
            
            if (isEqual)
            {
                if (x.IssuingDate == null && y.IssuingDate == null)
                {
                    return true;
                }
                else if (x.IssuingDate == null && y.IssuingDate != null || x.IssuingDate != null && y.IssuingDate == null)
                {
                    return false;
                }
                else
                {
                    return x.IssuingDate == y.IssuingDate;
                }

            }

            return isEqual;
        }

        public int GetHashCode(IExpirationDate obj)
        {
            var hash = unchecked((int)2166136261);
            unchecked
            {
                hash = hash * 16777619 ^ (obj.ExpirationDate == null ? 0 : obj.ExpirationDate.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(obj.SN) ? 0 : obj.SN.GetHashCode());
                hash = hash * 16777619 ^ (obj.IssuingDate == null ? 0 : obj.IssuingDate.GetHashCode());
            }

            return hash;
        }
    }
}
