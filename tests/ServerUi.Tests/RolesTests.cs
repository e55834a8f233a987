/*
 * Drives the server's role, ACL, option-file permission and user, group and project handlers by
 * calling RequestProcessor's static Process* methods directly with request XML from the base
 * class's Request helper. Each test checks the reply, through Xml and TypeOf, and then the stored
 * rows, read back as tab-separated text through Server.Sql. Calls that pass a live session and
 * true take the ACL path; calls that pass null and false skip the rights check. The private
 * helpers chain the common setup: AddRole creates a role, RoleAllowedToSee also grants it Allow on
 * one licence server's view resource, Login returns the session object the server itself keeps,
 * and AddOptionFile stores an option file directly through a database session. Test names come
 * from Unique, and the duplicate-name and row-count checks depend on those names being new.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Roles, option-file permissions and the ACL filter of licence servers: the jobs UIListener.PerformRequest hands to
    // RequestProcessor after its licence gate (ADD_ROLE also after the roles licence flag). With ACL on (the listener's
    // _useACL when use_acl is True) the caller's session comes from USER_AUTHENTICATE and the denied-servers list from
    // ServerTools.GetDenyServersList, as the listener builds it for each licence-server list.
    [Collection("server")]
    public class RolesTests : UiJobTest
    {
        /// <summary>
        /// The fixture of the "server" collection goes to UiJobTest, and the tests reach its
        /// database through Server.Sql.
        /// </summary>
        public RolesTests(ServerFixture server) : base(server) { }

        [Fact]
        public void AddRole_StoresTheRoleWithItsLogoutRight_SameNameAgainIsRefused()
        {
            string name = Unique("Viewer");

            var reply = Xml(AddRole(name));

            Assert.Equal(MessageTypes.MSG_ADD_ROLE, TypeOf(reply.OuterXml));
            // The reply carries the new role's id under /ULM/ID, and the SQL checks below are
            // keyed on that id.
            string id = reply.SelectSingleNode("/ULM/ID").InnerText.Trim();
            // Role names are kept in lower case.
            Assert.Equal(name.ToLower() + "\tNew role\t1", Server.Sql($"SELECT NAME, DESCRIPTION, ENABLED FROM acl_roles WHERE ID={id}").Trim());
            // The whole result must equal this single row, so a new role gets exactly one rule
            // with entity type 1: control_panel_menu_logout with IS_ALLOWED 1.
            Assert.Equal("control_panel_menu_logout\t1", Server.Sql(
                "SELECT r.NAME, e.IS_ALLOWED FROM acl_entities_to_resources e JOIN acl_resources r ON r.ID = e.RESOURCE_ID " +
                $"WHERE e.ENTITY_ID={id} AND e.ENTITY_TYPE=1").Trim());

            // Sending the same name upper-cased still hits the duplicate check, so the comparison
            // ignores case, in line with names being stored lowered.
            var again = AddRole(name.ToUpper());
            Assert.Equal("The role with such name already exists.", Xml(again).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        [Fact]
        public void AddRole_WithAcl_UserWithoutTheAddRoleRight_IsRefused()
        {
            // Login creates a brand-new user, so the session holds no roles and therefore no right
            // to add roles.
            LoginSession session = Login(Unique("norights"));
            string name = Unique("role");

            // Passing the session with true turns the ACL check on, so the handler weighs the
            // session user's rights before it writes anything.
            var reply = RequestProcessor.ProcessAddRole(Request("ADD_ROLE_REQUEST", $"<NAME>{name}</NAME>"), session, true);

            Assert.Equal("You do not have permissions to add Roles.", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
            // An empty result means no role row was written. The lookup uses the lowered name
            // because that is how role names are stored.
            Assert.Equal("", Server.Sql($"SELECT ID FROM acl_roles WHERE NAME='{name.ToLower()}'").Trim());
        }

        // A user whose role is allowed one licence server sees only that one in the licence-server list (the other
        // server's resource has no rule for the user: no rule means Deny); without ACL the same list shows both.
        [Fact]
        public void LicenseServersList_WithAcl_ShowsOnlyTheServersTheUsersRoleAllows()
        {
            // Each server's Description is what the list reply shows as the name attribute, so the
            // assertions below compare Descriptions with ServerNames.
            LicenseServer allowed = StoredUsage.AddServer(Unique("lm-a-"), "acla", 27000);
            LicenseServer hidden = StoredUsage.AddServer(Unique("lm-b-"), "aclb", 27000);
            // Only the first server gets an Allow rule. The second server's resource is left
            // without any rule for this role.
            string roleId = RoleAllowedToSee(allowed);
            LoginSession session = Login(Unique("viewer"));
            // A null session with false links the role without a rights check on the caller.
            var linked = RequestProcessor.ProcessAddRolesToUser(Request("ADD_ROLES_TO_USER_REQUEST",
                $"<USERID>{session.SessionUser.ID}</USERID><ROLES><ROLE>{roleId}</ROLE></ROLES>"), null, false);
            Assert.Equal(MessageTypes.Success, TypeOf(linked));

            // With ACL on, the deny list holds the ids the session may not see, and
            // ProcessServersListRequest leaves those servers out of its reply.
            List<int> denied = ServerTools.GetDenyServersList(session, true, Customer);
            var names = ServerNames(RequestProcessor.ProcessServersListRequest(Request("SERVERS_LIST_REQUEST"), denied));

            Assert.Contains(hidden.ID, denied);
            Assert.DoesNotContain(allowed.ID, denied);
            Assert.Contains(allowed.Description, names);
            Assert.DoesNotContain(hidden.Description, names);

            // With ACL off, the deny list must leave both servers in, so the filtering comes from
            // the role rules alone.
            var withoutAcl = ServerNames(RequestProcessor.ProcessServersListRequest(Request("SERVERS_LIST_REQUEST"),
                ServerTools.GetDenyServersList(session, false, Customer)));
            Assert.Contains(allowed.Description, withoutAcl);
            Assert.Contains(hidden.Description, withoutAcl);
        }

        // A user without roles of their own gets the rights of the roles of their groups.
        [Fact]
        public void LicenseServersList_WithAcl_RoleOfTheUsersGroupCounts()
        {
            LicenseServer allowed = StoredUsage.AddServer(Unique("lm-g-"), "aclg", 27000);
            string roleId = RoleAllowedToSee(allowed);
            string group = Unique("grp");
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddGroup2Request(Request("ADD_GROUP2_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_name\">{group}</PARAM></PARAMETERS>"), null, false)));
            // The ADD_GROUP2 reply is only checked for its type, so the group id is read back from
            // the table by the group's unique name.
            string groupId = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{group}'").Trim();
            LoginSession session = Login(Unique("member"));
            // The outsider has no roles and no group membership. It is the control case showing
            // that the grant reaches only through the group.
            LoginSession outsider = Login(Unique("outsider"));

            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddUsersToGroup(Request("ADD_USERS_TO_GROUP_REQUEST",
                $"<GROUPID>{groupId}</GROUPID><USERS><USERID>{session.SessionUser.ID}</USERID></USERS>"), null, false)));
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddRolesToGroup(Request("ADD_ROLES_TO_GROUP_REQUEST",
                $"<GROUPID>{groupId}</GROUPID><ROLES><ROLE>{roleId}</ROLE></ROLES>"), null, false)));

            // The member owns no role directly, so the server can be visible only through the
            // group's role.
            Assert.DoesNotContain(allowed.ID, ServerTools.GetDenyServersList(session, true, Customer));
            Assert.Contains(allowed.ID, ServerTools.GetDenyServersList(outsider, true, Customer));
        }

        // broker_sampling_only leaves out the servers the BravaTia server samples itself.
        [Fact]
        public void LicenseServersList_BrokerSamplingOnly_LeavesOutServerSideSampledServers()
        {
            LicenseServer broker = StoredUsage.AddServer(Unique("lm-brk-"), Unique("brkhost"), 27000);
            // serverSideSampling '1' marks the second server as sampled server-side. The first
            // server keeps the default.
            LicenseServer serverSide = StoredUsage.AddServer(Unique("lm-ssd-"), Unique("ssdhost"), 27000, serverSideSampling: '1');

            // The deny list is empty, so only the broker_sampling_only parameter decides which
            // servers drop out.
            var names = ServerNames(RequestProcessor.ProcessServersListRequest(Request("SERVERS_LIST_REQUEST",
                "<PARAMETERS><PARAM name=\"broker_sampling_only\">true</PARAM></PARAMETERS>"), new List<int>()));

            Assert.Contains(broker.Description, names);
            Assert.DoesNotContain(serverSide.Description, names);
        }

        // SAVE_ALL_PERMISSIONS writes the option file's EXCLUDE_ALL users, GET_ALL_PERMISSIONS lists them back.
        [Fact]
        public void AllPermissions_SavedExcludeAllUsers_AreListed()
        {
            string user = Unique("excl");
            // The user is added through the add-user job used by LoginTests, and its id is then
            // read back by name.
            LoginTests.AddUser(user, "Pw#45678");
            string userId = Server.Sql($"SELECT ID FROM jalderen_users WHERE USER_NAME='{user}'").Trim();
            // A writable file has OverrideOnLicenseServer set to '1'. The read-only case further
            // down shows that saving is refused otherwise.
            int optFile = AddOptionFile(writable: true);

            // The type is sent in lower case here and read back in upper case at the next request.
            // The entity is still found, so type matching ignores case.
            var saved = RequestProcessor.ProcessSaveAllPermissions(Request("SAVE_ALL_PERMISSIONS_REQUEST",
                $"<TYPE>exclude all</TYPE><OPTFILE id=\"{optFile}\"/><USERS changed=\"true\"><USER id=\"{userId}\" value=\"{user}\"/></USERS>"));
            Assert.Equal(MessageTypes.Success, TypeOf(saved));

            var excluded = Xml(RequestProcessor.ProcessGetAllPermissions(Request("GET_ALL_PERMISSIONS_REQUEST",
                $"<TYPE>EXCLUDE ALL</TYPE><OPTFILE id=\"{optFile}\"/><ENTITY>user</ENTITY>")));
            // The include-all list for the same file is read as a control. The save wrote only to
            // the exclude-all side, so this list stays empty.
            var included = Xml(RequestProcessor.ProcessGetAllPermissions(Request("GET_ALL_PERMISSIONS_REQUEST",
                $"<TYPE>include all</TYPE><OPTFILE id=\"{optFile}\"/><ENTITY>user</ENTITY>")));

            var entity = (XmlElement)excluded.SelectSingleNode("/ULM/ENTITY");
            Assert.Equal(userId, entity.GetAttribute("id"));
            Assert.Equal(user, entity.GetAttribute("name"));
            // An empty list still answers with the AllPermissionsResponse type, not an error.
            Assert.Equal(MessageTypes.AllPermissionsResponse, TypeOf(included.OuterXml));
            Assert.Null(included.SelectSingleNode("/ULM/ENTITY"));
            // Saving also flags the option file as modified (IS_MODIFIED 1).
            Assert.Equal("1", Server.Sql($"SELECT IS_MODIFIED FROM jalderen_option_files WHERE ID={optFile}").Trim());
        }

        /// <summary>
        /// Each row breaks exactly one part of the request: an unknown type, a non-numeric file id,
        /// an unknown entity, and the entity "display", which this request also refuses. All four
        /// get the same generic message.
        /// </summary>
        [Theory]
        [InlineData("<TYPE>exclude some</TYPE><OPTFILE id=\"1\"/><ENTITY>user</ENTITY>")]
        [InlineData("<TYPE>exclude all</TYPE><OPTFILE id=\"x\"/><ENTITY>user</ENTITY>")]
        [InlineData("<TYPE>exclude all</TYPE><OPTFILE id=\"1\"/><ENTITY>nobody</ENTITY>")]
        [InlineData("<TYPE>exclude all</TYPE><OPTFILE id=\"1\"/><ENTITY>display</ENTITY>")]
        public void AllPermissions_UnreadableTypeFileOrEntity_GetsTheErrorReply(string body)
        {
            var reply = RequestProcessor.ProcessGetAllPermissions(Request("GET_ALL_PERMISSIONS_REQUEST", body));

            Assert.Equal("Error in AllPermissions request", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        [Fact]
        public void SaveAllPermissions_ReadOnlyOptionFile_IsRefusedAndNothingStored()
        {
            // OverrideOnLicenseServer '0' makes the file read-only for the save below.
            int optFile = AddOptionFile(writable: false);

            // The user id and value in the request need not exist, because the read-only refusal
            // is checked here before any row is stored.
            var reply = RequestProcessor.ProcessSaveAllPermissions(Request("SAVE_ALL_PERMISSIONS_REQUEST",
                $"<TYPE>include all</TYPE><OPTFILE id=\"{optFile}\"/><USERS changed=\"true\"><USER id=\"1\" value=\"x\"/></USERS>"));

            // StartsWith is used because the refusal message goes on past this first sentence.
            Assert.StartsWith("BravaTia is configured to only read the Options file.", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
            // No include-all row exists for the file, so the refusal happened before anything was
            // written.
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_option_includeall WHERE OPT_FILE_ID={optFile}").Trim());
        }

        // The role screens' requests reach the readers that XmlAnalyzer.AclRolesAndAuthentication keeps under the UI*Message names (aliases of the
        // listener's names): duplicate a role with its rights, read its details, delete the copy.
        [Fact]
        public void DuplicateRole_CopiesTheRoleWithItsRights_DeleteRoleRemovesTheCopy()
        {
            string name = Unique("dup");
            string id = Xml(AddRole(name)).SelectSingleNode("/ULM/ID").InnerText.Trim();

            // The request names the source role by its id and passes its name. The copy is stored
            // under that name with "_copy" appended.
            var copied = RequestProcessor.ProcessDuplicateRole(Request("DUPLICATE_ROLE_REQUEST",
                $"<ROLEID>{id}</ROLEID><NAME>{name}</NAME><DESCRIPTION>the copy</DESCRIPTION>"), null, false);

            Assert.Equal(MessageTypes.Success, TypeOf(copied));
            string copyId = Server.Sql($"SELECT ID FROM acl_roles WHERE NAME='{name}_copy'").Trim();
            Assert.NotEqual("", copyId);
            // The copy carries the same single logout rule as the source, so a role's rules are
            // duplicated along with its row.
            Assert.Equal("control_panel_menu_logout\t1", Server.Sql(
                "SELECT r.NAME, e.IS_ALLOWED FROM acl_entities_to_resources e JOIN acl_resources r ON r.ID = e.RESOURCE_ID " +
                $"WHERE e.ENTITY_ID={copyId} AND e.ENTITY_TYPE=1").Trim());
            // The details reply for the copy's id contains the lowered copy name.
            Assert.Contains(name.ToLower() + "_copy", RequestProcessor.ProcessGetRoleDetails(Request("GET_ROLE_DETAILS_REQUEST", $"<ROLEID>{copyId}</ROLEID>")));

            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteRole(Request("DELETE_ROLE_REQUEST", $"<ROLEID>{copyId}</ROLEID>"), null, false)));
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM acl_roles WHERE ID={copyId}").Trim());
            // Deleting the same id a second time answers "Failed to delete role", so a missing
            // role is reported as a failure, not a success.
            Assert.Equal("Failed to delete role", Xml(RequestProcessor.ProcessDeleteRole(Request("DELETE_ROLE_REQUEST",
                $"<ROLEID>{copyId}</ROLEID>"), null, false)).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // ADD_ROLE_TO_GROUPS links a role to groups, GET_ROLE_GROUPS lists them, DELETE_GROUP_FROM_ROLE unlinks.
        [Fact]
        public void AddRoleToGroups_LinksTheRole_RoleGroupsListIt_DeleteGroupFromRoleUnlinks()
        {
            string roleId = Xml(AddRole(Unique("grprole"))).SelectSingleNode("/ULM/ID").InnerText.Trim();
            string group = Unique("rgrp");
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddGroup2Request(Request("ADD_GROUP2_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_name\">{group}</PARAM></PARAMETERS>"), null, false)));
            string groupId = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{group}'").Trim();

            var linked = RequestProcessor.ProcessAddRoleToGroups(Request("ADD_ROLE_TO_GROUPS_REQUEST",
                $"<ROLEID>{roleId}</ROLEID><GROUPS><GROUP>{groupId}</GROUP></GROUPS>"), null, false);

            Assert.Equal(MessageTypes.Success, TypeOf(linked));
            // Exactly one link row exists for the role, and it points at the new group.
            Assert.Equal(groupId, Server.Sql($"SELECT GROUP_ID FROM acl_groups_to_roles WHERE ROLE_ID={roleId}").Trim());
            // GET_ROLE_GROUPS reads the role id from <ID>, not from <ROLEID> as the other role
            // requests do.
            Assert.Contains(group, RequestProcessor.ProcessGetRoleGroups(Request("GET_ROLE_GROUPS_REQUEST", $"<ID>{roleId}</ID>")));

            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteGroupsFromRole(Request("DELETE_GROUP_FROM_ROLE_REQUEST",
                $"<ROLEID>{roleId}</ROLEID><GROUPS><GROUP>{groupId}</GROUP></GROUPS>"), null, false)));
            // Unlinking leaves the role with no group links at all.
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM acl_groups_to_roles WHERE ROLE_ID={roleId}").Trim());
        }

        // UPDATE_USER_ROLES adds and removes a user's roles, GET_USER_ROLES lists them, DELETE_USERS_FROM_ROLE takes one away.
        [Fact]
        public void UpdateUserRoles_AddsRoles_UserRolesListThem_DeleteUsersFromRoleRemovesOne()
        {
            string user = Unique("ruser");
            LoginTests.AddUser(user, "Pw#45678");
            string userId = Server.Sql($"SELECT ID FROM jalderen_users WHERE USER_NAME='{user}'").Trim();
            string first = Unique("ra"), second = Unique("rb");
            string firstId = Xml(AddRole(first)).SelectSingleNode("/ULM/ID").InnerText.Trim();
            string secondId = Xml(AddRole(second)).SelectSingleNode("/ULM/ID").InnerText.Trim();

            // Role ids to add go under <ADD>, one <ID> each. This handler takes no session or ACL
            // arguments.
            var updated = RequestProcessor.ProcessUpdateUserRoles(Request("UPDATE_USER_ROLES_REQUEST",
                $"<USERID>{userId}</USERID><ADD><ID>{firstId}</ID><ID>{secondId}</ID></ADD>"));

            Assert.Equal(MessageTypes.Success, TypeOf(updated));
            // Two link rows show that both ids in the one request were stored.
            Assert.Equal("2", Server.Sql($"SELECT COUNT(*) FROM acl_users_to_roles WHERE USER_ID={userId}").Trim());
            string roles = RequestProcessor.ProcessGetUserRoles(Request("GET_USER_ROLES_REQUEST", $"<ID>{userId}</ID>"));
            Assert.Contains(first.ToLower(), roles);
            Assert.Contains(second.ToLower(), roles);

            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteUsersFromRole(Request("DELETE_USERS_FROM_ROLE_REQUEST",
                $"<ROLEID>{firstId}</ROLEID><USERS><USERID>{userId}</USERID></USERS>"), null, false)));
            // After the first role is removed, the single remaining row is the second role's, so
            // only the named user-role link was deleted.
            Assert.Equal(secondId, Server.Sql($"SELECT ROLE_ID FROM acl_users_to_roles WHERE USER_ID={userId}").Trim());
        }

        // UPDATE_ROLE_SETTING (the guest role switch) saves only text bool.TryParse reads.
        [Fact]
        public void UpdateRoleSetting_SavesTheGuestAccountSwitch_OtherTextIsRefused()
        {
            // "true" and "False" are both accepted because bool.TryParse ignores case. "yes" fails
            // to parse and gets the failure message.
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessUpdateRoleSetting(Request("UPDATE_ROLE_SETTING_REQUEST",
                "<ENABLE_GUEST_ACCOUNT>true</ENABLE_GUEST_ACCOUNT>"))));
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessUpdateRoleSetting(Request("UPDATE_ROLE_SETTING_REQUEST",
                "<ENABLE_GUEST_ACCOUNT>False</ENABLE_GUEST_ACCOUNT>"))));
            Assert.Equal("Failed save role setting", Xml(RequestProcessor.ProcessUpdateRoleSetting(Request("UPDATE_ROLE_SETTING_REQUEST",
                "<ENABLE_GUEST_ACCOUNT>yes</ENABLE_GUEST_ACCOUNT>"))).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // ADD_IP stores an address for the option-file screens and answers its id; DELETE_IPS removes it.
        [Fact]
        public void AddIp_StoresTheAddress_DeleteIpsRemovesIt()
        {
            // Builds an address of the form 10.9.x.y with x and y each in 1–249, since Random.Next
            // excludes its upper bound of 250.
            string ip = "10.9." + new System.Random().Next(1, 250) + "." + new System.Random().Next(1, 250);

            var added = Xml(RequestProcessor.ProcessAddIP(Request("ADD_IP_REQUEST", $"<IP>{ip}</IP>")));

            // The reply type MSG_ADD_IP comes with the stored row's id under /ULM/ID, and that id
            // drives the checks and the delete.
            Assert.Equal(MessageTypes.MSG_ADD_IP, TypeOf(added.OuterXml));
            string id = added.SelectSingleNode("/ULM/ID").InnerText.Trim();
            Assert.Equal("1", Server.Sql($"SELECT COUNT(*) FROM jalderen_option_internet WHERE ID={id}").Trim());
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteIPs(Request("DELETE_IPS_REQUEST", $"<ID>{id}</ID>"))));
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_option_internet WHERE ID={id}").Trim());
        }

        // Users, groups and projects screens: GET_GROUP_USERS, GET_GROUP_DATA, GET_USER_DETAILS, ENABLE_DISABLE_USERS and
        // DISABLE/ENABLE_PROJECT reach the readers XmlAnalyzer.AlertsLevelsAndUsers and .ProjectsGroupsAndConfig keep under the older names.
        [Fact]
        public void GroupUsersUserDetailsAndEnableSwitches_ReadTheRequest()
        {
            string group = Unique("ugrp");
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddGroup2Request(Request("ADD_GROUP2_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_name\">{group}</PARAM></PARAMETERS>"), null, false)));
            string groupId = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{group}'").Trim();
            string user = Unique("guser");
            LoginTests.AddUser(user, "Pw#45678");
            string userId = Server.Sql($"SELECT ID FROM jalderen_users WHERE USER_NAME='{user}'").Trim();
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddUsersToGroup(Request("ADD_USERS_TO_GROUP_REQUEST",
                $"<GROUPID>{groupId}</GROUPID><USERS><USERID>{userId}</USERID></USERS>"), null, false)));

            // The group requests read the group id from a PARAM named group_id. The user details
            // request reads a PARAM named userid.
            Assert.Contains(user, RequestProcessor.ProcessGetGroupUsersRequest(Request("GET_GROUP_USERS_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_id\">{groupId}</PARAM></PARAMETERS>")));
            Assert.Contains(group, Xml(RequestProcessor.ProcessGetGroupDetailsRequest(Request("GET_GROUP_DATA_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_id\">{groupId}</PARAM></PARAMETERS>"))).OuterXml);
            Assert.Contains(user, RequestProcessor.ProcessGetUserDetailsRequest(Request("GET_USER_DETAILS_REQUEST",
                $"<PARAMETERS><PARAM name=\"userid\">{userId}</PARAM></PARAMETERS>")));

            // The reply is not checked here. The effect is read from the table instead:
            // action="disable" sets IS_VALID to 0.
            RequestProcessor.ProcessEnableOrDisableUsers(Request("ENABLE_DISABLE_USERS_REQUEST",
                $"<USERS action=\"disable\"><USER id=\"{userId}\" name=\"{user}\"/></USERS>"), null, false);
            Assert.Equal("0", Server.Sql($"SELECT IS_VALID FROM jalderen_users WHERE ID={userId}").Trim());

            string project = Unique("prj");
            // The project starts enabled, so the disable and then enable below each change the
            // stored flag.
            RequestProcessor.ProcessAddProjectRequest(Request("ADD_PROJECT_REQUEST",
                $"<PARAMETERS><PARAM name=\"project_name\">{project}</PARAM><PARAM name=\"enabled\">true</PARAM></PARAMETERS>"), null, false);
            string projectId = Server.Sql($"SELECT ID FROM jalderen_projects WHERE NAME='{project}'").Trim();
            // One handler serves both directions, and the request name (DISABLE_ or ENABLE_)
            // decides which way IS_VALID moves.
            RequestProcessor.ProcessEnableOrDisableProjectRequest(Request("DISABLE_PROJECT_REQUEST", $"<ID>{projectId}</ID>"), null, false);
            Assert.Equal("0", Server.Sql($"SELECT IS_VALID FROM jalderen_projects WHERE ID={projectId}").Trim());
            RequestProcessor.ProcessEnableOrDisableProjectRequest(Request("ENABLE_PROJECT_REQUEST", $"<ID>{projectId}</ID>"), null, false);
            Assert.Equal("1", Server.Sql($"SELECT IS_VALID FROM jalderen_projects WHERE ID={projectId}").Trim());
        }

        // The option-file screens' FULL_POLICY_LIST and REMOVE_OPTION_FILE reach XmlAnalyzer.PermissionsAndPolicies's REQ_* readers: the file is found,
        // then removed.
        [Fact]
        public void OptionFile_PolicyListFindsTheFile_RemoveOptionFileDeletesIt()
        {
            int optFile = AddOptionFile(writable: true);

            var policies = RequestProcessor.ProcessGetFullPolicyListRequest(Request("FULL_POLICY_LIST_REQUEST", $"<OPTFILE id=\"{optFile}\"/>"));
            // "No option file was set" is the text given for a file id that is not found, so its
            // absence shows the new file was located.
            Assert.DoesNotContain("No option file was set", policies);

            RequestProcessor.ProcessRemoveOptFileRequest(Request("REMOVE_OPTION_FILE_REQUEST", $"<OPTFILE id=\"{optFile}\"/>"));
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_option_files WHERE ID={optFile}").Trim());
            // Asking again for the same id after removal now gets that text, so the row and the
            // lookup both went away.
            Assert.Contains("No option file was set", RequestProcessor.ProcessGetFullPolicyListRequest(Request("FULL_POLICY_LIST_REQUEST",
                $"<OPTFILE id=\"{optFile}\"/>")));
        }

        // A new role (ADD_ROLE) given Allow on the server's view resource (UPDATE_ROLE_RESOURCES); returns its id.
        private string RoleAllowedToSee(LicenseServer server)
        {
            // The role comes from AddRole and therefore carries only the default logout rule.
            string roleId = Xml(AddRole(Unique("srvview"))).SelectSingleNode("/ULM/ID").InnerText.Trim();
            // Each stored licence server has a view resource named "server_" plus its Description,
            // tied to its id. The assertion stops the test early if that resource is missing.
            string resourceId = Server.Sql($"SELECT ID FROM acl_resources WHERE NAME='server_{server.Description}' AND SERVER_ID={server.ID}").Trim();
            Assert.NotEqual("", resourceId);
            // Permissions to grant go under <NEW> as RESOURCE elements with an id and "Allow".
            // Null and false skip the caller's rights check.
            var granted = RequestProcessor.ProcessUpdateRoleResources(Request("UPDATE_ROLE_RESOURCES_REQUEST",
                $"<ROLEID>{roleId}</ROLEID><NEW><RESOURCE id=\"{resourceId}\" permission=\"Allow\"/></NEW>"), null, false);
            Assert.Equal(MessageTypes.Success, TypeOf(granted));
            return roleId;
        }

        /// <summary>
        /// The description is padded with spaces on purpose. The first test relies on this to show
        /// that descriptions are stored trimmed.
        /// </summary>
        private static object AddRole(string name)
            => RequestProcessor.ProcessAddRole(Request("ADD_ROLE_REQUEST", $"<NAME>{name}</NAME><DESCRIPTION> New role </DESCRIPTION>"), null, false);

        /// <summary>
        /// Collects the name attribute of every Server element in the list reply, in reply order.
        /// </summary>
        private static List<string> ServerNames(object reply)
            => Xml(reply).SelectNodes("/ULM/MESSAGE/Servers/Server").Cast<XmlElement>().Select(s => s.GetAttribute("name")).ToList();

        // A user added by the add-user job and logged in by USER_AUTHENTICATE: the session the listener passes on.
        internal static LoginSession Login(string name)
        {
            LoginTests.AddUser(name, "Secret#123");
            // The login uses the same password the user was just created with, and SenderIP is
            // passed on as the caller's address.
            var reply = Xml(RequestProcessor.ProcessUserAuthentication(
                Request("USER_AUTHENTICATE_REQUEST", $"<NAME>{name}</NAME><PWD>Secret#123</PWD>"), SenderIP));
            // The SESSIONID from the reply is looked up in the customer's LoginSessions. The tests
            // then hold the same session object the server uses for ACL checks.
            return CustomerMapper.Map[Customer].LoginSessions.GetById(reply.SelectSingleNode("/ULM/SESSIONID").InnerText.Trim());
        }

        // The options file a broker's OptionFileReader message stores for a licence server (PortHandler), through the
        // server's own mapping.
        private static int AddOptionFile(bool writable)
        {
            // A real stored server is created first so that ParentServer refers to a saved row.
            LicenseServer server = StoredUsage.AddServer(Unique("lm-opt-"), Unique("opthost"), 27000);
            // OverrideOnLicenseServer is the flag the permission save checks before writing ('1'
            // allows it, '0' refuses it). FileText holds a single EXCLUDE line.
            var file = new OptionFile
            {
                Vendor = "adskflex", Description = "options", FilePath = "/opt/flexlm/adskflex.opt", ParentServer = server,
                FileText = "EXCLUDE acad USER bob", OverrideOnLicenseServer = writable ? '1' : '0',
            };
            // The file is committed inside its own transaction, so the handlers, which open their
            // own sessions, can see the row.
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var tx = session.BeginTransaction())
            {
                session.Save(file);
                tx.Commit();
            }
            // The ID is assigned when the file is saved, and the tests use it as the OPTFILE id in
            // their requests.
            return file.ID;
        }
    }
}
