using System.Collections.Generic;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// Compares (user, family) pairs by user ID and family ID; a family without an ID (not yet
    /// saved) is compared by reference.
    /// </summary>
    public class TokenFlexUserFamilyComparer : IEqualityComparer<TokenFlexUserFamily>
    {
        public static readonly TokenFlexUserFamilyComparer Instance = new TokenFlexUserFamilyComparer();

        public bool Equals(TokenFlexUserFamily x, TokenFlexUserFamily y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null || x.UserID != y.UserID)
            {
                return false;
            }
            if (x.Family == null || y.Family == null)
            {
                return x.Family == null && y.Family == null;
            }
            if (x.Family.ID == null || y.Family.ID == null)
            {
                return ReferenceEquals(x.Family, y.Family);
            }
            return x.Family.ID == y.Family.ID;
        }

        public int GetHashCode(TokenFlexUserFamily obj)
        {
            if (obj == null)
            {
                return 0;
            }
            // A family without an ID hashes by user only, so that reference-equal pairs still
            // share a bucket.
            int familyHash = obj.Family?.ID?.GetHashCode() ?? 0;
            return (obj.UserID * 397) ^ familyHash;
        }
    }
}
