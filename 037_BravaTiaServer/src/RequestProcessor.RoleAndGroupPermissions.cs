/*
 * Handles XML requests that read or change how roles, groups, users and resources are linked for
 * one customer. It also answers requests that report which control-panel, license-panel, started
 * and active-products items the caller may see. Each handler reads ids and names from the
 * XmlAnalyzer and opens repositories scoped to analyzer.CustomerName. It returns an XML string
 * from XMLBuilder, and any thrown exception becomes a logged, generic error message. Most write
 * handlers clear ResourceManager._userPermissionCache after a successful write so later permission
 * lookups are recomputed. The permission-report handlers take a useACL flag: with it off they
 * report Allow without lookups, and with it on they need a session user and call
 * ResourceManager.ResourcePermitted for each resource inside one opened session and transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.Permissions;
using BravaTia.Shared;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Get Info Roles With User Resource




        /// <summary>
        /// Returns the XML list of all roles, with the given user's roles marked. The user id comes
        /// from the request and must belong to an existing user; otherwise a generic error message
        /// is returned instead of the list.
        /// </summary>
        public static string ProcessGetInfoRolesWithUser(XmlAnalyzer analyzer)
        {
            string response = "";
            try
            {
                int userId = analyzer.InfoRolesWithUserID();
                UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                // The fetched User is only tested for null. The role query below works from the id
                // alone.
                User user = userRepository.GetById(userId);
                if (user != null)
                {
                    RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                    // GetAllRolesAndUserRoles supplies both the full role list and the user's
                    // membership, and the builder turns them into a single message.
                    response = XMLBuilder.BuildGetInfoRolesWithUser(roleRepository.GetAllRolesAndUserRoles(userId));
                }
                else
                {
                    // The missing id goes to the server log, while the client only gets the
                    // generic failure text.
                    _logger.Error(string.Format("Get User Roles failed because user with id {0} does not exist",
                        userId));
                    response = XMLBuilder.BuildErrorMessage("Get User Roles failed");
                }
            }
            catch (Exception ex)
            {
                // An exception from parsing, repository creation or the query ends here. It yields
                // the same client message as the missing-user case, and the exception is kept in
                // the log.
                _logger.Error("Get User Roles failed", ex);
                response = XMLBuilder.BuildErrorMessage("Get User Roles failed");
            }
            return response;
        }

        #endregion

        #region Get Info Resource With User
        /*-------------------------------------------------------------------------------------------*/




        public static string ProcessGetInfoResourceWithUser(XmlAnalyzer analyzer)
        {
            string response = "";
            try
            {
                // Same pattern as the roles query above, but for resources. The user id is checked
                // first, then GetAllResourcesAndUserResources feeds BuildGetInfoResourcesWithUser.
                int userId = analyzer.GetIDResourceWithUser();
                UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                User user = userRepository.GetById(userId);
                if (user != null)
                {
                    ResourceRepository resourceRepository = new ResourceRepository(analyzer.CustomerName);
                    response = XMLBuilder.BuildGetInfoResourcesWithUser(resourceRepository.GetAllResourcesAndUserResources(userId));
                }
                else
                {
                    // The error text is built before logging. The order does not change the
                    // result.
                    response = XMLBuilder.BuildErrorMessage("Get User Resources failed");
                    _logger.Error(string.Format("Get User Resources failed because user with id {0} does not exist",
                        userId));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Get User Resources failed", ex);
                response = XMLBuilder.BuildErrorMessage("Get User Resources failed");
            }
            return response;
        }

        #endregion

        #region Duplicate Role
        /*-------------------------------------------------------------------------------------------*/


        public static string ProcessDuplicateRole(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Starts as a success message. Each failure branch below overwrites it, so a run with
            // no failure returns success.
            string response = XMLBuilder.BuildSuccessMessage();

            try
            {
                // The duplicate_role resource gates the request. What counts as allowed, including
                // when useACL is off, is decided inside CheckPermissionAllowed.
                if (CheckPermissionAllowed("duplicate_role", session, useACL))
                {
                    int roleId = analyzer.GetDuplicateRoleID();
                    RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                    Role oldRole = roleRepository.GetById(roleId);
                    // The source role must exist. A missing id yields an error without calling
                    // DuplicateRole.
                    if (oldRole != null)
                    {
                        string roleName = analyzer.GetDuplicateRoleNewName();
                        string roleDescription = analyzer.GetDuplicateRoleNewDescription();

                        // DuplicateRole reports failure through its return value rather than an
                        // exception, so a false result must be turned into an error here. The new
                        // name and description are passed as read from the request.
                        if (!roleRepository.DuplicateRole(roleId, roleName, roleDescription))
                        {
                            response = XMLBuilder.BuildErrorMessage("Duplicate Role failed");
                            _logger.Error("Duplicate Role failed");
                        }

                    }
                    else
                    {
                        response = XMLBuilder.BuildErrorMessage("Duplicate Role failed");
                        _logger.Error(string.Format("Duplicate Role failed because role with id {0} not exist", roleId));
                    }
                }
                else
                {
                    // The denial is logged with the session user's name, while the client gets a
                    // permission message rather than the generic failure.
                    _logger.Error(string.Format("User {0} does not have permissions to duplicate roles", session.SessionUser.UserName));
                    response = XMLBuilder.BuildErrorMessage("You do not have permissions to duplicate roles");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the permission check, the parsing or the repository calls all
                // end here as the generic duplicate failure.
                _logger.Error("Duplicate Role failed", ex);
                response = XMLBuilder.BuildErrorMessage("Duplicate Role failed");
            }
            return response;
        }
        #endregion

        #region Get Started Permissions
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessGetStartedPermissions(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                // The user is taken from the session when there is one. A null session leaves it
                // null.
                UserHeader user = null;
                if (loginSession != null)
                {
                    user = loginSession.SessionUser;
                }
                // With ACL on, a session user is required. With ACL off the request goes ahead
                // even without a session, because no per-user lookup is made.
                if (user != null || !useACL)
                {
                    // Maps the ACL resource name (key) to the name the client expects in the reply
                    // (value).
                    Dictionary<string, string> resources = new Dictionary<string, string>();

                    #region Get Started Permissions
                    // Only one resource is listed, so the reply holds one pair: controlPanel with
                    // the permission on control_panel_tab.
                    resources.Add("control_panel_tab", "controlPanel");
                    #endregion

                    // Sized from the dictionary so each resource fills exactly one slot. i walks
                    // the slots in the order the keys are enumerated.
                    object[] permissions = new object[resources.Count];
                    int i = 0;

                    // Get user permissions
                    if (useACL)
                    {
                        // Every ResourcePermitted call gets this session, so all lookups for the
                        // request share one session and one transaction.
                        using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                        using (var transaction = session.BeginTransaction())
                        {
                            foreach (string key in resources.Keys)
                            {
                                // user is non-null here, because useACL being true required it
                                // above. Convert.ToInt32 turns its id into the int the lookup
                                // takes.
                                var ret = ResourceManager.ResourcePermitted(key, Convert.ToInt32(user.ID), session);
                                // Each slot holds a two-element string array: the client name,
                                // then the permission enum's name, e.g. {"controlPanel", "Allow"}.
                                permissions[i] = new[] { resources[key], ret.ToString() };
                                i++;
                            }
                            // Committed only after every resource has been read. An exception
                            // skips the commit, and the using blocks still dispose the transaction
                            // and the session.
                            transaction.Commit();
                        }
                    }
                    else // don't use ACL
                    {
                        foreach (string key in resources.Keys)
                        {
                            // Without ACL, each listed resource is reported as Allow.
                            permissions[i] = new[] { resources[key], ACLPermissionType.Allow.ToString() };
                            i++;
                        }
                    }
                    response = XMLBuilder.BuildGetStartedPermissionsMessage(permissions);
                }
                else
                {
                    // Reached only when ACL is on and there is no session user.
                    response = XMLBuilder.BuildErrorMessage("Get Started Permissions failed");
                    _logger.Error("Get Started Permissions failed because user does not exist");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Get Started Permissions failed", ex);
                response = XMLBuilder.BuildErrorMessage("Get Started Permissions failed");
            }
            return response;
        }
        #endregion

        #region Duplicate User Permission
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessDuplicateUserPermission(XmlAnalyzer analyzer)
        {
            // Defaults to success. Only a false return or an exception replaces it.
            string response = XMLBuilder.BuildSuccessMessage();

            try
            {
                int fromUserId = analyzer.GetFromUserDuplicatePermission();
                int toUserId = analyzer.GetToUserDuplicatePermission();
                UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                // Neither user is looked up first. Existence and the copy itself are left to
                // DuplicateUserPermission, and its false return is the only failure signal apart
                // from an exception.
                if (!userRepository.DuplicateUserPermission(fromUserId, toUserId))
                {
                    response = XMLBuilder.BuildErrorMessage("Failed to duplicate user permission");
                    _logger.Error(string.Format("Failed to duplicate user permission from user id: {0} to user id: {1}",
                        fromUserId.ToString().Trim(), toUserId.ToString().Trim()));
                }
                else
                {
                    // The whole cache is cleared rather than one entry, so every user's
                    // permissions are looked up again on the next check.
                    ResourceManager._userPermissionCache.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to duplicate user permission", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to duplicate user permission");
            }
            return response;
        }
        #endregion

        #region Add Roles To Group
        /*-------------------------------------------------------------------------------------------*/




        public static string ProcessAddRolesToGroup(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Defaults to success. Each failure branch below overwrites it.
            string response = XMLBuilder.BuildSuccessMessage();

            try
            {
                // Uses the same add_role_group resource as ProcessAddRoleToGroups, so one
                // permission governs linking in both directions.
                if (CheckPermissionAllowed("add_role_group", session, useACL))
                {
                    int groupID = analyzer.GetGroupIDAddRolesToGroup();
                    // Role ids arrive as a list. An empty list passes the existence loop without
                    // any lookup and is passed on to AddRolesAndGroups as it is.
                    List<int> rolesID = analyzer.GetRolesIDAddRolesToGroup();
                    // -1 is handled as "no group" and gets its own log line before any database
                    // lookup.
                    if (groupID != -1)
                    {
                        GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                        if (groupRepository.GetById(groupID) != null)
                        {
                            RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                            bool isRoleExist = true;
                            // The loop stops at the first missing role. With ids [3, 99, 100]
                            // where 99 is absent, only 99 is logged and nothing is linked. The
                            // link step runs only if every id was found.
                            foreach (int roleID in rolesID)
                            {
                                if (roleRepository.GetById(roleID) == null)
                                {
                                    isRoleExist = false;
                                    _logger.Error(string.Format("Role with id {0} does not exist", roleID.ToString().Trim()));
                                    response = XMLBuilder.BuildErrorMessage("Could not find role");
                                    break;
                                }
                            }
                            if (isRoleExist)
                            {
                                // AddRolesAndGroups takes lists on both sides. The single group is
                                // wrapped in a list so the same call serves this handler and the
                                // role-to-groups handler.
                                List<int> listGroupID = new List<int>();
                                listGroupID.Add(groupID);
                                if (!groupRepository.AddRolesAndGroups(listGroupID, rolesID))
                                {
                                    // A false return sets the error reply without a log line of
                                    // its own.
                                    response = XMLBuilder.BuildErrorMessage("Failed to add roles to group");
                                }
                                else
                                {
                                    // Cached permissions are cleared only after the links are
                                    // written, so later checks are recomputed with the new links.
                                    ResourceManager._userPermissionCache.Clear();
                                }
                            }
                        }
                        else
                        {
                            _logger.Error(string.Format("Failed to add roles to group because group with id {0} not exist", groupID.ToString().Trim()));
                            response = XMLBuilder.BuildErrorMessage("Failed to add roles to group");
                        }
                    }
                    else
                    {
                        _logger.Error("Failed to add roles to group because group with id -1 not exist");
                        response = XMLBuilder.BuildErrorMessage("Failed to add roles to group");
                    }
                }
                else
                {
                    // Reached when CheckPermissionAllowed refuses add_role_group. The user name
                    // goes to the log, and the client gets a permission message.
                    _logger.Error(string.Format("User {0} does not have permissions to add groups to roles", session.SessionUser.UserName));
                    response = XMLBuilder.BuildErrorMessage("You do not have permissions to add groups to roles");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add roles to group", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to add roles to group");
            }
            return response;
        }

        #endregion

        #region Add Role to Groups
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessAddRoleToGroups(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Defaults to success. Each failure branch below overwrites it.
            string response = XMLBuilder.BuildSuccessMessage();

            try
            {
                // Same add_role_group gate as the group-to-roles handler above.
                if (CheckPermissionAllowed("add_role_group", session, useACL))
                {
                    int roleID = analyzer.GetRoleIDAddRoleToGroups();
                    List<int> groupsID = analyzer.GetGroupsIDAddRoleToGroups();
                    // -1 stands for "no role", mirroring the group check in
                    // ProcessAddRolesToGroup.
                    if (roleID != -1)
                    {
                        RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                        if (roleRepository.GetById(roleID) != null)
                        {
                            bool isGroupExist = true;
                            GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                            // Each group must exist. The first missing one is logged, sets the
                            // error and ends the loop, so no links are written.
                            foreach (int groupId in groupsID)
                            {
                                if (groupRepository.GetById(groupId) == null)
                                {
                                    isGroupExist = false;
                                    _logger.Error(string.Format("Group with id {0} does not exist", groupId.ToString().Trim()));
                                    response = XMLBuilder.BuildErrorMessage("Could not find group");
                                    break;
                                }
                            }
                            if (isGroupExist)
                            {
                                // The role is wrapped in a one-element list so the call fits
                                // AddRolesAndGroups(groups, roles) and links it to every listed
                                // group.
                                List<int> rolesListID = new List<int>();
                                rolesListID.Add(roleID);
                                if (!groupRepository.AddRolesAndGroups(groupsID, rolesListID))
                                {
                                    response = XMLBuilder.BuildErrorMessage("Failed to add role to groups");
                                }
                                else
                                {
                                    // Clears cached permissions after a successful link, as the
                                    // group-to-roles handler does.
                                    ResourceManager._userPermissionCache.Clear();
                                }
                            }
                        }
                        else
                        {
                            _logger.Error(string.Format("Failed to add role to groups because role with id {0} not exist", roleID.ToString().Trim()));
                            response = XMLBuilder.BuildErrorMessage("Failed to add role to groups");
                        }
                    }
                    else
                    {
                        _logger.Error("Failed to add role to groups because role with id -1 not exist");
                        response = XMLBuilder.BuildErrorMessage("Failed to add role to groups");
                    }
                }
                else
                {
                    _logger.Error(string.Format("User {0} does not have permissions to add groups to roles", session.SessionUser.UserName));
                    response = XMLBuilder.BuildErrorMessage("You do not have permissions to add groups to roles");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add role to groups", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to add role to groups");
            }
            return response;
        }

        #endregion

        #region Get Group Roles
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessGetGroupRoles(XmlAnalyzer analyzer)
        {
            string response = "";

            try
            {
                // The group must exist before its roles are read.
                int groupID = analyzer.GetGroupRolesID();
                GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                if (groupRepository.GetById(groupID) != null)
                {
                    RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                    // GetGroupRoles takes a list of group ids, so the single id is wrapped in a
                    // one-element list.
                    response = XMLBuilder.BuildGroupRolesMessage(roleRepository.GetGroupRoles(new List<int> { groupID }));
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("failed to get group roles");
                    _logger.Error(string.Format("Failed to get group roles because group with id {0} does not exist", groupID));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get group roles", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to get group roles");
            }
            return response;
        }
        #endregion

        #region Update Group To Roles
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessUpdateGroupToRoles(XmlAnalyzer analyzer)
        {
            string response = XMLBuilder.BuildSuccessMessage();

            try
            {
                int groupID = analyzer.GetUpdateGroupToRolesGroupID();
                // Role ids come as a list and are validated one by one below.
                List<int> rolesID = analyzer.GetUpdateGroupToRolesRolesID();
                GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                if (groupRepository.GetById(groupID) != null)
                {
                    bool dontAddRecord = false;
                    RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                    // Unlike the add handlers, this loop does not stop at the first missing role.
                    // Every missing id is logged, and any one of them blocks the update.
                    foreach (int roleID in rolesID)
                    {
                        if (roleRepository.GetById(roleID) == null)
                        {
                            dontAddRecord = true;
                            response = XMLBuilder.BuildErrorMessage("Update Group To Roles failed");
                            _logger.Error(string.Format("Update Group To Roles failed because role with id {0} does not exist", roleID));
                        }
                    }
                    // The update runs only when every role was found. UpdateRecordGroupToRoles
                    // then gets the group id and the full role list.
                    if (!dontAddRecord)
                    {
                        if (!roleRepository.UpdateRecordGroupToRoles(groupID, rolesID))
                        {
                            response = XMLBuilder.BuildErrorMessage("Update Group To Roles failed");
                        }
                        else
                        {
                            // Clears cached permissions after the group's role records change.
                            ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Update group To Roles failed", ex);
                response = XMLBuilder.BuildErrorMessage("Update Group To Roles failed");
            }
            return response;
        }
        #endregion

        #region Get Info Roles With Group
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessGetInfoRolesWithGroup(XmlAnalyzer analyzer)
        {
            string response = "";
            try
            {
                // Group counterpart of ProcessGetInfoRolesWithUser. The group must exist, then
                // GetAllRolesAndGroupRoles supplies all roles with the group's memberships.
                int groupID = analyzer.InfoRolesWithGroupID();
                GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                if (groupRepository.GetById(groupID) != null)
                {
                    RoleRepository roleRepository = new RoleRepository(analyzer.CustomerName);
                    response = XMLBuilder.BuildGetInfoRolesWithGroup(roleRepository.GetAllRolesAndGroupRoles(groupID));
                }
                else
                {
                    _logger.Error(string.Format("Get All Group Roles failed because group with id {0} does not exist", groupID));
                    response = XMLBuilder.BuildErrorMessage("Get All Group Roles failed");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Get User Roles failed", ex);
                response = XMLBuilder.BuildErrorMessage("Get User Roles failed");
            }
            return response;
        }


        #endregion

        #region Get Info Resource With Group
        /*-------------------------------------------------------------------------------------------*/




        public static string ProcessGetInfoResourceWithGroup(XmlAnalyzer analyzer)
        {
            string response = "";
            try
            {
                // Checks that the group exists before querying all resources together with the
                // group's resources.
                int groupId = analyzer.GetIDResourceWithGroup();
                GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                if (groupRepository.GetById(groupId) != null)
                {
                    ResourceRepository resourceRepository = new ResourceRepository(analyzer.CustomerName);
                    response = XMLBuilder.BuildGetInfoResourcesWithGroup(resourceRepository.GetAllResourcesAndGroupResources(groupId));
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("Get Group Resources failed");
                    _logger.Error(string.Format("Get Group Resources failed because group with id {0} does not exist", groupId));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Get Group Resources failed", ex);
                response = XMLBuilder.BuildErrorMessage("Get Group Resources failed");
            }
            return response;
        }

        #endregion

        #region Duplicate Group Permission
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessDuplicateGroupPermission(XmlAnalyzer analyzer)
        {
            // Defaults to success. Only a false return or an exception replaces it.
            string response = XMLBuilder.BuildSuccessMessage();

            try
            {
                int fromGroupId = analyzer.GetFromGroupDuplicatePermission();
                int toGroupId = analyzer.GetToGroupDuplicatePermission();
                GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                // As with the user variant, nothing is looked up here first. The boolean from
                // DuplicateGroupPermission is the only failure signal apart from exceptions.
                if (!groupRepository.DuplicateGroupPermission(fromGroupId, toGroupId))
                {
                    response = XMLBuilder.BuildErrorMessage("Failed to duplicate group permission");
                    _logger.Error(string.Format("Failed to duplicate group permission from group id: {0} to group id: {1}",
                        fromGroupId.ToString().Trim(), toGroupId.ToString().Trim()));
                }
                else
                {
                    // Clears the per-user cache after the copy, as the other role and group writes
                    // in this file do.
                    ResourceManager._userPermissionCache.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to duplicate group permission", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to duplicate group permission");
            }
            return response;
        }
        #endregion

        #region Get Control Panel Permissions

        /// <summary>
        /// Builds the control-panel permission map. For each resource in
        /// ResourceManager.DefaultResourcePermissions plus one added entry, it combines the ACL
        /// result (or Allow when ACL is off) with license checks. The result is Allow, Deny or
        /// Disable, with an optional NotLicensed reason. A license-usage-monitoring pass then
        /// adjusts the map before the XML is built.
        /// </summary>
        public static string ProcessControlPanelPermissionsRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = string.Empty;
            try
            {
                // Keyed by resource name. Each value pairs the permission with a restriction
                // reason that stays null unless licensing caused the restriction.
                ConcurrentDictionary<string, Tuple<ACLPermissionType, PermissionRestrictionReason?>> cachedPermissions = new ConcurrentDictionary<string, Tuple<ACLPermissionType, PermissionRestrictionReason?>>();
                // The license type is read once and reused for every resource. The per-module
                // flags are read from the same manager inside the switch.
                BravaTiaLicenseTypes licenseType = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType;

                // The null-conditional access turns a missing session into a null user rather than
                // an exception.
                UserHeader loggedInUser = loginSession?.SessionUser;
                // Exception case
                if (useACL && loggedInUser == null)
                {
                    // Setting response here makes the empty-string check after the loop fail. So
                    // with ACL on and no user, this error is returned and no permissions are
                    // built.
                    _logger.Error("Failed to get license panel permission because user or login session is null");
                    response = XMLBuilder.BuildErrorMessage("Failed to get license panel permission");
                }
                // The opposite condition: permissions are computed when ACL is off, or when it is
                // on and a user is present.
                if (!useACL || loggedInUser != null)
                {
                    // Declared outside the loop, so each iteration overwrites both values before
                    // they are read.
                    ACLPermissionType permissionType = ACLPermissionType.NONE;
                    bool isLicensed = false;

                    // The session and transaction stay open for every ResourcePermitted call in
                    // the loop. The extra true argument is passed to OpenSession as it is.
                    using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, true))
                    using (var transaction = session.BeginTransaction())
                    {
                        IList<Resource> resources = ResourceManager.DefaultResourcePermissions;
                        // Appends a resource with ID -1 to the list before the loop. The -1 id
                        // makes the loop skip the ACL lookup for it, so only the license checks
                        // below decide its state.
                        resources.Add(new Resource() { ID = -1, Name = "view_token_flex_released_idle_licenses" });

                        foreach (Resource resource in resources)
                        {
                            string key = resource.Name;
                            PermissionRestrictionReason? reason = null;

                            // A Project license denies every resource outright with reason
                            // NotLicensed and skips both the ACL lookup and the switch. The
                            // monitoring pass later leaves these entries unchanged, because it
                            // only touches Allow.
                            if (licenseType == BravaTiaLicenseTypes.Project)
                            {
                                permissionType = ACLPermissionType.Deny;
                                reason = PermissionRestrictionReason.NotLicensed;
                            }
                            else
                            {
                                // The ACL lookup runs only when ACL is on and the resource is a
                                // real one. Otherwise the starting value is Allow.
                                if (useACL && resource.ID != -1)
                                {
                                    permissionType = ResourceManager.ResourcePermitted(key, Convert.ToInt32(loggedInUser.ID), session);
                                }
                                else // don't use ACL
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }

                                // The switch only computes isLicensed, except that it forces Deny
                                // for the password and logout keys without ACL. The ACL result is
                                // otherwise changed only by the check after the switch.
                                switch (key)
                                {
                                    case "control_panel_menu_project_list":
                                    case "control_panel_menu_project_usage":
                                        // With a ProjectAndLicense license these are unlicensed
                                        // whatever else holds. With any other type they depend on
                                        // IsProjectBillingLicensed.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsProjectBillingLicensed;
                                        break;
                                    case "control_panel_menu_option_files":
                                        // Excluded for both ProjectAndLicense and Corporate, then
                                        // gated on IsOptionFileLicensed.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                                            && licenseType != BravaTiaLicenseTypes.Corporate
                                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsOptionFileLicensed;
                                        break;
                                    case "control_panel_menu_group_usage":
                                        // Group usage needs a license type other than
                                        // ProjectAndLicense and the groups-billing flag.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsGroupsBillingLicensed;
                                        break;
                                    case "add_user":
                                    case "edit_user":
                                    case "enable_or_disable_users":
                                    case "control_panel_menu_groups":
                                    case "control_panel_menu_workstations":
                                    case "control_panel_menu_denials":
                                    case "view_dashboard":
                                    case "control_panel_menu_general_statistics":
                                    case "control_panel_menu_recent_feature_denials":
                                    case "control_panel_menu_released_licenses":
                                    case "control_panel_menu_license_not_in_use":
                                    case "control_panel_menu_license_utilization":
                                    case "control_panel_menu_license_procurement":
                                    case "control_panel_menu_active_users_report":
                                    case "control_panel_menu_license_usage":
                                    case "control_panel_menu_license_activity":
                                    case "control_panel_menu_feature_usage_per_group":
                                    case "control_panel_menu_feature_usage_per_user":
                                    case "license_servers_upload_license_file":
                                    case "control_panel_menu_named_license_analysis":
                                        // These need no module flag: any license type except
                                        // ProjectAndLicense licenses them. Under
                                        // ProjectAndLicense, an allowed add_user ends as Disable
                                        // with NotLicensed.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense;
                                        break;
                                    case "scheduling_reports_show":
                                    case "scheduling_reports_show_all":
                                        // The scheduling entries follow the same type exclusions
                                        // as option files, gated on IsReportsSchedulerLicensed.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                                            && licenseType != BravaTiaLicenseTypes.Corporate
                                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsReportsSchedulerLicensed;
                                        break;
                                    case "view_token_flex_reports":
                                    case "view_token_flex_released_idle_licenses":
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                                            && licenseType != BravaTiaLicenseTypes.Corporate
                                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed;
                                        // The idle-licenses entry is the ID -1 resource added
                                        // above. It also needs IsActiveAgentLicensed, joined with
                                        // &=, while view_token_flex_reports needs only the
                                        // TokenFlex flag.
                                        if (key == "view_token_flex_released_idle_licenses")
                                        {
                                            isLicensed &= BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActiveAgentLicensed;
                                        }
                                        break;
                                    case "view_router_monitoring":
                                        // Router monitoring excludes ProjectAndLicense and
                                        // Corporate and needs IsRouterLicensed.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                                            && licenseType != BravaTiaLicenseTypes.Corporate
                                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRouterLicensed;
                                        break;
                                    case "control_panel_menu_change_password":
                                    case "user_change_password":
                                    case "control_panel_menu_logout":
                                        // Without ACL these entries are forced to Deny. The break
                                        // leaves isLicensed unassigned for this pass, and the
                                        // Allow check below never reads it because the value is
                                        // Deny.
                                        if (!useACL)
                                        {
                                            permissionType = ACLPermissionType.Deny;
                                            break;
                                        }
                                        // With ACL on, they need a license type other than
                                        // ProjectAndLicense or Corporate, plus IsRolesLicensed.
                                        isLicensed = licenseType != BravaTiaLicenseTypes.ProjectAndLicense
                                                            && licenseType != BravaTiaLicenseTypes.Corporate
                                                            && BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRolesLicensed;
                                        break;
                                    default:
                                        // Any key not listed counts as licensed, so its ACL result
                                        // (or Allow) stands.
                                        isLicensed = true;
                                        break;
                                }

                                // Update item state if not licensed and permission is allowed
                                if (permissionType == ACLPermissionType.Allow && !isLicensed)
                                {
                                    // Only an Allow is downgraded. Allow with isLicensed false
                                    // becomes Disable with NotLicensed, while a Deny from the ACL
                                    // stays Deny with a null reason.
                                    permissionType = ACLPermissionType.Disable;
                                    reason = PermissionRestrictionReason.NotLicensed;
                                }
                            }

                            // AddOrUpdate with (k, v) => v keeps the existing value, so if a name
                            // occurs twice in the list, the first evaluation wins.
                            cachedPermissions.AddOrUpdate(key, Tuple.Create(permissionType, reason), (k, v) => v);
                        }
                    }
                }
                // Empty only when no error was set above, meaning the permission loop ran.
                if (response == string.Empty)
                {
                    // Partial resources availability according to License Usage Monitoring
                    if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsLicenseUsageMonitoringLicensed)
                    {
                        // ToArray takes a snapshot, so entries can be reassigned while iterating.
                        foreach (var permission in cachedPermissions.ToArray())
                        {
                            // Only Allow entries named in
                            // OptionsFileProductdPermissions.DisabledResources are downgraded to
                            // Disable with NotLicensed. Deny and existing Disable entries are left
                            // as they are.
                            if (permission.Value.Item1 == ACLPermissionType.Allow &&
                                OptionsFileProductdPermissions.DisabledResources.Contains(permission.Key))
                            {
                                cachedPermissions[permission.Key] =
                                    Tuple.Create(ACLPermissionType.Disable, (PermissionRestrictionReason?)PermissionRestrictionReason.NotLicensed);
                            }
                        }
                    }

                    // The builder receives the dictionary itself, holding each resource name with
                    // its permission and reason.
                    response = XMLBuilder.BuildControlPanelPermissionsMessage(cachedPermissions);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get license panel permission", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to get license panel permission");
            }
            return response;
        }
        #endregion

        #region Get License Panel Permissions
        /*-------------------------------------------------------------------------------------------*/



        public static string ProcessGetLicensePanelPermissions(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                // Collects the reply as client column name mapped to permission name.
                Dictionary<string, string> data = new Dictionary<string, string>();
                if (useACL)
                {
                    UserHeader user = null;
                    if (loginSession != null)
                    {
                        user = loginSession.SessionUser;
                    }
                    // With ACL on, a session user is required. Without one, the error branch below
                    // sets the reply.
                    if (user != null)
                    {
                        // Maps each ACL resource to the column key used in the reply; e.g.
                        // licenses_column_key is reported as hasp_key.
                        Dictionary<string, string> resources = new Dictionary<string, string>();

                        resources.Add("licenses_column_license_server", "license_server");
                        resources.Add("licenses_column_vendor", "vendor");
                        resources.Add("licenses_column_feature", "feature");
                        resources.Add("licenses_column_product_name", "product_name");
                        resources.Add("licenses_column_version", "version");
                        resources.Add("licenses_column_key", "hasp_key");
                        resources.Add("licenses_column_total", "total");
                        resources.Add("licenses_column_used", "used");
                        resources.Add("licenses_column_total_borrowed", "total_borrowed");
                        resources.Add("licenses_column_available", "available");
                        resources.Add("licenses_column_expiration_date", "expiration_date");

                        string value = "";

                        // Get license panel permissions
                        using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                        {
                            using (var transaction = session.BeginTransaction())
                            {
                                foreach (string key in resources.Keys)
                                {
                                    value = resources[key];
                                    // Each column is looked up for the session user through the
                                    // shared session.
                                    var ret = ResourceManager.ResourcePermitted(key, Convert.ToInt32(user.ID), session);
                                    // Dictionary.Add throws on a duplicate key. The column keys
                                    // here are all distinct, so each appears once.
                                    data.Add(value, ret.ToString());
                                }
                            }
                        }
                        response = XMLBuilder.BuildGetLicensePanelPermissionsMessage(data);
                    }
                    else
                    {
                        _logger.Error("Failed to get license panel permission because user or login session is null");
                        response = XMLBuilder.BuildErrorMessage("Failed to get license panel permission");
                    }
                }
                else // don't use ACL
                {
                    // Without ACL the reply lists the same eleven columns, each as Allow, with no
                    // database access.
                    data.Add("license_server", ACLPermissionType.Allow.ToString());
                    data.Add("vendor", ACLPermissionType.Allow.ToString());
                    data.Add("feature", ACLPermissionType.Allow.ToString());
                    data.Add("product_name", ACLPermissionType.Allow.ToString());
                    data.Add("version", ACLPermissionType.Allow.ToString());
                    data.Add("hasp_key", ACLPermissionType.Allow.ToString());
                    data.Add("total", ACLPermissionType.Allow.ToString());
                    data.Add("used", ACLPermissionType.Allow.ToString());
                    data.Add("total_borrowed", ACLPermissionType.Allow.ToString());
                    data.Add("available", ACLPermissionType.Allow.ToString());
                    data.Add("expiration_date", ACLPermissionType.Allow.ToString());
                    response = XMLBuilder.BuildGetLicensePanelPermissionsMessage(data);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get license panel permission", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to get license panel permission");
            }
            return response;
        }

        #endregion

        #region Get Active Products Panel Permissions
        /*-------------------------------------------------------------------------------------------*/
        public static string ProcessGetActiveProductsPanelPermissions(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string response = "";
            try
            {
                // Stays 0 when ACL is off or no user is found. PermissionsHelper receives it
                // together with useACL.
                int userId = 0;

                if (useACL)
                {
                    UserHeader user = null;
                    if (loginSession != null)
                    {
                        user = loginSession.SessionUser;
                    }
                    if (user != null)
                    {
                        // ID is nullable, and .Value throws if it is null. The catch turns that
                        // into the error message.
                        userId = user.ID.Value;
                    }
                    else
                    {
                        _logger.Error("Failed to get Active Products panel permission because user or login session is null");
                        response = XMLBuilder.BuildErrorMessage("Failed to get Active Products panel permission");
                    }
                }

                // The permission rules live in
                // PermissionsHelper.GetActiveProductsPanelPermissions. The third argument is
                // passed as true.
                response = XMLBuilder.BuildGetActiveProductsPanelPermissionsMessage(PermissionsHelper.Instance.GetActiveProductsPanelPermissions(useACL, userId, true));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get Active Products Panel Permissions", ex);
                response = XMLBuilder.BuildErrorMessage("Failed to get Active Products panel permission");
            }
            return response;
        }
        #endregion
    }
}
