/*
 * Compares LDAP entities by unique id, name, entity type and last sync date.
 */
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.Logic.LDAP
{
    class LdapEntitiyDataComparer : IEqualityComparer<LdapEntity>
    {
        public bool Equals(LdapEntity a, LdapEntity b)
        {
            return a.LdapUniqueId == b.LdapUniqueId
                && a.Name == b.Name
                && a.EntityType == b.EntityType
                && a.LastSyncDate == b.LastSyncDate;
        }

        public int GetHashCode(LdapEntity obj)
        {
            // Hashes only the unique id, which agrees with Equals because equal entities share it.
            return obj.LdapUniqueId.GetHashCode();
        }
    }
}
