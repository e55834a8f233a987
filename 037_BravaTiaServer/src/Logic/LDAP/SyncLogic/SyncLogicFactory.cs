/*
 * Chooses the sync strategy from the definition's `SyncType`. The exact values `NoNesting` and
 * `Flat` are tested first. Next, any of the container flags selects `GroupSync`, or
 * `UsersOnlyGroupSync` when `BravatiaUsersOnly` is 1. After that, the exact value `ByAttribute`
 * selects `AttributeSync`, and any other value returns null.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Shared.VO.LDAP;


namespace BravaTia.Server.Logic.LDAP.SyncLogic
{
    static class SyncLogicFactory
    {
        public static SimpleSync CreateLogic(ConfigLdapSyncDef syncDef,
            IList<LdapSyncEntityDto> currentEntities, bool isPreview)
        {
            var synType = (LdapSyncType) syncDef.SyncType;
            if (synType == LdapSyncType.NoNesting)
            {
                // Exact equality is tested before any flag tests, so `NoNesting` and `Flat` win
                // even if their bits overlap the container flags.
                return new SimpleSync(syncDef, currentEntities, isPreview);
            }

            if (synType == LdapSyncType.Flat)
            {
                return new FlatFixSync(syncDef, currentEntities, isPreview);
            }

            if (synType.HasFlag(LdapSyncType.AtOrganizationUnits) || synType.HasFlag(LdapSyncType.AtAdGroups) ||
                synType.HasFlag(LdapSyncType.AtBoth) || synType.HasFlag(LdapSyncType.AtDomainComponent))
            {
                // Any value other than 1, including 0, selects the plain `GroupSync`.
                if (syncDef.BravatiaUsersOnly != 1)
                {
                    return new GroupSync(syncDef, currentEntities, isPreview);
                }
                return new UsersOnlyGroupSync(syncDef, currentEntities, isPreview);
            }

            if (synType == LdapSyncType.ByAttribute)
            {
                return new AttributeSync(syncDef, currentEntities, isPreview);
            }

            // Callers must handle null for a sync type that matches none of the branches.
            return null;
        }
    }
}
