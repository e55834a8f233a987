/*
 * Assigns each LDAP entry to one virtual group named by a configured attribute. The name is
 * optionally narrowed by a regular expression, or else stripped of a "cn=" or "o=" prefix.
 * `GetGroups` derives that name, reuses or creates a virtual-group entity in the shared `Entities`
 * collection, and then creates a new sync entity with path "name@Null@syncDefId" and the
 * definition's `RecentSyncUtc`. When no name results, it returns a one-element array holding null.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared.Ldap;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP.SyncLogic
{
    class AttributeSync : SimpleSync
    {
        /// <summary>
        /// Prefixes are stripped only when no pattern is set: "cn=Sales" becomes "Sales" and
        /// "o=Acme" becomes "Acme".
        /// </summary>
        private static readonly string[] AttributesToRemove = new[] {"cn", "o"};

        public AttributeSync(ConfigLdapSyncDef def, IList<LdapSyncEntityDto> syncEntities,
            bool isPreview) : base(def, syncEntities, isPreview)
        {
            Logger.DebugFormat("AttributeSync with attribute name [{0}] , and pattern [{1}] created for syncDef [{2},{3}] ",
                SyncDef.GroupAttribute, SyncDef.GroupAttributePattern, SyncDef.Id, SyncDef.Name);
        }

        protected override LdapSyncEntity[] GetGroups(ILdapData entry)
        {
            string groupName = GetGroupName(entry);

            if (!string.IsNullOrEmpty(groupName))
            {
                LdapEntity entity = HandleGroupAttributeEntity(groupName);

                if (entity != null)
                {
                    return new[] {HandleGroupAttributeSyncEntity(entity, groupName)};
                }
            }

            // An array with one null slot, not an empty array, stands for "no group" for this
            // entry.
            return new LdapSyncEntity[1];
        }

        private LdapEntity HandleGroupAttributeEntity(string groupName)
        {
            // The same group name reuses the same entity, so entries sharing an attribute value
            // end up in one virtual group.
            if (Entities.ContainsKey(groupName))
            {
                return Entities[groupName];
            }

            var ldapEntity = new LdapEntity
            {
                LdapUniqueId = groupName,
                Name = groupName,
                EntityType = LdapEntityType.VirtualGroup,
                ShouldBeSync = '1',
            };
            Entities.Add(groupName, ldapEntity);
            return ldapEntity;
        }

        private LdapSyncEntity HandleGroupAttributeSyncEntity(LdapEntity entity, string groupName)
        {
            var ldapSyncEntity = new LdapSyncEntity
            {
                LastSyncDate = SyncDef.RecentSyncUtc.Value,
                Path = groupName + "@Null@" + SyncDef.Id,
                LdapSyncDef = SyncDef,
                Entity = entity,
                ShouldBeSync = '1'
            };

            // This runs on every `GetGroups` call that finds a group, so an existing entity gains
            // one more sync entity per matching entry.
            entity.AddSyncEntity(ldapSyncEntity);

            return ldapSyncEntity;
        }

        private string GetGroupName(ILdapData entry)
        {
            // Only the attribute's first value is used. A null attribute name becomes "", and a
            // missing value becomes "", which leads to no group.
            string groupName = entry.GetValues(SyncDef.GroupAttribute ?? "").FirstOrDefault() ?? "";

            if (!string.IsNullOrEmpty(groupName))
            {
                string value = groupName;
                string pattern = SyncDef.GroupAttributePattern;
                if (pattern != null && pattern.Trim() != "")
                {
                    try
                    {
                        // The group name is the whole match, not a capture group. Pattern "[A-Z]+"
                        // on "cn=SALES,ou=X" gives "SALES", and no match gives an empty name. An
                        // invalid pattern throws here, the catch logs it, and the unstripped
                        // attribute value is kept as the name.
                        Regex rx = new Regex(pattern);
                        Match matchedPattern = rx.Match(value);
                        if (matchedPattern.Success)
                        {
                            Logger.Debug("No groups in matchedPattern Pattern. taking simple value");
                            groupName = matchedPattern.Value;
                            Logger.Debug("Pattern: " + pattern + " in attribute name: " + SyncDef.GroupAttribute + " with value: " + value + " result: " + groupName + ".");
                        }
                        else
                        {
                            groupName = string.Empty;
                            Logger.Debug("Pattern: " + pattern + " in attribute name: " + SyncDef.GroupAttribute + " with value: " + value + " didn't match. Group name will remain empty");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error matching pattern: " + pattern + " in attribute name: " + SyncDef.GroupAttribute + " with value: " + value, ex);
                    }
                }
                else
                {
                    groupName = RemoveAttributeNamePrefix(value);
                    Logger.DebugFormat("Group name is {0}, same as original attribute value (Pattern is not defined).", groupName);
                }
            }
            else
            {
                Logger.DebugFormat("Group name will set to null since attribute {0} does not exist for entry {1}",
                    SyncDef.GroupAttribute, entry.Name);
            }

            return groupName;
        }

        private static string RemoveAttributeNamePrefix(string attributeName)
        {
            // The match is case-sensitive and removes only the prefix, so "cn=Sales,ou=X" becomes
            // "Sales,ou=X" while "CN=Sales" is left unchanged.
            string attributeNameToRemove = AttributesToRemove.FirstOrDefault(a => attributeName.StartsWith(a + "="));
            if (!string.IsNullOrWhiteSpace(attributeNameToRemove))
            {
                return attributeName.Substring(attributeNameToRemove.Length + 1);
            }
            return attributeName;
        }
    }
}
