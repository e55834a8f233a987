/*
 * Builds nested groups during a walk of the directory tree. Container entries that the sync type
 * accepts become sync entities pushed onto a stack, and rejected containers push a null
 * placeholder. Every entry is assigned to whatever is on top of the stack. The stack relies on
 * containers being pushed and popped in nesting order.
 */
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared.Ldap;


namespace BravaTia.Server.Logic.LDAP.SyncLogic
{
    class GroupSync : SimpleSync
    {
        /// <summary>
        /// Holds the open containers, innermost on top. Null entries stand for skipped containers.
        /// </summary>
        private readonly Stack<LdapSyncEntity> _groupsStack = new Stack<LdapSyncEntity>();

        public GroupSync(ConfigLdapSyncDef def, IList<LdapSyncEntityDto> syncEntities,
            bool isPreview) : base(def, syncEntities, isPreview)
        {
        }

        /// <summary>
        /// A null placeholder keeps the stack depth in step with the nesting. Entries inside a
        /// skipped container get a null group rather than an outer container's group.
        /// </summary>
        protected override void PushNullContainer()
        {
            _groupsStack.Push(null);
        }

        protected override void HandleContainerEntry(ILdapData entry)
        {
            var synType = (LdapSyncType) SyncDef.SyncType;
            LdapEntityType? entityType = entry.GetLdapEntityType(synType);
            if (IsAddGroup(synType, entityType))
            {
                // Only the first sync entity from `AddSyncEntity` is pushed, and it is null if
                // there is none.
                LdapSyncEntity ldapSyncEntity = AddSyncEntity(entry).FirstOrDefault();
                _groupsStack.Push(ldapSyncEntity);
            }
            else
            {
                PushNullContainer();
                Logger.DebugFormat("Not adding container entry [{0}] of type [{1}] in syncType [{2}] ", entry.Name, entityType,
                    synType);
            }
        }

        private static bool IsAddGroup(LdapSyncType synType, LdapEntityType? entityType)
        {
            // Groups are accepted under the `AtAdGroups` or `AtBoth` flags, organisational units
            // under `AtOrganizationUnits`, and domain components under `AtDomainComponent`. A null
            // entity type matches none of these.
            if ((synType.HasFlag(LdapSyncType.AtAdGroups) || synType.HasFlag(LdapSyncType.AtBoth)) &&
                entityType == LdapEntityType.Group)
            {
                return true;
            }

            if (synType.HasFlag(LdapSyncType.AtOrganizationUnits) && entityType == LdapEntityType.OrgUnit)
            {
                return true;
            }

            if (synType.HasFlag(LdapSyncType.AtDomainComponent) && entityType == LdapEntityType.DomainComponent)
            {
                return true;
            }

            return false;
        }

        // This method pops the container from the stack ONLY if the given entry is the top container in the stack  
        internal override void PopContainer(ILdapData entry)
        {
            if (_groupsStack.Count == 0)
            {
                return;
            }

            LdapSyncEntity currentContainer = _groupsStack.Peek();
            
            // A real container is popped only when its `LdapUniqueId` equals the path of the entry
            // being left. A null placeholder on top is popped for any entry.
            if (currentContainer?.Entity.LdapUniqueId == entry.Path || currentContainer == null)
            {
                _groupsStack.Pop();
            }
        }

        protected override LdapSyncEntity[] GetGroups(ILdapData entry)
        {
            // Entries met before any container has been pushed get a single null slot.
            if (_groupsStack.Count == 0)
            {
                return new LdapSyncEntity[1];
            }

            return new[] {_groupsStack.Peek()};
        }
    }
}
