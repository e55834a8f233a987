/*
 * Read-only bundle of a structure sync's outcome: new and changed entities, changed and deleted
 * sync entities, and a nested string map of updated properties per entity.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;


namespace BravaTia.Server.Logic.LDAP.Dto
{
    public class SyncStructureResult
    {
        /// <summary>
        /// The lists and dictionary are stored as given, not copied, so later changes by the caller
        /// show through. `changedSyncEntities` comes before `deletedSyncEntities` in the parameter
        /// order.
        /// </summary>
        public SyncStructureResult(IList<LdapEntityDto> newEntities, IList<LdapEntityDto> changedEntities,
            IList<LdapSyncEntityDto> changedSyncEntities, IList<LdapSyncEntityDto> deletedSyncEntities, 
            Dictionary<string, Dictionary<string, string>> entitiesUpdatedProperties)
        {
            NewEntities = newEntities;
            ChangedEntities = changedEntities;
            DeletedSyncEntities = deletedSyncEntities;
            ChangedSyncEntities = changedSyncEntities;
            EntitiesUpdatedProperties = entitiesUpdatedProperties;
        }

        public Dictionary<string, Dictionary<string, string>> EntitiesUpdatedProperties { get; }
        
        public IList<LdapEntityDto> NewEntities { get; }
        
        public IList<LdapEntityDto> ChangedEntities { get; }

        public IList<LdapSyncEntityDto> ChangedSyncEntities { get; }

        public IList<LdapSyncEntityDto> DeletedSyncEntities { get; }
    }
}
