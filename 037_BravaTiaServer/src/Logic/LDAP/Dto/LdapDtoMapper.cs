/*
 * Converts LDAP domain entities and their sync placements into DTOs. Results are kept in two
 * case-insensitive dictionaries: entities keyed by `LdapUniqueId` and sync entities keyed by
 * `Path`, both filled through `GetOrAdd`. Mapping a sync entity first maps its entity, then walks
 * up the `ParentLdapSyncEntity` chain to build the `Parent` links. The dictionaries live as long
 * as the mapper instance, so repeated ids or paths within its lifetime lead back to DTOs already
 * created.
 */
using BravaTia.Server.DAL.Domain;
using SeltaNo.Shared;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BravaTia.Server.Logic.LDAP.Dto
{
    public class LdapDtoMapper
    {
        private readonly IDictionary<string, LdapSyncEntityDto> _ldapSyncEntities =
            new Dictionary<string, LdapSyncEntityDto>(StringComparer.OrdinalIgnoreCase);

        private readonly IDictionary<string, LdapEntityDto> _ldapEntities = new Dictionary<string, LdapEntityDto>(StringComparer.OrdinalIgnoreCase);

        public LdapEntityDto Map(LdapEntity ldapEntity)
        {
            if (ldapEntity == null)
            {
                return null;
            }

            // The factory reads only `ldapEntity`, not the key. `ShouldSync` on the domain entity
            // becomes `ShouldBeSync` on the DTO.
            return _ldapEntities.GetOrAdd(ldapEntity.LdapUniqueId,
                _ => new LdapEntityDto
                {
                    Id = ldapEntity.Id,
                    LdapUniqueId = ldapEntity.LdapUniqueId,
                    EntityType = ldapEntity.EntityType,
                    LastSyncDate = ldapEntity.LastSyncDate,
                    Name = ldapEntity.Name,
                    BravatiaObjectId = ldapEntity.BravatiaObjectId,
                    BravatiaObjectType = ldapEntity.BravatiaObjectType,
                    ShouldBeSync = ldapEntity.ShouldSync,
                });
        }

        public LdapSyncEntityDto Map(LdapSyncEntity ldapSyncEntity)
        {
            // Returns null unless both the sync entity and its `Entity` are present.
            if (ldapSyncEntity?.Entity == null)
            {
                return null;
            }

            LdapEntityDto result = Map(ldapSyncEntity.Entity);
            return Map(result, ldapSyncEntity);
        }

        private LdapSyncEntityDto Map(LdapEntityDto result, LdapSyncEntity ldapSyncEntity)
        {
            if (ldapSyncEntity == null || result == null)
            {
                return null;
            }

            return _ldapSyncEntities.GetOrAdd(ldapSyncEntity.Path,
                _ =>
                {
                    // A parent whose sync entity or entity is null maps to null, so the `Parent`
                    // chain ends at the first such level.
                    LdapEntityDto parentLdapEntityDto = Map(ldapSyncEntity.ParentLdapSyncEntity?.Entity);
                    return new LdapSyncEntityDto()
                    {
                        Entity = result,
                        ShouldBeSync = ldapSyncEntity.ShouldBeSync == '1',
                        Path = ldapSyncEntity.Path,
                        LastSyncDate = ldapSyncEntity.LastSyncDate,
                        Parent = parentLdapEntityDto != null
                            ? Map(parentLdapEntityDto, ldapSyncEntity.ParentLdapSyncEntity)
                            : null
                    };
                });
        }
    }
}
