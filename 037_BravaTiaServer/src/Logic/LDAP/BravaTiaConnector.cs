/*
 * Applies changes from an LDAP directory sync to local users, groups and computers, and records on
 * each LdapEntity row which local object it is linked to. Connect must be called first: it stores
 * the sync definition that later calls read for log prefixes, group typing, the default-group
 * policy and the server type. HandleAddEntity finds or creates an object by name, using its own
 * session and transaction for each entity. HandleUpdatedEntity first resolves the object by its
 * stored link and then by name, inside the caller's session. HandleAddSyncEntity and
 * HandleDeleteSyncEntity add and remove the memberships that each sync entity's parent/child
 * relation describes, and mark relations built or missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using BravaTia.Server.Enums;
using NHibernate;
using NHibernate.Linq;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP
{
    /// <summary>
    /// One instance serves one sync definition at a time. The Handle* methods are its working entry
    /// points, and the Get* methods read lookups for the caller.
    /// </summary>
    public class BravaTiaConnector
    {
        /// <summary>
        /// Null until Connect runs. Nearly every method reads it, either for the "[Id,Name]" log
        /// prefix or for sync options, so a call made before Connect fails when it dereferences
        /// this field.
        /// </summary>
        private ConfigLdapSyncDef _syncDef;

        /// <summary>
        /// Shared repositories used by the add, update and relation methods. The Get* methods below
        /// create their own repository instances instead.
        /// </summary>
        private readonly UserRepository _userRepo = new UserRepository("none");
        private readonly GroupRepository _groupRepo = new GroupRepository("none");
        private readonly ComputerRepository _computerRepo = new ComputerRepository("none");
        private readonly LdapEntityRepository _entityRepo = new LdapEntityRepository("none");
        private readonly LdapSyncEntityRepository _syncEntityRepo = new LdapSyncEntityRepository();


        private static readonly ILog Logger = LogManager.GetLogger(typeof(BravaTiaConnector));

        #region Private Methods/Events

        /// <summary>
        /// Creates or refreshes a user by user name, then links the LDAP entity row to that user.
        /// The whole step runs in one session and one transaction that it opens itself. An
        /// exception is logged and not rethrown, so one failing entity does not stop the caller's
        /// loop. When a failure happens before Commit, the transaction is disposed without being
        /// committed.
        /// </summary>
        private void AddUser(LdapEntityDto entity, Dictionary<string, string> entityProperties)
        {
            User newUser = new User(entity.Name, EntityCreationSource.LDAP)
            {
                IsValid = '1',
            };

            try
            {
                using (var session = SessionProducer.Instance.OpenSession("none"))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    bool isNewUser = true;
                    // A user that already exists with the same name is reused, not duplicated, and
                    // is updated instead of added.
                    var existingUser = _userRepo.GetByUserName(newUser.UserName, false, false, session, Logger);

                    if (existingUser != null)
                    {
                        newUser = existingUser;
                        isNewUser = false;
                    }

                    // Properties are applied before Add or Update, so that the first persisted
                    // version already carries the LDAP fields.
                    InitUserProperties(newUser, entityProperties);

                    if (isNewUser)
                    {
                        newUser.Add(session, true);
                    }
                    else
                    {
                        newUser.Update(session, false, null, true);
                    }

                    // The link is recorded only after Add or Update, so the ID read here is the
                    // one this path assigned or loaded.
                    entity.BravatiaObjectType = BravaTiaObjectTypes.User;
                    entity.BravatiaObjectId = newUser.ID;
                    SaveLdapEntity(session, entity);

                    transaction.Commit();
                    Logger.DebugFormat($"[{_syncDef.Id},{_syncDef.Name}] Successfully save User {newUser.UserName}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{_syncDef.Id},{_syncDef.Name}] Failed to add user: {entity.Name}", ex);
            }
        }

        /// <summary>
        /// Adds the user to the local group that the sync entity's parent is linked to, and marks
        /// the relation built. A sync entity with no parent is a root relation, so nothing is
        /// added. Exceptions are logged and rethrown, and HandleAddSyncEntity's catch absorbs them.
        /// </summary>
        private void AddUserToGroup(User user, LdapSyncEntityDto syncEnt, ISession session)
        {
            if (syncEnt.Parent == null)
            {
                return;
            }

            int? parentEntityBravatiaObjectId = null;

            try
            {
                // The group is found through the parent's LdapUniqueId. A null result means the
                // parent LDAP entity was never linked to a local object.
                parentEntityBravatiaObjectId = _entityRepo.GetBravaTiaObjectId(syncEnt.Parent.Entity.LdapUniqueId, session);

                if (parentEntityBravatiaObjectId.HasValue)
                {
                    Group group = session.Get<Group>(parentEntityBravatiaObjectId.Value);

                    if (group != null)
                    {
                        // When the Groups collection was not loaded, the user is fetched again
                        // through this session so that the membership check below can read it.
                        if (!NHibernateUtil.IsInitialized(user.Groups))
                        {
                            user = session.Get<User>(user.ID);
                        }

                        bool isUserInGroup = false;
                        // A failure while checking membership is only logged. isUserInGroup then
                        // stays false, and the code goes on to add the group.
                        try
                        {
                            // Membership is matched by GroupName, not by ID.
                            isUserInGroup = user.Groups.Any(g => g.GroupName == group.GroupName);
                        }
                        catch (Exception checkEx)
                        {
                            Logger.Error($"failed to check if user [{user.UserName}] is in group [{group.GroupName}]", checkEx);
                        }

                        if (isUserInGroup)
                        {
                            // The default group changes only when the definition's SetDefaultGroup
                            // flag is '1' and the user's current default has a different ID. If
                            // the user has no default, the null-conditional yields null, which
                            // differs from the group ID, so the group becomes the default.
                            if (_syncDef.SetDefaultGroup == '1')
                            {
                                if (user.DefaultGroup?.ID != parentEntityBravatiaObjectId)
                                {
                                    Logger.DebugFormat($"Set group [{group.GroupName}] as default group to user [{user.UserName}] by ldap sync [{_syncDef.Id},{_syncDef.Name}]");
                                    user.DefaultGroup = group;
                                    user.Update(session);
                                }
                            }
                        }
                        else
                        {
                            if (group.IsUsersGroup == '0')
                            {
                                session.Update(group);
                            }

                            // This is the not-yet-a-member path: the group is added, and it also
                            // becomes the default when SetDefaultGroup is '1'.
                            user.Groups.Add(group);

                            if (_syncDef.SetDefaultGroup == '1')
                            {
                                Logger.DebugFormat($"Set group [{group.GroupName}] as default group to user [{user.UserName}] by ldap sync [{_syncDef.Id},{_syncDef.Name}]");
                                user.DefaultGroup = group;
                            }

                            user.Update(session);
                        }

                        // The relation is marked built in both branches, so a user who was already
                        // a member still counts as processed.
                        LdapSyncEntity.UpdateRelationBuilt(session, syncEnt.Path);
                        Logger.DebugFormat("Added user {0} to group {1}", user.UserName, group.GroupName);
                    }
                }
                else
                {
                    Logger.DebugFormat("Could not get parent group for user {0}, when trying to add syncEnt [{1}]", user.UserName, syncEnt.Path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to add user " + user.UserName + " to group " + (parentEntityBravatiaObjectId == null ? " null " : parentEntityBravatiaObjectId.ToString()) + " ", ex);
                throw;
            }
        }

        /// <summary>
        /// Copies the known LDAP attributes onto the user. CleanFields runs only when there is at
        /// least one property. An empty or null dictionary leaves the user unchanged and logs an
        /// error.
        /// </summary>
        private void InitUserProperties(User newUser, Dictionary<string, string> entityProperties)
        {
            if (entityProperties != null && entityProperties.Keys.Count > 0)
            {
                newUser.CleanFields();

                foreach (string key in entityProperties.Keys)
                {
                    var value = entityProperties[key];
                    // A switch on a string is an ordinal, case-sensitive comparison. For example,
                    // the key "physicalDeliveryOfficeName" would not match the lowercase case
                    // label and would be ignored. Unknown keys fall into the default branch and
                    // are skipped.
                    switch (key)
                    {
                        case "mail":

                            // A blank mail value skips to the next key through continue, so it
                            // never overwrites Email. All the other attributes are assigned even
                            // when they are empty.
                            if (String.IsNullOrWhiteSpace(value?.Trim()))
                            {
                                continue;
                            }
                            newUser.Email = value;
                            break;
                        case "givenName":
                            newUser.FirstName = value;
                            break;
                        case "sn":
                            newUser.LastName = value;
                            break;
                        case "displayName":
                            newUser.DisplayName = value;
                            break;
                        case "telephoneNumber":
                            newUser.PhoneNumber = value;
                            break;
                        case "title":
                            newUser.Title = value;
                            break;
                        case "department":
                            // Department comes from "department" only for the two AD-style server
                            // types, and from "ou" only for OPEN_DIRECTORY. For example, on
                            // OPEN_DIRECTORY with department="Sales" and ou="Eng", Department
                            // becomes "Eng".
                            if (_syncDef.LdapDomain.LdapServerType==LdapServerType.IBM_SECURE_WAY_AD || _syncDef.LdapDomain.LdapServerType == LdapServerType.MICROSOFT_ACTIVE_DIRECTORY)
                            { 
                                newUser.Department = value;
                            }
                            break;
                        case "ou":
                            if (_syncDef.LdapDomain.LdapServerType == LdapServerType.OPEN_DIRECTORY)
                            {
                                newUser.Department = value;
                            }
                            break;
                        case "description":
                            newUser.Description = value;
                            break;
                        case "physicaldeliveryofficename":
                            newUser.Office = value;
                            break;
                        default:break;
                    }
                }

            }
            else
            {
                // This string is already interpolated, so ErrorFormat receives it as a format
                // string with no arguments.
                Logger.ErrorFormat($"list of updated properties is empty ! user id:{newUser.ID}");
            }
        }
        /// <summary>
        /// Works inside the caller's session. It resolves the user in three steps: by the stored
        /// link, then by user name, and otherwise by creating the user. The LDAP entity is then
        /// re-linked and the properties are applied. Exceptions are logged and rethrown.
        /// </summary>
        private void UpdateUser(LdapEntityDto entity, Dictionary<string, string> entityProperties, ISession session)
        {
            User currentUser=null;
            try
            {
                if (entity.BravatiaObjectId.HasValue)
                {
                    currentUser = _userRepo.GetById(entity.BravatiaObjectId.Value, true, session, true);
                }

                if (currentUser == null)
                {
                    Logger.Debug(
                        $"[{_syncDef.Id},{_syncDef.Name}] entity {entity.Name} was not linked to user (bravaTiaObjectID==null or user by bravaTiaObjectID does not exits), try to get by userName");

                    // This fallback runs when there is no link, or when the linked user no longer
                    // exists. The entity is then re-linked to whichever user is found or created.
                    currentUser = _userRepo.GetByUserName(entity.Name, false, false, session, Logger);
                    if (currentUser == null)
                    {
                        currentUser = new User(entity.Name, EntityCreationSource.LDAP) { IsValid = '1' };
                        currentUser.Add(session, true);
                        // Flush pushes the insert to the database right away, before the ID is
                        // copied onto the entity just below.
                        session.Flush();
                    }
                    entity.BravatiaObjectId = currentUser.ID;
                }

                entity.BravatiaObjectType = BravaTiaObjectTypes.User;
                SaveLdapEntity(session, entity);

                // Properties are applied after the link is saved. Both writes then go out through
                // the same currentUser.Update in this session.
                InitUserProperties(currentUser, entityProperties);
                currentUser.Update(session);
                Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] Successfully saved User [{entity.Name}] with BravatiaObjectId:[{entity.BravatiaObjectType}]");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error update user {currentUser?.ToString() ?? entity.Name}", ex);
                throw;
            }
        }

        /// <summary>
        /// Finds a group by name, or creates one, and links the entity to it. The lookup is not
        /// given this session. For an existing group, both type flags are overwritten from the
        /// arguments, so a group that was flagged as a users group drops to '0' when a hosts-only
        /// sync re-adds it.
        /// </summary>
        private void AddGroup(LdapEntityDto entity, bool isUsersGroup, bool isHostsGroups, ISession session)
        {
            Group group = _groupRepo.GetByNameSource(entity.Name, null, false, null);

            if (group != null)
            {
                group.IsValid = '1';
                group.CreationSource = EntityCreationSource.LDAP;
                group.IsUsersGroup = isUsersGroup ? '1' : '0';
                group.IsComputersGroup = isHostsGroups ? '1' : '0';

                _groupRepo.Update(session, group);
            }
            else
            {
                group = new Group
                {
                    GroupName = entity.Name,
                    OriginalName = entity.Name,
                    IsValid = '1',
                    CreationSource = EntityCreationSource.LDAP,
                    IsUsersGroup = isUsersGroup ? '1' : '0',
                    IsComputersGroup = isHostsGroups ? '1' : '0'
                };
                _groupRepo.Add(session, group, false, false);
            }

            // The group's ID is copied after Add or Update has run, and SaveLdapEntity then
            // persists the link in this session.
            entity.BravatiaObjectId = group.ID;
            entity.BravatiaObjectType = BravaTiaObjectTypes.UserGroup;

            SaveLdapEntity(session, entity);

            Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] Successfully saved Group [{entity.Name}] with BravatiaObjectId:[{entity.BravatiaObjectType}]");
        }

        /// <summary>
        /// Copies the DTO's fields onto the persisted LdapEntity row with the same Id. The row must
        /// already exist, because ISession.Get returns null for an unknown id and the assignment on
        /// the next line would then throw.
        /// </summary>
        private static void SaveLdapEntity(ISession session, LdapEntityDto entityDto)
        {
            var entity = session.Get<LdapEntity>(entityDto.Id);
            entity.BravatiaObjectId = entityDto.BravatiaObjectId;
            entity.BravatiaObjectType = entityDto.BravatiaObjectType;
            entity.EntityType = entityDto.EntityType;
            entity.LastSyncDate = entityDto.LastSyncDate;
            entity.Name = entityDto.Name;
            entity.ShouldSync = entityDto.ShouldBeSync;

            session.Update(entity);
        }

        /// <summary>
        /// HandleAddEntity calls this overload. It wraps the session-based AddGroup in its own
        /// session and transaction. A failure is logged and swallowed, so nothing is committed for
        /// that group.
        /// </summary>
        private void AddGroup(LdapEntityDto entity, bool isUsersGroup, bool isHostsGroups)
        {
            try
            {
                using (var session = SessionProducer.Instance.OpenSession("none"))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    AddGroup(entity, isUsersGroup, isHostsGroups, session);
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to add new group: " + entity.Name + " ", ex);
            }
        }

        /// <summary>
        /// Places a group under the local group that its parent sync entity is linked to, or under
        /// the root group when there is no parent. Relations are marked built here and are not
        /// marked missing. Exceptions in the parent branch are logged and rethrown.
        /// </summary>
        private void AddGroupToGroup(Group newGroup, LdapSyncEntityDto syncEnt, ISession session)
        {
            if (syncEnt.Parent != null)
            {
                int? parentGrpId = null;
                try
                {
                    // The parent sync entity is loaded by its Path, which this Get uses as its
                    // identifier. Its linked object ID is the ID of the parent group.
                    LdapSyncEntity parentSyncEnt = session.Get<LdapSyncEntity>(syncEnt.Parent.Path);
                    if (parentSyncEnt != null)
                    {
                        parentGrpId = parentSyncEnt.Entity.BravatiaObjectId;
                        if (parentGrpId.HasValue)
                        {
                            Group parentGrp = session.Get<Group>(parentGrpId.Value);

                            if (parentGrp != null)
                            {
                                // Parents are matched by ID, so calling this again for the same
                                // relation adds no duplicate.
                                if (newGroup.ParentGroups.All(g => g.ID != parentGrp.ID))
                                {
                                    newGroup.ParentGroups.Add(parentGrp);
                                    _groupRepo.Update(session, newGroup);
                                    Logger.Debug("Group " + newGroup.GroupName + " added under its parent group " + parentGrp.GroupName);
                                }

                                // This runs only when the parent group exists, even if the link
                                // was already there. A missing parent group leaves the relation's
                                // state unchanged.
                                LdapSyncEntity.UpdateRelationBuilt(session, syncEnt.Path);
                            }
                        }
                        else
                        {
                            Logger.DebugFormat("BravatiaObjectId of parent SyncEntity [{0}] is null", syncEnt.Parent.Path);
                        }
                    }
                    else
                    {
                        Logger.DebugFormat("Could not load ParentLdapSyncEntity [{0}] ", syncEnt.Parent.Path);
                    }

                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to add group " + newGroup.GroupName + " to parent group " + (parentGrpId == null ? " null " : parentGrpId.ToString()) + " ", ex);
                    throw;
                }
            }
            else
            {
                // A group with no LDAP parent goes under GroupRepository.BravaTiaAllGroupsGroup,
                // matched by ID, so that it always has some parent.
                if (!newGroup.ParentGroups.Any(g => g.ID == GroupRepository.BravaTiaAllGroupsGroup.ID))
                {
                    newGroup.ParentGroups.Add(GroupRepository.BravaTiaAllGroupsGroup);
                    _groupRepo.Update(session, newGroup);
                    Logger.DebugFormat("Group {0} added under root parent group {1}", newGroup.GroupName, GroupRepository.BravaTiaAllGroupsGroup.GroupName);
                }

                LdapSyncEntity.UpdateRelationBuilt(session, syncEnt.Path);
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Only stores the definition. No directory or database connection is opened here.
        /// </summary>
        internal void Connect(ConfigLdapSyncDef syncDef)
        {
            _syncDef = syncDef;
        }

        /// <summary>
        /// Maps every sync entity of the definition to a DTO, using fresh repository and mapper
        /// instances, without a session from the caller.
        /// </summary>
        internal IList<LdapSyncEntityDto> GetLdapSyncEntityDtos(ConfigLdapSyncDef ldapSyncDef)
        {

            var mapper = new LdapDtoMapper();
            var ldapSyncEntityRepository = new LdapSyncEntityRepository();
            return ldapSyncEntityRepository.GetAll(ldapSyncDef).Select(mapper.Map).ToList();
            
            
        }
        internal IList<LdapSyncEntity> GetLdapSyncEntities(ConfigLdapSyncDef ldapSyncDef, ISession session)
        {
            Logger.Info("start GetLdapSyncEntities");
            var ldapSyncEntityRepository = new LdapSyncEntityRepository();
            return ldapSyncEntityRepository.GetAll(ldapSyncDef, session);
        }
        internal IList<LdapEntity> GetLdapEntities(ISession session)
        {
            Logger.Info("start GetLdapEntities");
            var ldapSyncEntityRepository = new LdapEntityRepository("none");
            return ldapSyncEntityRepository.GetAll(session);

        }
        internal string[] GetActiveUsernames()
        {

            var repo = new UserRepository("none");
            // The cutoff is three calendar months back from local time. AddMonths clamps the day,
            // so running on the 31st gives the last day of the target month when that month is
            // shorter.
            return repo.GetActiveUsernames(DateTime.Now.AddMonths(-3));


        }

        internal string[] GetAllJalderenUserNames()
        {
            var repo = new UserRepository("none");

            // Blank and whitespace-only names are dropped, and Distinct uses ordinal,
            // case-sensitive equality. For example, ["a", "", "a", null, "B", "b"] becomes ["a",
            // "B", "b"].
            return repo.GetFullListOfUserNames().Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList().ToArray();
        }

        /// <summary>
        /// Looks up a single sync entity by id within the given definition and returns it as a DTO.
        /// </summary>
        internal LdapSyncEntityDto GetLdapSyncEntity(int entityId, ConfigLdapSyncDef ldapSyncDef)
        {
            var ldapSyncEntityRepository = new LdapSyncEntityRepository();
            var mapper = new LdapDtoMapper();

            LdapSyncEntity ldapSyncEntity = ldapSyncEntityRepository.GetById(entityId, ldapSyncDef);
            return mapper.Map(ldapSyncEntity);
        }

        /// <summary>
        /// Routes an updated LDAP entity to the matching update method, all within the caller's
        /// session. Unlisted entity types are ignored. The Update* methods rethrow their errors,
        /// and the catch here logs them and swallows them, so the caller's loop goes on.
        /// </summary>
        internal void HandleUpdatedEntity(LdapEntityDto updatedEntity, Dictionary<string, string> entityProperties, ISession session)
        {
            try
            {
                switch (updatedEntity.EntityType)
                {

                    case LdapEntityType.SimpleGroup:
                    case LdapEntityType.LdapGroupOfNamesGroup:
                    case LdapEntityType.LdapGroupOfUniqueNamesGroup:
                    case LdapEntityType.InetOrgPersonGroupGroup:
                    case LdapEntityType.Other:
                        
                        // The group type flags come from ObjectsTypeToSync. UsersOnly gives (true,
                        // false), HostsOnly gives (false, true), and any other setting gives
                        // (false, false). On that last path, UpdateGroup leaves the existing flags
                        // as they are.
                        bool isUserGroup = _syncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.UsersOnly;
                        bool isHostGroups = _syncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.HostsOnly;
                        UpdateGroup(updatedEntity, isUserGroup, isHostGroups, session);
                        break;
                    case LdapEntityType.User:
                        UpdateUser(updatedEntity, entityProperties, session);
                        break;
                    case LdapEntityType.Computer:
                        UpdateComputer(updatedEntity, session);
                        break;
                } 
                

            }
            catch (Exception ex)
            {
                Logger.Error("Failed to handle update entity " + updatedEntity.Name, ex);
            }

        }

        /// <summary>
        /// Handles computers the same way UpdateUser handles users: it tries the stored link, then
        /// the hostname, then creates a computer. It then re-links the entity and updates the
        /// computer. Exceptions are logged and rethrown.
        /// </summary>
        private void UpdateComputer(LdapEntityDto entity, ISession session)
        {

            try
            {
                Computer currentComp = null;
                if (entity.BravatiaObjectId.HasValue)
                {
                    currentComp = session.Get<Computer>(entity.BravatiaObjectId.Value);
                }
                if (currentComp == null)
                {
                    Logger.Debug("entity " + entity.Name + " was not linked to computer (bravaTiaObjectID==null or does not exist), try to get by name");

                    currentComp = _computerRepo.GetByComputerName(entity.Name);
                    if (currentComp == null)
                    {
                        currentComp = new Computer { Hostname = entity.Name };
                        _computerRepo.Add(currentComp,session);
                        // The flush makes the new computer's ID available before it is copied onto
                        // the entity.
                        session.Flush();
                    }
                    entity.BravatiaObjectId = currentComp.ID;
                }

                entity.BravatiaObjectType = BravaTiaObjectTypes.Computer;
                SaveLdapEntity(session, entity);

                _computerRepo.Update(currentComp, session);
                Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] Successfully saved computer [{entity.Name}] with BravatiaObjectId:[{entity.BravatiaObjectType}]");
            }
            catch (Exception ex)
            {
                Logger.Error("Error update computer " + entity.Name, ex);
                throw;
            }

        }

        /// <summary>
        /// Resolves the group by its stored link, then by name among groups whose source is LDAP,
        /// and otherwise creates it. It only raises type flags to '1' and never clears them.
        /// Exceptions are logged and rethrown.
        /// </summary>
        private void UpdateGroup(LdapEntityDto entity, bool isUsersGroup, bool isComputersGroup, ISession session)
        {
            Group group = null;
            try
            {
                if (entity.BravatiaObjectId.HasValue)
                {
                    group = session.Get<Group>(entity.BravatiaObjectId.Value);
                }
                if (group == null)
                {
                    Logger.DebugFormat("entity {0} was not linked to group (bravaTiaObjectID==null or not exist), try to get by group name", entity.Name);

                    group = _groupRepo.GetByNameSource(entity.Name, EntityCreationSource.LDAP, false, null);
                    if (group == null)
                    {
                        // AddGroup sets the entity's ID and saves the link itself. The local group
                        // stays null, so the flag block below is skipped, and SaveLdapEntity
                        // writes the same link a second time.
                        AddGroup(entity, isUsersGroup, isComputersGroup, session);
                    }

                        if (group != null)
                        {
                            entity.BravatiaObjectId = group.ID;
                        }
                }

                entity.BravatiaObjectType = BravaTiaObjectTypes.UserGroup;
                // Runs on every path. It also records the UserGroup type when the group was found
                // through the stored link.
                SaveLdapEntity(session, entity);

                if (group != null)
                {
                    if (isComputersGroup)
                    {
                        group.IsComputersGroup = '1';
                    }

                    if (isUsersGroup)
                    {
                        group.IsUsersGroup = '1';
                    }

                    _groupRepo.Update(session, group);
                    Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] Successfully saved Group [{entity.Name}] with BravatiaObjectId:[{entity.BravatiaObjectType}]");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error update Group "+(group?.GroupName??entity.Name), ex);
                throw;
            }
        }

        /// <summary>
        /// Creates a local object for a newly found LDAP entity. Each type runs in its own session
        /// and transaction inside the called method, so this takes no session from the caller. An
        /// entity with no name is rejected before any database work.
        /// </summary>
        internal void HandleAddEntity(LdapEntityDto newEntity, Dictionary<string, string> entityProperties)
        {
            if (String.IsNullOrEmpty(newEntity.Name))
            {
                // The exception is created only so that the log entry carries an error object. It
                // is never thrown.
                Logger.Error($"Entity name is empty. newEntity.LdapUniqueId={newEntity.LdapUniqueId}", new Exception("Error HandleAddEntity"));
                return;
            }
           
            switch (newEntity.EntityType)
            {
                case LdapEntityType.SimpleGroup:
                case LdapEntityType.LdapGroupOfNamesGroup:
                case LdapEntityType.LdapGroupOfUniqueNamesGroup:
                case LdapEntityType.InetOrgPersonGroupGroup:
                case LdapEntityType.Other:
                    {
                        bool isUserGroup = _syncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.UsersOnly;
                        bool isHostGroups = _syncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.HostsOnly;
                        // This calls the three-argument overload, which opens its own session and
                        // commits it.
                        AddGroup(newEntity, isUserGroup, isHostGroups);
                        break;
                    }
                case LdapEntityType.User:
                    AddUser(newEntity, entityProperties);
                    break;
                case LdapEntityType.Computer:
                    AddComputer(newEntity);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Finds or creates a computer by hostname and links the entity to it, inside its own
        /// transaction. Failures are logged and not rethrown.
        /// </summary>
        private void AddComputer(LdapEntityDto entity)
        {
            Computer newComp = new Computer { Hostname = entity.Name };

            try
            {
                using (var session = SessionProducer.Instance.OpenSession("none"))
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // The lookup and Add are not given the session opened above. Only
                    // SaveLdapEntity and the commit use that session.
                    Computer existingComputer = _computerRepo.GetByComputerName(newComp.Hostname);

                    if (existingComputer == null)
                    {
                        _computerRepo.Add(newComp, null);
                    }
                    else
                    {
                        newComp = existingComputer;
                    }

                    entity.BravatiaObjectType = BravaTiaObjectTypes.Computer;
                    entity.BravatiaObjectId = newComp.ID;
                    SaveLdapEntity(session, entity);
                    transaction.Commit();
                    Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] Successfully saved Computer [{newComp.Hostname}]");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to add computer: " + entity.Name + " ", ex);
            }
        }

        /// <summary>
        /// Adds the named computer to the group that the sync entity's parent is linked to. Unlike
        /// the user and group relation methods, exceptions here are logged and not rethrown. A
        /// computer name with no match makes the membership check throw, and the error is logged
        /// here.
        /// </summary>
        private void AddComputerToHostGroup(string computerName, LdapSyncEntityDto syncEnt, ISession session)
        {
            if (syncEnt.Parent == null)
            {
                Logger.Warn($"[{_syncDef.Id},{_syncDef.Name}] computer {computerName} is not added to group as parent is not defined");
                return;
            }
            Computer currentComp = null;
            int? compGrpId = null;
            try
            {
                currentComp = _computerRepo.GetByComputerName(computerName, true);
                compGrpId = _entityRepo.GetBravaTiaObjectId(syncEnt.Parent.Entity.LdapUniqueId, session);

                if (compGrpId.HasValue)
                {
                    var compGrp = _groupRepo.GetById(compGrpId.Value, false);

                    if (compGrp != null)
                    {
                        // Membership is matched by GroupName. A computer that is already in the
                        // group causes no write at all.
                        if (!currentComp.ComputerGroups.Any(cg => cg.GroupName == compGrp.GroupName))
                        {
                            // A group that receives a computer is marked as a computers group if
                            // it was not one already.
                            if (compGrp.IsComputersGroup == '0')
                            {
                                compGrp.IsComputersGroup = '1';
                                session.Update(compGrp);
                            }
                            currentComp.ComputerGroups.Add(compGrp);
                            _computerRepo.Update(currentComp, session);

                            // The relation is marked built only when a membership is actually
                            // added. When the computer is already a member, the relation's state
                            // is left as it is.
                            LdapSyncEntity.UpdateRelationBuilt(session, syncEnt.Path);
                            Logger.DebugFormat($"[{_syncDef.Id},{_syncDef.Name}] Added computer {currentComp.Hostname} to ComputerGroup {compGrp.GroupName}");
                        }
                    }
                    else
                    {
                        Logger.Warn($"[{_syncDef.Id},{_syncDef.Name}] ComputerGroup id :[{syncEnt.Parent.Entity.Name}] does not exist in DB");

                    }
                }
                else
                {
                    Logger.DebugFormat($"[{_syncDef.Id},{_syncDef.Name}] ComputerGroup id is null for parent:[{syncEnt.Parent.Entity.Name}] of computer:[{syncEnt.Path}]");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{_syncDef.Id},{_syncDef.Name}] Failed to add computer {currentComp?.Hostname??computerName} to group {(compGrpId == null ? " null " : compGrpId.ToString())} ", ex);
            }
        }

        /// <summary>
        /// Removes the membership that a deleted relation described, unless another sync definition
        /// still holds the same child/parent pair. For a root relation, the parent's id is passed
        /// as null.
        /// </summary>
        internal void HandleDeleteSyncEntity(LdapSyncEntityDto deletedSyncEntity, ISession session)
        {
            if (_syncEntityRepo.RelationExistsInOtherSyncs(deletedSyncEntity.Entity.Id, deletedSyncEntity.Parent?.Entity.Id, session))
            {
                string message = $"[{_syncDef.Id},{_syncDef.Name}] relation like {deletedSyncEntity.Path} exists in other syncs, will not remove from group";
                Logger.Debug(message);
                return;
            }
            UnlinkAssociation(session, deletedSyncEntity);
        }
        
        /// <summary>
        /// Reverses one child-to-parent membership for a user, group or computer child. It acts
        /// only when both LDAP entities are linked and the parent is linked to a UserGroup. Errors
        /// are logged and swallowed.
        /// </summary>
        private void UnlinkAssociation(ISession session, LdapSyncEntityDto deletedSyncEntity)
        {
            try
            {
                if (!session.IsOpen)
                {
                    Logger.Error("session is closed! could not unlink association " + deletedSyncEntity.Path);
                    return;
                }

                var parent = deletedSyncEntity.Parent;
                // A root relation has no local parent to leave, so there is nothing to undo.
                if (parent == null)
                {
                    return;
                }
                var parentEntity = session.Get<LdapEntity>(parent.Entity.Id);
                if (parentEntity == null || !parentEntity.BravatiaObjectId.HasValue || !deletedSyncEntity.Entity.BravatiaObjectId.HasValue)
                {
                    return;
                }
                if (parentEntity.BravatiaObjectType == BravaTiaObjectTypes.UserGroup)
                {
                    if (deletedSyncEntity.Entity.BravatiaObjectType == BravaTiaObjectTypes.User)
                    {

                        Group parentGrp = session.Get<Group>(parentEntity.BravatiaObjectId.Value);
                        User childUser = session.Get<User>(deletedSyncEntity.Entity.BravatiaObjectId.Value);
                        if (parentGrp != null && childUser != null)
                        {
                            // Remove returns false when the user was not in the group. In that
                            // case nothing is updated and nothing is logged.
                            if (childUser.Groups.Remove(parentGrp))
                            {
                                if (childUser.DefaultGroup?.ID == parentGrp.ID)
                                {
                                    if (_syncDef.SetDefaultGroup == '1')
                                    {

                                        // The replacement default is a remaining group, other than
                                        // BravaTia_Everyone, that is still a parent of this entity
                                        // in the current sync definition. If there is none,
                                        // Group(0) is used.
                                        var anotherGroupInDefs = LoadGroupIdsInDef(session, deletedSyncEntity);
                                        // Example: after the removal, Groups holds
                                        // [BravaTia_Everyone, A(5), B(7)], and LoadGroupIdsInDef
                                        // returns {7, 9}. B is chosen because 7 is in the set. If
                                        // the set were {9}, no remaining group would match, and
                                        // the default would become Group(0).
                                        childUser.DefaultGroup = childUser.Groups
                                                                     .Where(ExceptCurrentAndDefaultGroup)
                                                .FirstOrDefault(g => anotherGroupInDefs.Contains(g.ID.Value))??new Group(0);


                                    }
                                    else
                                    {
                                        // When SetDefaultGroup is off, no replacement is searched
                                        // for, and losing the default group always leaves
                                        // Group(0).
                                        childUser.DefaultGroup = new Group(0);
                                    }
                                }
                                childUser.Update(session);
                                Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] user {childUser.UserName} was removed from group {parentGrp.GroupName} sync entity {deletedSyncEntity.Path}");
                            }
                        }
                    }

                    else if (deletedSyncEntity.Entity.BravatiaObjectType == BravaTiaObjectTypes.UserGroup)
                    {
                        Group parentGrp = session.Get<Group>(parentEntity.BravatiaObjectId.Value);
                        Group childGrp = session.Get<Group>(deletedSyncEntity.Entity.BravatiaObjectId.Value);

                        if (childGrp != null && parentGrp != null)
                        {
                            // The child group is updated even when the parent was not in its
                            // ParentGroups, because the result of Remove is not checked here.
                            childGrp.ParentGroups.Remove(parentGrp);
                            _groupRepo.Update(session, childGrp);
                            Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] group {childGrp.GroupName} was removed from group {parentGrp.GroupName} sync entity {deletedSyncEntity.Path}");
                        }
                    }

                    else if (deletedSyncEntity.Entity.BravatiaObjectType == BravaTiaObjectTypes.Computer)
                    {
                        Computer childComp = session.Get<Computer>(deletedSyncEntity.Entity.BravatiaObjectId.Value);
                        Group parentGrp = session.Get<Group>(parentEntity.BravatiaObjectId.Value);

                        if (parentGrp != null && childComp != null)
                        {
                            // As with users, the computer is updated only when it really was in
                            // that group.
                            if (childComp.ComputerGroups.Remove(parentGrp))
                            {
                                _computerRepo.Update(childComp, session);
                                Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] computer {childComp.Hostname} was removed from group {parentGrp.GroupName} sync entity {deletedSyncEntity.Path}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{_syncDef.Id},{_syncDef.Name}] Failed to Unlink association {deletedSyncEntity.Path}", ex);
            }
        }

        /// <summary>
        /// Collects the local group IDs of all parents of this LDAP entity across its sync entities
        /// in the current definition. The query is materialized with ToArray first, so the null
        /// filter and the unwrap to int run in memory.
        /// </summary>
        private HashSet<int> LoadGroupIdsInDef(ISession session, LdapSyncEntityDto deletedSyncEntity)
        {
            return session
                .Query<LdapSyncEntity>()
                .Where(se => se.Entity.Id == deletedSyncEntity.Entity.Id &&
                             se.LdapSyncDef.Id == _syncDef.Id)
                .Select(s => s.ParentLdapSyncEntity.Entity.BravatiaObjectId)
                .ToArray()
                .Where(gId => gId.HasValue)
                .Select(gid => gid.Value)
                .ToHashSet();
        }

        /// <summary>
        /// Only the name BravaTia_Everyone is excluded, compared case-insensitively. The group just
        /// removed is already gone from Groups.
        /// </summary>
        private static bool ExceptCurrentAndDefaultGroup(Group g)
        {
            return !g.GroupName.Equals("BravaTia_Everyone", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the membership for a new or changed relation. The object id looked up below is
        /// the one linked to the sync entity's own LDAP entity, which is the child in the relation.
        /// The membership methods then attach it to the parent's object. Errors are logged and
        /// swallowed.
        /// </summary>
        internal void HandleAddSyncEntity(LdapSyncEntityDto changedSyncEntity, ISession session)
        {
            try
            {
                switch (changedSyncEntity.Entity.EntityType)
                {
                    case LdapEntityType.SimpleGroup:
                    case LdapEntityType.LdapGroupOfNamesGroup:
                    case LdapEntityType.LdapGroupOfUniqueNamesGroup:
                    case LdapEntityType.InetOrgPersonGroupGroup:
                    case LdapEntityType.Other:
                        {
                            // If the child's local group has been deleted, the link is cleared and
                            // the relation is marked missing. The next update pass can then
                            // resolve the entity again by name.
                            var parentEntityBravatiaObjectId = _entityRepo.GetBravaTiaObjectId(changedSyncEntity.Entity.LdapUniqueId, session);
                            if (parentEntityBravatiaObjectId.HasValue)
                            {
                                var parentGrp = _groupRepo.GetById(parentEntityBravatiaObjectId.Value, session, false, new List<MappingProxyType> { MappingProxyType.ParentGroups });
                                if (parentGrp==null)
                                {
                                    Logger.Warn($"[{_syncDef.Id},{_syncDef.Name}] Group id:[{parentEntityBravatiaObjectId}] does not exist");
                                    NullifyBravaTiaObjectId(changedSyncEntity.Entity.Id, session);
                                    LdapSyncEntity.UpdateRelationMissing(session, changedSyncEntity.Path);
                                    break;
                                }

                                // The child group is loaded together with its ParentGroups
                                // mapping, which AddGroupToGroup reads and changes.
                                AddGroupToGroup(parentGrp, changedSyncEntity, session);
                            }
                            break;
                        }

                    case LdapEntityType.User:
                        {
                            var parentEntityBravatiaObjectId = _entityRepo.GetBravaTiaObjectId(changedSyncEntity.Entity.LdapUniqueId, session);
                            if (parentEntityBravatiaObjectId.HasValue)
                            {
                                // This variable holds the child user, not a parent. AddUserToGroup
                                // adds it to the group linked to the sync entity's parent.
                                var parentUser = session.Get<User>(parentEntityBravatiaObjectId.Value);

                                if (parentUser == null)
                                {
                                    Logger.Warn($"[{_syncDef.Id},{_syncDef.Name}] User id: [{parentEntityBravatiaObjectId}] does not exist");
                                    NullifyBravaTiaObjectId(changedSyncEntity.Entity.Id, session);
                                    LdapSyncEntity.UpdateRelationMissing(session, changedSyncEntity.Path);
                                    break;
                                }
                                AddUserToGroup(parentUser, changedSyncEntity,session);
                            }


                            break;
                        }

                    case LdapEntityType.Computer:
                        {
                            // The linked ID is only used to check that the computer entity has a
                            // link. AddComputerToHostGroup then looks the computer up by its name.
                            var parentEntityBravatiaObjectId = _entityRepo.GetBravaTiaObjectId(changedSyncEntity.Entity.LdapUniqueId, session);
                            if (parentEntityBravatiaObjectId.HasValue)
                            {
                                AddComputerToHostGroup(changedSyncEntity.Entity.Name, changedSyncEntity, session);

                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{_syncDef.Id},{_syncDef.Name}] Failed to handle add sync entity [{changedSyncEntity.Path}]", ex);
            }
        }

        /// <summary>
        /// Clears only the link on the LDAP entity. The Update* methods then find that
        /// BravatiaObjectId has no value and fall back to a lookup by name. A missing entity id
        /// makes the assignment throw.
        /// </summary>
        private static void NullifyBravaTiaObjectId(int entityId, ISession session)
        {
            var entity = session.Get<LdapEntity>(entityId);
            entity.BravatiaObjectId = null;
            session.Update(entity);
        }

        #endregion
    }
}
