/*
 * Treats sync entities as equal when their Path strings match ordinally ignoring case, hashing the
 * same way, so "CN=Users" and "cn=users" are one key.
 */
#region

using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;

#endregion

namespace BravaTia.Server.Logic.LDAP
{
    class LdapSyncEntityKeyComparer : IEqualityComparer<LdapSyncEntity>
    {
        public bool Equals(LdapSyncEntity x, LdapSyncEntity y)
        {
            return x.Path.Equals(y.Path,StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(LdapSyncEntity obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Path);
        }
    }
}
