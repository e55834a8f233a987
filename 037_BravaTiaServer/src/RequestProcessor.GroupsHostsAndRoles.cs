/*
 * Handles child-group listing and the changes to group, IP, host-group, option-file, project and
 * role membership. Each handler reads its inputs through the XmlAnalyzer, works through
 * repositories built for analyzer.CustomerName, and returns a reply string built by XMLBuilder.
 * Every handler that takes a LoginSession first calls CheckPermissionAllowed: with ACL off it
 * allows every resource, and with ACL on it asks ResourceManager whether the session user has
 * Allow on a named resource. Most handlers that take ID lists look up every ID before changing
 * anything, so one missing ID blocks the whole batch. Successful role links clear
 * ResourceManager._userPermissionCache, and group-membership changes end by calling
 * CheckIfUserGroupsWereChangedHaveRoles for the changed group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Server.Logic;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.Properties;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Groups

        /// <summary>
        /// This method reads the custom attributes from the request and returns child groups 
        /// </summary>
        /// <returns>xml with child groups</returns>
        public static string ProcessGetChildGroupsRequest(XmlAnalyzer analyzer)
        {
            // A null result sends the method to the error branch at the end. Otherwise ParentID
            // decides between a root expand and a child expand, and the sender type decides
            // whether the Everyone group is shown.
            ChildGroupsRequest childGroupsRequest = analyzer.GetChildGroupsRequest();

            string returnMessage;

            if (childGroupsRequest != null)
            {
                // Holds the Everyone group first, when it applies, and then the repository's
                // children, in the order the builder receives them.
                List<Group> visibleGroups = new List<Group>();

                // Only a request without a ParentID is a root expand, and only a root expand may
                // include the Everyone group.
                if (!childGroupsRequest.ParentID.HasValue)
                {
                    // We are in case of tree root expand
                    // First check if Everyone group is visible for us.
                    // All administrative roles and all projects can see Everyone group
                    if (childGroupsRequest.RequestSenderType == PermissibleEntityType.AdministrativeRole || 
                        childGroupsRequest.RequestSenderType == PermissibleEntityType.Role || 
                        childGroupsRequest.RequestSenderType == PermissibleEntityType.Project ||
                        childGroupsRequest.RequestSenderType == PermissibleEntityType.Group)
                    {
                        // Added before the repository results, so it is first in the root list. A
                        // sender of any PermissibleEntityType other than the four listed gets the
                        // root children without it.
                        visibleGroups.Add(GroupRepository.BravaTiaEveryoneGroup);
                    }
                }

                // From root first right get only its direct children
                var groupsRepository = new GroupRepository(analyzer.CustomerName);
                // The nullable ParentID is passed through unchanged, so root and child expands run
                // the same query. ShowDisabled comes from the request, and the last two flags are
                // fixed at true and false.
                var childsBySqlAndAcl = groupsRepository.GetGroupDirectDescendants(childGroupsRequest.ParentID, childGroupsRequest.ShowDisabled, true, false);
                // Remain only those that are visible for us
                if (childsBySqlAndAcl != null && childsBySqlAndAcl.Count > 0)
                {
                    // A null or empty result leaves the list unchanged. A root expand may then
                    // return only the Everyone group, and a child expand may return an empty list.
                    visibleGroups.AddRange(childsBySqlAndAcl);
                }

                // Build return groups xml
                returnMessage = XMLBuilder.BuildChildGroupsJson(visibleGroups, !childGroupsRequest.ParentID.HasValue);
            }
            else
            {
                // Something is wrong 
                returnMessage = XMLBuilder.BuildErrorMessage("Error retreiving child nodes");
            }
            // The child-group reply or the error message. This method has no try block, so
            // exceptions from the repository or the builder reach the caller.
            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and add users to group 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddUsersToGroup(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            // Starts as success. The denial and Everyone-group paths return early, and the catch
            // overwrites this value, so it is returned unchanged only when every step after the
            // permission check runs without throwing.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // With ACL off this check always passes. With ACL on, the session user needs Allow
                // on add_group_members.
                if (CheckPermissionAllowed("add_group_members", loginSession, useACL))
                {
                    var groupId = analyzer.GetGroupID();
                    // Everyone's membership is not editable here, so the request is refused before
                    // any user, group or session is loaded.
                    if (groupId == GroupRepository.BravaTiaEveryoneGroup.ID)
                    {
                        // We cannot add members to the Everyone group
                        _logger.Error("Cannot add users to this group.");
                        return XMLBuilder.BuildErrorMessage("Cannot add users to this group.");
                    }

                    List<int> usersID = analyzer.GetUsersID();
                    var userRepository = new UserRepository(analyzer.CustomerName);
                    var groupRepository = new GroupRepository(analyzer.CustomerName);
                    // Loaded through the group repository rather than through the session opened
                    // below. Its ID drives the duplicate check, and the instance is added to each
                    // user's Groups.
                    Group group = groupRepository.GetById(groupId);

                    // For rollback option use transaction. 
                    using (var s = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {
                        // The user updates and the option-file mark share this session and
                        // transaction. If an exception is thrown before Commit, the transaction is
                        // disposed uncommitted and the catch reports failure.
                        using (var txRollback = s.BeginTransaction())
                        {
                            // Proccess users in group
                            foreach (int userID in usersID)
                            {
                                // Each user is loaded through the shared session s, the same
                                // session the update and the commit use.
                                User user = userRepository.GetById(userID, true, s);
                                // Do not add user to given group if the user is already in it!
                                if (user.Groups.Where(g => g.ID == group.ID).Count() == 0)
                                {
                                    // The duplicate test above compares IDs rather than instances,
                                    // so a user who already has this group keeps a single entry
                                    // even though the group was loaded separately.
                                    user.Groups.Add(group);
                                }
                                // Some users could be without default group 
                                if (user.Groups.Count == 1)
                                {
                                    // A count of one here means this group is now the user's only
                                    // group. For example, a user with no groups before the request
                                    // gets it as the default group. A user whose only group was
                                    // already this one has it assigned as default again.
                                    user.DefaultGroup = group;
                                }
                                // Each user is updated within the transaction before the next user
                                // is loaded, with the same fixed flag values for every user.
                                user.Update(s, true, null, true);
                            }

                            // Mark License server option file to be regenerated
                            OptionFileRepository optionFileRepository = new OptionFileRepository(analyzer.CustomerName);
                            // The group's option file is marked for regeneration inside the same
                            // transaction, so the membership change and the mark commit together.
                            optionFileRepository.MakeGroupOptionFileDirty(groupId, s);
                            
                            // Commits only after every user and the option-file mark have been
                            // handled.
                            txRollback.Commit();
                            // Runs after the commit, so it works on the new membership. It
                            // receives a one-element list that holds the changed group.
                            CheckIfUserGroupsWereChangedHaveRoles(analyzer.CustomerName, new List<int>(){groupId});
                        }
                    }
                }
                else
                {
                    _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to add users to groups. Request is denied");
                    // A denial returns immediately with its own message and never reaches the
                    // catch.
                    return XMLBuilder.BuildErrorMessage("You do not have permissions to add users to groups.");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add users to group");
                _logger.Error("Failed to add users to group ", ex);
            }

            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and delete users from group 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessDeleteUsersFromGroup(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Remains success unless the permission check fails, the group is Everyone, or an
            // exception is caught.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // With ACL on, the session user needs Allow on remove_group_members. With ACL off
                // the check passes.
                if (CheckPermissionAllowed("remove_group_members", session, useACL))
                {
                    var groupId = analyzer.GetGroupID();
                    // The Everyone group is protected here in the same way as in the add path.
                    if (groupId == GroupRepository.BravaTiaEveryoneGroup.ID)
                    {
                        // We cannot delete members from the Everyone group
                        _logger.Error("Cannot delete users from this group.");
                        return XMLBuilder.BuildErrorMessage("Cannot delete users from this group.");
                    }
                    List<int> usersID = analyzer.GetUsersID();

                    var userRepository = new UserRepository(analyzer.CustomerName);
                    // The user IDs are not looked up here. The whole removal is a single
                    // repository call, and no session or transaction is opened in this method.
                    userRepository.RemoveUsersFromGroup(usersID, groupId);
                    // Runs after the removal, with a one-element list that holds the changed
                    // group, as in the add path.
                    CheckIfUserGroupsWereChangedHaveRoles(analyzer.CustomerName, new List<int>(){ groupId });
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to remove group members");
                    // The denial message is assigned rather than returned. Nothing else runs after
                    // this branch, so the caller gets the same result either way.
                    returnMessage = XMLBuilder.BuildErrorMessage("You do not have permissions to remove group members");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete users from group");
                _logger.Error("Failed to delete users from group ", ex);
            }

            return returnMessage;
        }

        #endregion

        #region IP

        /// <summary>
        /// This method reads the custom attributes from the request and add ip
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddIP(XmlAnalyzer analyzer)
        {
            // Every path below overwrites this value before it is returned.
            string returnMessage = "";
            try
            {
                string ip = analyzer.GetAddIpString();
                // Input made only of whitespace counts as empty and is rejected. A null string
                // would throw on Trim, and the catch would report it as a failed add.
                if (ip.Trim() != "")
                {
                    // The IP string is stored as received, without trimming. Trim is used only for
                    // the emptiness test.
                    OptInternet optInternet = new OptInternet(ip);

                    var optInternetRepository = new OptInternetRepository(analyzer.CustomerName);
                    optInternetRepository.Add(optInternet);
                    // The ID is read after Add, so the reply carries the value the entity holds
                    // once it has been added.
                    returnMessage = XMLBuilder.BuildAddIPMessage(optInternet.ID);
                }
                else
                {
                    _logger.Error("Failed to add IP - IP cannot be empty string");
                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add IP");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add IP", ex);
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add IP");
            }
            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and delete ips
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessDeleteIPs(XmlAnalyzer analyzer)
        {
            // Stays success unless an ID is missing, the delete returns false, or an exception is
            // caught.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // An empty list skips the existence loop and goes straight to DeleteIPsList.
                List<int> IPsToDelete = analyzer.DeleteIPsGetID();

                var optInternetRepository = new OptInternetRepository(analyzer.CustomerName);
                // Stays true only if every requested ID has a stored entry. Once it is false,
                // nothing is deleted.
                bool isAllIpsFound = true;

                //first check if all ips exist
                foreach (int ipId in IPsToDelete)
                {
                    // Every ID is checked before any delete. For example, a request for IDs 4 and
                    // 9 where 9 is missing deletes neither of them.
                    if (optInternetRepository.GetById(ipId) == null)
                    {
                        isAllIpsFound = false;
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete IPs");
                        _logger.Error("Failed to delete IPs because IP with id " + ipId + " does not exist");
                        // The loop stops at the first missing ID, so only that ID is logged.
                        break;
                    }
                }

                // The repository's boolean is the only failure signal from the delete. A false
                // result turns the success message into an error.
                if(isAllIpsFound)
                    if (!optInternetRepository.DeleteIPsList(IPsToDelete))
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete IPs");
                    }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete IPs");
                _logger.Error("Failed to delete IPs", ex);
            }

            return returnMessage;
        }

        #endregion

        #region Hosts


        /// <summary>
        /// This method reads the custom attributes from the request and add hosts to host group
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddHostsToHostGroup(XmlAnalyzer analyzer)
        {
            // Becomes an error if the group is missing, a host is missing, the add returns false,
            // or an exception is caught.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                int hostGroupID = analyzer.AddHostsToHostGroupGetHostGroupID();
                List<int> hostsIDs = analyzer.AddHostsToHostGroupGetHostsIDs();

                var computerGroupRepository = new ComputerGroupRepository(analyzer.CustomerName);
                var computerRepository = new ComputerRepository(analyzer.CustomerName);
                var groupRepository = new GroupRepository(analyzer.CustomerName);
                // ParentGroups is the only mapping proxy requested when the host group is loaded.
                IList<MappingProxyType> mappingProxies = new List<MappingProxyType>();
                mappingProxies.Add(MappingProxyType.ParentGroups);
                Group group = groupRepository.GetById(hostGroupID, false, mappingProxies);

                // Group can be null if security admin removed it during update cycle...
                if (group != null)
                {
                    // Stays true only if every host ID has a computer record.
                    bool isAllHostIDsFound = true;

                    //first check if all hosts exist
                    foreach (int hostID in hostsIDs)
                    {
                        // All hosts are checked before AddHostsToHostGroup runs, so one unknown
                        // host ID blocks the whole batch.
                        if (computerRepository.GetById(hostID) == null)
                        {
                            isAllHostIDsFound = false;
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
                            _logger.Error("Failed to add hosts to host group because host with id " + hostID + " not exist");
                            break;
                        }
                    }

                    // The links are written by the computer-group repository, not through the
                    // loaded group object.
                    if (isAllHostIDsFound)
                        if (!computerGroupRepository.AddHostsToHostGroup(hostGroupID, hostsIDs))
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
                        }

                    // Runs whenever the group exists, including when a host was missing or the add
                    // returned false.
                    groupRepository.Update(group);
                }
                else
                {
                    // Reached when the group lookup returns null. No host lookup or update happens
                    // in this case.
                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
                    _logger.Error("Failed to add hosts to host group because host group with id " + hostGroupID + " not exist");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add hosts to host group", ex);
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
            }

            return returnMessage;
        }


        /// <summary>
        /// This method reads the custom attributes from the request and delete hosts from host group
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessDeleteHostsFromHostGroup(XmlAnalyzer analyzer)
        {
            // Becomes an error if the group is missing, a host is missing, the delete returns
            // false, or an exception is caught.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                int hostGroupID = analyzer.DeleteHostsFromHostGroupGetHostGroupID();
                List<int> hostsIDs = analyzer.DeleteHostsFromHostGroupGetHostsIDs();

                var groupRepository = new GroupRepository(analyzer.CustomerName);
                var computerGroupRepository = new ComputerGroupRepository(analyzer.CustomerName);
                var computerRepository = new ComputerRepository(analyzer.CustomerName);
                IList<MappingProxyType> mappingProxies = new List<MappingProxyType>();
                mappingProxies.Add(MappingProxyType.ParentGroups);
                // The group is loaded the same way as in the add path, with only the ParentGroups
                // mapping proxy.
                Group group = groupRepository.GetById(hostGroupID, false, mappingProxies);

                // Group can be null if security admin removed it during update cycle...
                if (group != null)
                {
                    bool isAllHostIDsFound = true;

                    //first check if all hosts exist
                    foreach (int hostID in hostsIDs)
                    {
                        // Every host must exist before anything is removed. The first unknown ID
                        // stops the loop and blocks the whole batch.
                        if (computerRepository.GetById(hostID) == null)
                        {
                            isAllHostIDsFound = false;
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
                            _logger.Error("Failed to delete hosts from host group because host with id " + hostID + " not exist");
                            break;
                        }
                    }

                    // The links are removed by the computer-group repository, and its false result
                    // becomes an error reply.
                    if (isAllHostIDsFound)
                        if (!computerGroupRepository.DeleteHostsFromHostGroup(hostGroupID, hostsIDs))
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete hosts to host group");
                        }

                    // The group is updated whenever it was found, whether or not the removal ran
                    // or succeeded.
                    groupRepository.Update(group);
                }
                else
                {
                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
                    _logger.Error("Failed to delete hosts from host group because host group with id " + hostGroupID + " not exist");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete hosts from host group", ex);
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add hosts to host group");
            }

            return returnMessage;
        }


        #endregion

        #region Options File


        /// <summary>
        /// This method reads the custom attributes from the request and save option file back to server
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessWriteToServer(XmlAnalyzer analyzer)
        {
            // The success reply is built before anything is queued and only says that the request
            // was received.
            string returnMessage = XMLBuilder.BuildSuccessMessage(string.Format(Properties.Resources.request_received_msg, "Save Option File Back To Server "));

            try
            {
                int optionFileID = analyzer.WriteToServerGetOptFileID();
                var optionFileRepository = new OptionFileRepository(analyzer.CustomerName);
                // Loaded with the true flag. A null result goes to the error branch, and nothing
                // is queued.
                OptionFile optionFile = optionFileRepository.GetById(optionFileID, true);

                if (optionFile != null)
                {
                    // A value of '0' stops the request here: no command is queued, and neither
                    // LastModified nor IsModified changes. Any other value lets the save go ahead.
                    if (optionFile.OverrideOnLicenseServer == '0')
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("BravaTia is configured to only read the Options file.\r\nPlease contact your system administrator."); 
                    }
                    else
                    {
                        // Set before WriteOptionFile builds the command data, and stored by the
                        // Update at the end of this branch.
                        optionFile.LastModified = DateTime.UtcNow;
                        var optionFileHandler = new OptionFileHandler(analyzer.CustomerName, _logger);
                        // The command data is built once and reused for every host in the loop
                        // below.
                        string commandData = optionFileHandler.WriteOptionFile(optionFile);

                        // Send response to all hosts that are running the LM vendor daemon
                        foreach (var host in optionFile.ParentServer.LMHosts)
                        {

                            // Each host gets its own pair of commands, both stamped with the
                            // current UTC time and created with status NEW.
                            var writeOptionFileCommand = new BrokerLmCommands
                            {
                                RequestTime = DateTime.UtcNow,
                                ParentHost = host,
                                Command = BrokerCommands.save_option_file,
                                Vendor = optionFile.Vendor,
                                ExecutionResult = BrokerCommandExecutionStatus.NEW,
                            };
                            // Only the save command carries the file data. The reread command
                            // below carries none.
                            writeOptionFileCommand.CreateSingleCommandData(commandData);

							// Placed after the save command in the list handed to the broker
							// manager.
							var rereadCommand = new BrokerLmCommands
							{
							    RequestTime = DateTime.UtcNow,
							    ParentHost = host,
							    Command = BrokerCommands.reread,
							    Vendor = optionFile.Vendor,
							    ExecutionResult = BrokerCommandExecutionStatus.NEW,
							};

                            // The broker manager is found through the customer name. Each host's
                            // save and reread pair goes to it in a single call.
                            CustomerMapper.Map[analyzer.CustomerName].BrokersMgr.AddBrokerCommands(new List<BrokerLmCommands>
                            {
                                writeOptionFileCommand,
                                rereadCommand
                            });
                        }

                        // Cleared after the commands for all hosts have been queued. With no
                        // LMHosts the loop does not run, and the mark is still cleared and stored.
                        optionFile.IsModified = '0';
                        optionFileRepository.Update(optionFile);
                    }
                }
                else
                {
                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to write to server");
                    _logger.Error("Failed to write to server because optionFile with id " + optionFileID + " does not exist");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to write to server");
                _logger.Error("Failed to write to server", ex);
            }
            return returnMessage;
        }

        /// <summary>
        /// Does not read the analyzer and returns the agent-versions message built by XMLBuilder.
        /// </summary>
        public static string ProcessAgentVersionsRequest(XmlAnalyzer analyzer)
        {
            return XMLBuilder.BuildAgentVersionsMessage();
        }

        #endregion

        #region Projects


        /// <summary>
        /// This method reads the custom attributes from the request and delete users from project
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        internal static string ProcessDeleteUsersFromProject(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Becomes an error on denial, on a missing project or user, or on a caught exception.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // With ACL on, the session user needs Allow on remove_project_members.
                if (CheckPermissionAllowed("remove_project_members", session, useACL))
                {
                    int projectId = analyzer.GetProjectID();
                    List<int> usersIDs = analyzer.GetUsersIDs();

                    var projectRepository = new ProjectRepository(analyzer.CustomerName);
                    var userRepository = new UserRepository(analyzer.CustomerName);

                    // The project must exist before any user ID is checked.
                    if (projectRepository.GetById(projectId) != null)
                    {
                        bool isAllUsersExist = true;

                        foreach (int userId in usersIDs)
                        {
                            // Each user is looked up with both flags false. The first missing user
                            // stops the loop and blocks the whole removal.
                            if (userRepository.GetById(userId, false, false) == null)
                            {
                                isAllUsersExist = false;
                                _logger.Error("Failed to delete users from Project because user with id " + userId + " does not exist");
                                returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete users from Project");
                                break;
                            }
                        }
                        if (isAllUsersExist)
                        {
                            // Runs only when every user exists. Success is reported unless this
                            // call throws.
                            projectRepository.DeleteUsersFromProject(projectId, usersIDs);
                        }
                    }
                    else
                    {
                        _logger.Error("Failed to delete users from Project because project with id " + projectId + " does not exist");
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to delete users from Project");
                    }
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to remove users from projects");
                    returnMessage = XMLBuilder.BuildErrorMessage("You do not have permissions to remove users from projects");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("DeleteUsersFromProject Failed", ex);
                returnMessage = XMLBuilder.BuildErrorMessage("Delete users from project Failed!");
            }

            return returnMessage;
        }


        /// <summary>
        /// This method reads the custom attributes from the request and add users to project 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        internal static string ProcessAddUsersToProject(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Becomes an error on denial, on a missing project or user, or on a caught exception.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // With ACL on, the session user needs Allow on add_project_members.
                if (CheckPermissionAllowed("add_project_members", session, useACL))
                {
                    int projectId = analyzer.GetProjectID();
                    List<int> usersIDs = analyzer.GetUsersIDs();

                    var projectRepository = new ProjectRepository(analyzer.CustomerName);
                    var userRepository = new UserRepository(analyzer.CustomerName);

                    // The project must exist before any user ID is checked.
                    if (projectRepository.GetById(projectId) != null)
                    {
                        bool isAllUsersExist = true;
                        foreach (int userId in usersIDs)
                        {
                            // Uses the same lookup flags as the removal path. One unknown user
                            // blocks the whole add.
                            if (userRepository.GetById(userId, false, false) == null)
                            {
                                isAllUsersExist = false;
                                _logger.Error("Failed to add users to Project because user with id " + userId + " does not exist");
                                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add users to Project");
                                break;
                            }
                        }
                        if (isAllUsersExist)
                        {
                            // Runs only when every user exists. Success is reported unless this
                            // call throws.
                            projectRepository.AddUsersToProject(projectId, usersIDs);
                        }
                    }
                    else
                    {
                        _logger.Error("Failed to add users to Project because project with id " + projectId + " not exist");
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to add users to Project");
                    }
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to add users to projects");
                    returnMessage = XMLBuilder.BuildErrorMessage("You do not have permissions to add users to projects");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Add Users To Project Failed", ex);
                returnMessage = XMLBuilder.BuildErrorMessage("Add Users To Project Failed");
            }

            return returnMessage;
        }

        #endregion

        #region Admin Role Managment

        /// <summary>
        /// Handles the passed resource permission query to check if user's session has the resource allowed. 
        /// </summary>
        /// <param name="aclSession">Askng user's session object.</param>
        /// <param name="resourceName">The resource's name</param>
        /// <returns>True if the resource is allowed. False if denied.</returns>
        static private bool CheckPermissionAllowed(string resourceName, LoginSession aclSession, bool useACL)
        {
            // Defaults to deny. Only disabled ACL, or an ACL lookup that returns Allow, changes it
            // to true.
            bool returnValue = false;

            try
            {
                // Passes when ACL is off, or when ACL is on and both a session and a session user
                // are present. With ACL on, a null session or user is denied without any lookup.
                if ((useACL && aclSession != null && aclSession.SessionUser != null) || (!useACL))
                {
                    if (useACL)
                    {
                        // The ACL lookup uses a session opened with the name "none", not the
                        // customer name used by the handlers.
                        using (var f = SessionProducer.Instance.OpenSession("none"))
                        {
                            // The lookup runs inside this transaction, which is disposed when its
                            // using block ends.
                            using (ITransaction txRollback = f.BeginTransaction())
                            {
                                // Only ACLPermissionType.Allow grants the resource. Every other
                                // result is a denial.
                                returnValue = ResourceManager.ResourcePermitted(resourceName, Convert.ToInt32(aclSession.SessionUser.ID), f) == ACLPermissionType.Allow;
                            }
                        }
                    }
                    else
                    {
                        // With ACL off, every resource name is allowed, whatever session is passed
                        // in.
                        returnValue = true;
                    }
                }
                else
                {
                    _logger.Error("Cannot perform request because session ID or session user does not exist");
                    returnValue = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to check permission for resource: " + resourceName + " and User: " + aclSession.SessionUser.ID, ex);
                // Any exception raised while checking is treated as a denial.
                returnValue = false;
            }

            return returnValue;
        }


        /// <summary>
        /// This method reads the custom attributes from the request and add administrative role to database 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddRole(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Replaced by the added-role message or an error. The duplicate and denial paths
            // return directly.
            string returnMessage = "";

            // Created before the try block, so an exception from this constructor is not caught in
            // this method.
            var roleRepository = new RoleRepository(analyzer.CustomerName);

            try
            {
                if (CheckPermissionAllowed("add_role", session, useACL))
                {
                    // The name is lowercased before the lookup and before it is stored. For
                    // example, a request for "Admin" finds an existing "admin" and is refused as a
                    // duplicate.
                    string roleName = analyzer.GetACLRoleName().ToLower();
                    if (roleRepository.GetByName(roleName) == null)
                    {
                        string description = analyzer.GetACLRoleDescription();


                        // The third constructor argument is fixed at '1' for every role added
                        // here.
                        Role role = new Role(roleName, description, '1');

                        roleRepository.Add(role);
                        // The ID is read after Add and converted with Convert.ToInt32 for the
                        // reply.
                        returnMessage = XMLBuilder.BuildRoleAddedMessage(Convert.ToInt32(role.ID));
                    }
                    else
                    {
                        // A duplicate name returns its own error message without adding anything.
                        return XMLBuilder.BuildErrorMessage("The role with such name already exists.");
                    }
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to add Roles. Request is denied");
                    return XMLBuilder.BuildErrorMessage($"You do not have permissions to add Roles.");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("failed to add role to DB");
                _logger.Error("Failed to add role to DB ", ex);
            }

            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and add roles to users 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddRolesToUser(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Becomes an error on denial, on an invalid or missing ID, on a false repository
            // result, or on a caught exception.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // With ACL on, the session user needs Allow on add_role_user.
                // ProcessAddRoleToUsers checks the same resource.
                if (CheckPermissionAllowed("add_role_user", session, useACL))
                {
                    // We work only with administrative roles and manage users
                    var roleRepository = new RoleRepository(analyzer.CustomerName); 

                    List<int> rolesIDs = analyzer.GetACLRolesID();
                    // A value of -1 is rejected below before any lookup is made.
                    int aclUserId = analyzer.GetACLUserID();

                    // Cleared by any of the three failure paths below. While it is false, no link
                    // is written.
                    bool isAllIDsGood = true;

                    if (aclUserId != -1)
                    {
                        var userRepository = new UserRepository(analyzer.CustomerName);
                        // The user is checked first. Role IDs are checked only when the user
                        // exists.
                        if (userRepository.GetById(aclUserId, false, false) != null)
                        {
                            foreach (int roleId in rolesIDs)
                            {
                                // The first unknown role ID stops the loop and blocks all of the
                                // roles in the request.
                                if (roleRepository.GetById(roleId) == null)
                                {
                                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to user");
                                    _logger.Error("Failed to add roles to user because role with id " + roleId + " does not exist");
                                    isAllIDsGood = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to user");
                            _logger.Error("Failed to add roles to user because user with id " + aclUserId + " does not exist");
                            isAllIDsGood = false;
                        }
                    }
                    else
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to user");
                        _logger.Error("Failed to add roles to user because user id is -1");
                        isAllIDsGood = false;
                    }

                    if (isAllIDsGood)
                    {
                        List<int> userIDs = new List<int>();
                        userIDs.Add(aclUserId);
                        // The single user is placed in a one-element list, so the same
                        // many-to-many call serves this method and ProcessAddRoleToUsers.
                        if (!roleRepository.AddRolesAndUsers(userIDs, rolesIDs))
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to user");
                        }
                        else
                        {
                            // Cleared only after the links are added, so that cached permission
                            // results from before the change are not used again.
                            ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to associate users with roles");
                    returnMessage = XMLBuilder.BuildErrorMessage("You do not have permissions to associate users with roles");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("failed to add roles to user");
                _logger.Error("Failed to add roles to user ", ex);
            }

            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and adds role to users 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddRoleToUsers(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Becomes an error on denial, on an invalid or missing ID, on a false repository
            // result, or on a caught exception.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                if (CheckPermissionAllowed("add_role_user", session, useACL))
                {
                    // We work only with administrative roles and manage users only
                    var roleRepository = new RoleRepository(analyzer.CustomerName);

                    List<int> usersIDs = analyzer.GetACLUsersID();
                    // A value of -1 is rejected below before the role or any user is looked up.
                    int roleID = analyzer.GetACLRoleID();

                    bool isAllRoleUserIDsGood = true;

                    if (roleID != -1)
                    {
                        // The role must exist before any user is checked. An empty user list skips
                        // the loop and passes the check.
                        if (roleRepository.GetById(roleID) != null)
                        {
                            var userRepository = new UserRepository(analyzer.CustomerName);
                            foreach (int userID in usersIDs)
                            {
                                // The first unknown user stops the loop and blocks every link in
                                // the request.
                                if (userRepository.GetById(userID, false, false) == null)
                                {
                                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to users");
                                    _logger.Error("Failed to add role to users because user with id " + userID + " does not exist");
                                    isAllRoleUserIDsGood = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to users");
                            _logger.Error("Failed to add role to users because role with id " + roleID + "not exist");
                            isAllRoleUserIDsGood = false;
                        }
                    }
                    else
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to users");
                        _logger.Error("Failed to add role to users because role id is -1");
                        isAllRoleUserIDsGood = false;
                    }

                    // Every requested user is linked to the single role, which is placed in a
                    // one-element list.
                    if (isAllRoleUserIDsGood)
                    {
                        // Add role to users.
                        if (!roleRepository.AddRolesAndUsers(usersIDs, new List<int> { roleID }))
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to users");
                        }
                        else
                        {
                            // Cleared only after the links are added, the same as in
                            // ProcessAddRolesToUser.
                            ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to add users to roles");
                    returnMessage = XMLBuilder.BuildErrorMessage("You do not have permissions to add users to roles");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to users");
                _logger.Error("Failed to add role to users ", ex);
            }

            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and adds roles to parent role.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddRolesToParentRole(XmlAnalyzer analyzer)
        {
            // Becomes an error on an invalid or missing ID, on a false repository result, or on a
            // caught exception.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                int parentRoleId = analyzer.GetACLRoleParent();
                List<int> childrenRolesIDs = analyzer.GetACLChildrenRolesID();

                bool isAllIDsGood = true;

                var roleRepository = new RoleRepository(analyzer.CustomerName);
                // A parent ID of -1 is rejected before any role lookup is made.
                if (parentRoleId != -1)
                {
                    if (roleRepository.GetById(parentRoleId) != null)
                    {
                        foreach (int childRoleId in childrenRolesIDs)
                        {
                            // Each child role must exist. The first missing child stops the loop
                            // and blocks the whole request.
                            if (roleRepository.GetById(childRoleId) == null)
                            {
                                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to parent role");
                                _logger.Error("Failed to add roles to parent role because role with id " + childRoleId + "does not exist");
                                isAllIDsGood = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to parent role");
                        _logger.Error("Failed to add roles to parent role because parent role with id " + parentRoleId + "does not exist");
                        isAllIDsGood = false;
                    }
                }
                else
                {
                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to parent role");
                    _logger.Error("Failed to add roles to parent role because parent role id is -1");
                    isAllIDsGood = false;
                }

                if (isAllIDsGood)
                {
                    List<int> roldParentsID = new List<int>();
                    roldParentsID.Add(parentRoleId);

                    // The parents list holds the single parent ID, and the children come from the
                    // request. For example, parent 3 with children 6 and 8 links 3 to 6 and 3 to
                    // 8.
                    if (!roleRepository.AddRolesToRoles(roldParentsID, childrenRolesIDs)) // Add roles to parent role
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to parent role");
                    }
                    else
                    {
                        // Cleared after the links are added, so cached permissions that depend on
                        // role inheritance are worked out again.
                        ResourceManager._userPermissionCache.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add roles to parent role");
                _logger.Error("Failed to add roles to parent role ", ex);
            }
            return returnMessage;
        }

        /// <summary>
        /// This method reads the custom attributes from the request and adds role to parent roles 
        /// only if ACL permitted the operation.
        /// </summary>
        /// <returns>success message or error message</returns>
        public static string ProcessAddRoleToParentRoles(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // Becomes an error on denial, on an invalid or missing ID, on a false repository
            // result, or on a caught exception.
            string returnMessage = XMLBuilder.BuildSuccessMessage();

            try
            {
                // With ACL on, the session user needs Allow on add_parent_role.
                if (CheckPermissionAllowed("add_parent_role", session, useACL))
                {
                    // We work only with administrative roles and parent child only
                    int childRoleId = analyzer.GetACLChildRole();
                    // The parent IDs come from the request, and the single child role is read just
                    // above.
                    List<int> parentIDs = analyzer.GetACLParentsRoles();

                    bool isAllIDsGood = true;

                    var roleRepository = new RoleRepository(analyzer.CustomerName);
                    // A child ID of -1 is rejected before any role lookup is made.
                    if (childRoleId != -1)
                    {
                        if (roleRepository.GetById(childRoleId) != null)
                        {
                            foreach (int parentRoleId in parentIDs)
                            {
                                // Each parent role must exist. The first missing parent stops the
                                // loop and blocks every link.
                                if (roleRepository.GetById(parentRoleId) == null)
                                {
                                    returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to parents roles");
                                    _logger.Error("Failed to add role to parents roles because parent role with id " + parentRoleId + "does not exist");
                                    isAllIDsGood = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to parents roles");
                            _logger.Error("Failed to add role to parents roles because child role with id " + childRoleId + "does not exist");
                            isAllIDsGood = false;
                        }
                    }
                    else
                    {
                        returnMessage = XMLBuilder.BuildErrorMessage("failed to add role to parents roles");
                        _logger.Error("Failed to add role to parents roles because role id is -1");
                        isAllIDsGood = false;
                    }

                    if (isAllIDsGood)
                    {
                        List<int> roleId = new List<int>();
                        roleId.Add(childRoleId);

                        // The arguments are ordered parents first, then children. Here every
                        // requested parent gets the one child: for example, parents 2 and 5 with
                        // child 7 link 2 to 7 and 5 to 7.
                        if (!roleRepository.AddRolesToRoles(parentIDs, roleId)) // Add role to parent roles
                        {
                            returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to parents roles");
                        }
                        else
                        {
                            // Cleared after the links are added, so that permissions inherited
                            // through the new parents take effect.
                            ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
                else
                {
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to add roles to parents");
                    returnMessage = XMLBuilder.BuildErrorMessage("You do not have permissions to add Roles to Parents");
                }
            }
            catch (Exception ex)
            {
                returnMessage = XMLBuilder.BuildErrorMessage("Failed to add role to parents roles");
                _logger.Error("Failed to add role to parents roles ", ex);
            }
            return returnMessage;
        }
        #endregion
    }
}
