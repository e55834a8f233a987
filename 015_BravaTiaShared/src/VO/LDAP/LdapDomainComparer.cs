/*
 * Equality comparer that treats two LdapDomain instances as equal when their connection settings
 * and sync definitions match, ignoring Id.
 */
using System.Collections.Generic;

namespace BravaTia.Shared.VO.LDAP
{
    public class LdapDomainComparer : IEqualityComparer<LdapDomain>
    {
        #region IEqualityComparer<LdapDomain> Members

        /// <summary>
        /// Two nulls compare equal and one null never equals a non-null; the sync check goes
        /// through x.SameSyncDefList, so it tests x's definitions against y's.
        /// </summary>
        public bool Equals(LdapDomain x, LdapDomain y)
        {
            bool ret = true;
            if(x == null && y != null)
            {
                ret = false;
            }
            else if(x != null && y == null)
            {
                ret = false;
            }
            else if (x != null)
            {
                if ((x.DomainName != y.DomainName)
                    || (x.User != y.User)
                    || (x.Password != y.Password)
                    || (x.ServerType != y.ServerType)
                    || (x.LdapOverSSL != y.LdapOverSSL)
                    || !x.SameSyncDefList(y.SyncDefinitions))
                {
                    ret = false;
                }
            }
            return ret;

        }

        /// <summary>
        /// Hashes DomainName alone, which Equals also compares, so equal domains hash alike.
        /// </summary>
        public int GetHashCode(LdapDomain domain)
        {
            return domain.DomainName == null ? 0 : domain.DomainName.GetHashCode();
        }

        #endregion
    }
}
