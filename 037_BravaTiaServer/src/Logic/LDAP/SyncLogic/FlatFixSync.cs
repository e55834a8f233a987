/*
 * Puts every LDAP entry into one virtual group named by `FlatFixGroupName`. The constructor adds
 * that entity to the shared `Entities` and builds its single sync entity with path
 * "name@Null@syncDefId". `GetGroups` returns that same sync-entity instance for every entry.
 * `RecentSyncUtc` must therefore already have a value when the object is constructed.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Shared.Enums;
using System.Collections.Generic;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared.Ldap;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP.SyncLogic
{
    class FlatFixSync : SimpleSync
    {
        /// <summary>
        /// Created once in the constructor and shared by every entry.
        /// </summary>
        private LdapSyncEntity _fixedGroup;

        public FlatFixSync(ConfigLdapSyncDef def, IList<LdapSyncEntityDto> syncEntities,
            bool isPreview) : base(def, syncEntities, isPreview)
        {
            // Runs in the constructor, after the base constructor, so the group is ready before
            // any entry is handled.
            CreateFixGroupEntity(SyncDef.FlatFixGroupName);
            Logger.DebugFormat("FlatFixSync with group name [{0}] created for syncDef [{1},{2}] ",
                SyncDef.FlatFixGroupName, SyncDef.Id, SyncDef.Name);
        }

        protected override LdapSyncEntity[] GetGroups(ILdapData entry)
        {
            return new[] {_fixedGroup};
        }

        private void CreateFixGroupEntity(string groupName)
        {
            var ldapEntity = new LdapEntity
            {
                LdapUniqueId = groupName,
                Name = groupName,
                EntityType = LdapEntityType.VirtualGroup,
                ShouldBeSync = '1'
            };
            Entities.Add(groupName, ldapEntity);
            _fixedGroup = CreateSyncEntity(ldapEntity, groupName);
        }


        private LdapSyncEntity CreateSyncEntity(LdapEntity entity, string groupName)
        {
            var ldapSyncEntity = new LdapSyncEntity
            {
                LastSyncDate = SyncDef.RecentSyncUtc.Value,
                Path = groupName + "@Null@" + SyncDef.Id,
                LdapSyncDef = SyncDef,
                Entity = entity,
                ShouldBeSync = '1'
            };

            entity.AddSyncEntity(ldapSyncEntity);

            return ldapSyncEntity;
        }
    }
}
