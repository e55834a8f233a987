/*
 * Decides whether two LDAP sync definitions describe the same configuration, for hash-based
 * collections and LINQ calls that take an IEqualityComparer. Nulls are handled first, then every
 * scalar setting must match, and only non-interval definitions go on to compare their day
 * schedules. Hashing uses only the name, which stays consistent with Equals because the name is
 * one of the compared settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Shared.VO.LDAP
{
    public class LdapSyncDefinitionComparer : IEqualityComparer<LdapSyncDefinition>
    {
        public bool Equals(LdapSyncDefinition a, LdapSyncDefinition b)
        {
            // Two nulls count as equal, while a null against a definition is unequal.
            if (a == null && b == null)
                return true;

            if ((a == null && b != null) || (b == null && a != null))
                return false;
            
            if (
                (a.Enabled != b.Enabled) ||
                (a.FlatFixGroupName != b.FlatFixGroupName) ||
                (a.GroupAttribute != b.GroupAttribute) ||
                (a.GroupAttributePattern != b.GroupAttributePattern) ||
                (a.GroupSyncDepth != b.GroupSyncDepth) ||
                (a.Name != b.Name) ||
                (a.BravatiaUsersOnly != b.BravatiaUsersOnly) ||
              (a.StartNodePath != b.StartNodePath) ||
              (a.SyncInterval != b.SyncInterval) ||
              (a.SyncType != b.SyncType) ||
              (a.UserMembershipFilter != b.UserMembershipFilter) ||
              (a.UsernameAttribute != b.UsernameAttribute) ||
              (a.UserSyncDepth != b.UserSyncDepth) ||
              (a.StartNodeBecomesGroup != b.StartNodeBecomesGroup) ||
              (a.ObjectTypesToSync != b.ObjectTypesToSync) ||
              (a.SetDefaultGroup != b.SetDefaultGroup) ||
              (a.StartFrom != b.StartFrom) ||
              (a.ByInterval != b.ByInterval)
                )
                return false;

            // ByInterval already matches on both sides here, so interval-based definitions are
            // equal whatever their day lists hold.
            if (a.ByInterval)
                return true;

            // A null day list and an empty one are treated alike, so null against zero entries
            // compares equal.
            if (a.LdapSyncDays != null && a.LdapSyncDays.Count() > 0)
            {
                if (b.LdapSyncDays != null && b.LdapSyncDays.Count() == a.LdapSyncDays.Count())
                {
                    for (int i = 0; i < a.LdapSyncDays.Count(); i++)
                    {
                        // Days are compared position by position, so the same days in a different
                        // order make the definitions unequal.
                        if (!a.LdapSyncDays[i].Equals(b.LdapSyncDays[i]))
                            return false;
                    }
                    return true;
                }
                return false;
            }
            else if (b.LdapSyncDays != null && b.LdapSyncDays.Count() > 0)
            {
                return false;
            }
            return true;
        }

        public int GetHashCode(LdapSyncDefinition sync)
        {
            // Equal definitions always share a name and so a hash, while definitions that differ
            // only in other settings collide.
            return sync.Name == null ? 0 : sync.Name.GetHashCode();
        }
    }
}
