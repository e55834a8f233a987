/*
 * Handles client requests about projects, groups, users and option-file features, and each handler
 * returns an XML response string. Every handler reads its input from the parsed request in the
 * XmlAnalyzer. It builds repositories scoped to analyzer.CustomerName and turns the result into
 * success or error XML through XMLBuilder. Handlers that take a LoginSession and useACL check a
 * named permission with CheckPermissionAllowed before they change anything. The project update and
 * feature-details update open one NHibernate session and transaction of their own, so all of their
 * writes commit together. Several configuration responses go through Transform with their response
 * message type before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.VO;
using NHibernate;
using BravaTia.Server.Enums;
using SeltaNo.DbCore;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using SeltaNo.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Server.Utils;
using System.Configuration;
using BravaTia.Server.Logic;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Project Request Processors

        /// <summary>
        /// Returns the users of one project. When the request carries no project ID, it returns
        /// instead the users that belong to no project at all. A project ID that matches no stored
        /// project is logged and answered with an error message, not an empty list.
        /// </summary>
        internal static string ProcessGetProjectUsersRequest(XmlAnalyzer analyzer)
        {
            string respXml = "";
            ProjectUsersRequest request = analyzer.GetProjectUsersRequest();
            // ProjectID is nullable, and null is the signal for the "users with no project"
            // listing rather than an input error.
            if (request.ProjectID != null)
            {
                ProjectRepository projRepository = new ProjectRepository(analyzer.CustomerName);
                Project project = projRepository.GetById(request.ProjectID.Value);
                if (project != null)
                {
                    respXml = XMLBuilder.BuildUsersListMessage(project.Users);
                }
                else
                {
                    _logger.Error(string.Format("Project ID {0} does not exist", request.ProjectID));
                    respXml = XMLBuilder.BuildErrorMessage(string.Format("Project ID {0} does not exist", request.ProjectID));
                }
            }
            else //Get users with no project
            {
                UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                respXml = XMLBuilder.BuildUsersListMessage(userRepository.GetUsersWithNoProject());
            }
            return respXml;
        }

        /// <summary>
        /// The list does not depend on the request, and the analyzer, session and useACL parameters
        /// are not read.
        /// </summary>
        public static string ProcessGetPriorityTypeRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            return XMLBuilder.BuildPriorityTypeListMessage();
        }

        /// <summary>
        /// As with priority types, the response is built without reading any of the three
        /// parameters.
        /// </summary>
        public static string ProcessGetCreatedInRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            return XMLBuilder.BuildCreatedInListMessage();
        }

        internal static string ProcessGetProjectDetailsRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // The response starts as a generic error, so the early return for an unreadable ID
            // sends it back unchanged.
            string respXml = XMLBuilder.BuildErrorMessage("Failed to process project details. See log for more information");
            int projectID = analyzer.GetProjectID();

            // The analyzer reports -1 when it could not read a project ID from the request.
            if (projectID == -1)
            {
                _logger.Error("Could not get ProjectID");
                return respXml;
            }
            ProjectRepository projRepository = new ProjectRepository(analyzer.CustomerName);
            respXml = XMLBuilder.BuildProjectDetailsMessage(projRepository.GetById(projectID), analyzer.ReqHeader, analyzer.CustomerName);
            return respXml;
        }

        /// <summary>
        /// Deletes a batch of projects, but only when none of them has usages. If any has usages,
        /// nothing is deleted and the error names those projects. The response starts as success
        /// and is replaced only on a refusal, a failed delete, a missing permission or an
        /// exception.
        /// </summary>
        internal static string ProcessDeleteProjectsRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string respXml = XMLBuilder.BuildSuccessMessage();
            try
            {
                if (CheckPermissionAllowed("delete_project", session, useACL))
                {
                    List<int> projectIDs = analyzer.GetProjectsIDsToDeleteOrDisable();
                    ProjectRepository projRepository = new ProjectRepository(analyzer.CustomerName);
                    // The usage check runs over the whole ID list before any deletion, so a single
                    // project with usages blocks the entire batch.
                    ICollection<int> projectsWithUsages = projRepository.ProjectsWithUsages(projectIDs);
                    if (projectsWithUsages.Any())
                    {
                        var usageProjects = projRepository.GetByIds(projectsWithUsages);
                        string projectNamesWithUsages = string.Join(", ", usageProjects.Select(item => item.ProjectName));
                        // The plural in the cause follows the count of projects with usages, while
                        // the plural in "project(s)" follows the count of requested IDs. For
                        // example, IDs [3,4] where only project "Alpha" has usages give "Failed to
                        // delete projects. Cause: Project Alpha has usages."
                        string errorMessage = projectsWithUsages.Count == 1 ? "Project " + projectNamesWithUsages  +" has usages" : "Projects " + projectNamesWithUsages + " have usages";
                        respXml = XMLBuilder.BuildErrorMessage("Failed to delete project" + (projectIDs.Count > 1 ? "s" : "") + ". Cause: " + errorMessage + ".");
                    }
                    else if (!projRepository.DeleteProjects(projectIDs))
                    {
                        // This branch is reached when no project has usages but DeleteProjects
                        // returns false.
                        respXml = XMLBuilder.BuildErrorMessage("Failed to delete project" + (projectIDs.Count > 1 ? "s" : ""));
                    }
                }
                else
                {
                    _logger.Error(String.Format("User {0} does not have permissions to delete projects", session.SessionUser.UserName));
                    respXml = XMLBuilder.BuildErrorMessage("You do not have permissions to delete projects");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error deleting projects", ex);
                respXml = XMLBuilder.BuildErrorMessage("Error deleting projects");
            }
            return respXml;
        }



        #endregion

        #region Group Requests Processors

        /// <summary>
        /// Copies the requested changes onto the stored group, then saves only if three checks
        /// pass. The update is refused for a rename of an LDAP-sourced group, for a new name
        /// already used by another group, and for parent groups that would create a cycle. The
        /// isCycleTree flag serves as the refusal flag for all three cases, not only for cycles.
        /// </summary>
        public static string ProcessUpdateGroupRequest(XmlAnalyzer analyzer)
        {
            string respXml = "";
            bool isCycleTree = false;
            try
            {
                int groupId = analyzer.GetUpdateGroupID();
                GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                // Parent groups are loaded together with the group because the cycle check below
                // reads originGroup.ParentGroups after the request has been applied.
                Group originGroup = groupRepository.GetById(groupId, false, new List<MappingProxyType> { MappingProxyType.ParentGroups });

                if (originGroup != null)
                {
                    // The name is captured first because GetUpdateGroupRequest writes the
                    // requested values onto originGroup in place. Comparing against this copy is
                    // the only way to detect a rename.
                    string originGroupNameBeforeChange = originGroup.GroupName;
                    analyzer.GetUpdateGroupRequest(originGroup);
                    if (!originGroupNameBeforeChange.Equals(originGroup.GroupName))
                    {
                        if (originGroup.CreationSource == EntityCreationSource.LDAP)
                        {
                            _logger.Error(String.Format(String.Format("User requested to change group {0} to {1} but group originates from ldap. Change will be refused", originGroupNameBeforeChange, originGroup.GroupName)));
                            respXml = XMLBuilder.BuildErrorMessage("Group was created by ldap synchronization and can not be renamed");
                            isCycleTree = true;
                        }
                        else
                        {
                            Group groupNameConflict = groupRepository.GetByNameSource(originGroup.GroupName);

                            // A match with the same ID is the group itself, so keeping its current
                            // name is not a conflict.
                            if (groupNameConflict != null && groupNameConflict.ID != groupId)
                            {
                                _logger.Error("Group name " + groupNameConflict.GroupName + " already exists");
                                respXml = XMLBuilder.BuildErrorMessage("Group name " + groupNameConflict.GroupName + " already exists");
                                isCycleTree = true;
                            }
                        }
                    }
                    // Builds the set of the group and all its descendants, and OrEmpty turns a
                    // missing descendant list into an empty one. If any requested parent is in
                    // this set, the group would become its own ancestor. For example, group 5 with
                    // descendant 9 and requested parent 9 gives {9,5} ∩ {9} = {9}, so the update
                    // is refused.
                    List<int> groupChildren = groupRepository.GetGroupDescendantIDS(originGroup.ID.Value).OrEmpty().ToList();
                    groupChildren.Add(originGroup.ID.Value);
                    
                    // The cycle check runs even after a name error, and a cycle then replaces the
                    // name error text in the response.
                    if (groupChildren.Intersect(originGroup.ParentGroups.Select(pg => pg.ID.Value)).Any())
                    {
                        respXml = XMLBuilder.BuildErrorMessage("The update of parent and child groups creates a tree cycle and will be ignored.");
                        isCycleTree = true;
                    }

                    // Update is called only when none of the checks set the flag.
                    if (!isCycleTree)
                    {
                        groupRepository.Update(originGroup);
                        respXml = XMLBuilder.BuildSuccessMessage();
                    }
                }
                else
                {
                    _logger.Error(String.Format("Group id:{0} does not exist and will not be updated", groupId));
                    respXml = XMLBuilder.BuildErrorMessage("Group does not exist");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating group", ex);
                respXml = XMLBuilder.BuildErrorMessage("Error updating group");
            }
            return respXml;
        }

        #endregion

        #region Enabling / Disabling Projetcs

        /// <summary>
        /// Handles both enabling and disabling. The message type picks the permission name and the
        /// status character passed to the repository: '1' for EnableProjectRequest and '0' for
        /// DisableProjectRequest. Any other message type is answered with an error before the
        /// repository is touched.
        /// </summary>
        internal static string ProcessEnableOrDisableProjectRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string respXml = XMLBuilder.BuildSuccessMessage();
            char requestedStatus = '0';
            string logMsg;
            if (analyzer.TypeOfMessage == MessageTypes.EnableProjectRequest)
            {
                if (!CheckPermissionAllowed("enable_project", session, useACL))
                {
                    logMsg = string.Format("User {0} does not have permissions to enable projects", session.SessionUser.UserName);
                    _logger.Debug(logMsg);
                    // A permission failure is logged at Debug level, and the same text, which
                    // includes the user name, is returned to the client.
                    return XMLBuilder.BuildErrorMessage(logMsg);
                }
                requestedStatus = '1';
            }
            else if (analyzer.TypeOfMessage == MessageTypes.DisableProjectRequest)
            {
                if (!CheckPermissionAllowed("disable_project", session, useACL))
                {
                    logMsg = string.Format("User {0} does not have permissions to disable projects", session.SessionUser.UserName);
                    _logger.Debug(logMsg);
                    return XMLBuilder.BuildErrorMessage(logMsg);
                }
                requestedStatus = '0';
            }
            else
            {
                logMsg = string.Format("Unable to process request", analyzer.TypeOfMessage.ToString());
                _logger.Debug(logMsg);
                return XMLBuilder.BuildErrorMessage(logMsg);
            }
            
            try
            {
                // Uses the same ID-list parser as the delete handler. An exception from parsing or
                // from the repository call returns an error; otherwise the success response built
                // at the top is returned.
                List<int> projectIDs = analyzer.GetProjectsIDsToDeleteOrDisable();
                ProjectRepository projRepository = new ProjectRepository(analyzer.CustomerName);
                projRepository.EnableOrDisableProjects(projectIDs, requestedStatus);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to disable project/s - Error in RequestProcessor->ProcessDisableProjectRequest()", ex);
                return XMLBuilder.BuildErrorMessage("Failed to disable project/s. Look in the log file for more details.");
            }
            return respXml;
        }

        #endregion

        #region Projects Requests

        /// <summary>
        /// Updates a project's fields and its user and group membership inside one NHibernate
        /// transaction. The default-project assignments for users and groups commit together with
        /// the project or not at all. A null analyzer throws, and the edit_project permission is
        /// checked before the request is parsed.
        /// </summary>
        internal static string ProcessUpdateProjectRequest(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            if (analyzer == null) throw new ArgumentNullException("analyzer");

            if (!CheckPermissionAllowed("edit_project", loginSession, useACL))
            {
                _logger.ErrorFormatEx($"User {loginSession.SessionUser.UserName} does not have permissions to edit projects", null);
                return XMLBuilder.BuildErrorMessage("You do not have permissions to edit projects");
            }

            try
            {
                UpdateProjectRequest updateReq = analyzer.GetUpdateProjectRequest();
                if (updateReq.ID == null)
                {
                    return XMLBuilder.BuildErrorMessage("Project Id is not specified");
                }

                // The session is passed to each repository so their reads and writes take part in
                // this transaction. The early returns inside the using blocks exit without calling
                // Commit.
                using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    using (NHibernate.ITransaction transaction = session.BeginTransaction())
                    {
                        ProjectRepository prjRep = new ProjectRepository(analyzer.CustomerName, session);

                        Project project = prjRep.GetById(updateReq.ID.Value);
                        if (project == null)
                        {
                            return XMLBuilder.BuildErrorMessage(string.Format("Project with Id {0} is not found", updateReq.ID));
                        }

                        // Only a different project holding the requested name counts as a
                        // conflict, so saving a project under its current name passes.
                        Project conflictingProject = prjRep.GetByProjectName(updateReq.ProjectName);
                        if (conflictingProject != null && conflictingProject.ID != project.ID)
                        {
                            return XMLBuilder.BuildErrorMessage("Project name already exists");
                        }

                        // Each scalar field is replaced from the request as given, not merged with
                        // the stored values.
                        project.ProjectName = updateReq.ProjectName;
                        project.IsValid = updateReq.IsValid;
                        project.StartDate = updateReq.StartDate;
                        project.EndDate = updateReq.EndDate;
                        project.Priority = updateReq.Priority;
                        project.AllocatedTime = updateReq.AllocatedTime;
                        project.PercentDone = updateReq.PercentDone;

                        // Each user entry is a tuple where Item1 is the user ID and Item2 says
                        // whether this project becomes that user's default. A null or empty list
                        // clears the project's users.
                        if (!updateReq.Users.IsNullOrEmpty())
                        {
                            UserHeaderRepository uhRep = new UserHeaderRepository(analyzer.CustomerName, session);
                            project.Users = uhRep.GetByIds(updateReq.Users.Select(item => item.Item1));
                            var usersToSetDefProject = updateReq.Users.Where(item => item.Item2).Select(item =>item.Item1).ToList();
                            if (usersToSetDefProject.Any())
                            {
                                // This UserRepository is built without the session, but the
                                // session is handed to SetDefaultProject so the change joins the
                                // same transaction.
                                UserRepository uRep = new UserRepository(analyzer.CustomerName);
                                uRep.SetDefaultProject(usersToSetDefProject, project.ID.Value, session);
                            }
                        }
                        else
                        {
                            project.Users = null;
                        }

                        // Group entries have the same shape as user entries. For Groups
                        // [(4,true),(7,false)], both groups are assigned to the project, but only
                        // group 4 gets this project as DefaultProject. The users in group 4 also
                        // get it as their default through SetDefaultProjectForUserInGroups.
                        if (!updateReq.Groups.IsNullOrEmpty())
                        {
                            GroupRepository gRep = new GroupRepository(analyzer.CustomerName);
                            project.Groups = gRep.GetByIDs(updateReq.Groups.Select(item => item.Item1).ToList(), false, session);
                            var groupsWithDefproject = updateReq.Groups.Where(item => item.Item2).Select(item => item.Item1).ToList();
                            if (groupsWithDefproject.Any())
                            {
                                foreach (var group in project.Groups)
                                {
                                    if(groupsWithDefproject.Contains(group.ID.Value))
                                        group.DefaultProject = project;
                                }
                                UserRepository uRep = new UserRepository(analyzer.CustomerName);
                                uRep.SetDefaultProjectForUserInGroups(groupsWithDefproject, project.ID.Value, session);
                            }
                        }
                        else
                        {
                            project.Groups = null;
                        }

                        // Commit is reached only after every step above has succeeded, and an
                        // exception anywhere before it is caught below and reported as an error.
                        session.Update(project);
                        transaction.Commit();
                    }
                }
                return XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating project", ex);
                return XMLBuilder.BuildErrorMessage("Error updating project");
            }
        }

        #endregion

        #region Users Requests

        /// <summary>
        /// The repository decides from the request whether to enable or disable users, and
        /// request.Action only names the operation in the error text. The request is parsed outside
        /// the try block, so a parsing exception reaches the caller instead of being turned into
        /// error XML.
        /// </summary>
        public static string ProcessEnableOrDisableUsers(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string respXml = XMLBuilder.BuildSuccessMessage();
            UpdateMultipleUsersRequest request = analyzer.GetEnableOrDisableUsersRequest();
            UserRepository userRepository = new UserRepository(analyzer.CustomerName);
            try
            {
                userRepository.EnableOrDisableUsers(request);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed to {0} users", request.Action), ex);
                return XMLBuilder.BuildErrorMessage(string.Format("Failed to {0} users", request.Action));
            }
            return respXml;
        }

        public static string ProcessUpdateUsersPerProjectRequest(XmlAnalyzer analyzer)
        {
            string respXml = "";
            try
            {
                ProjectRepository projRepository = new ProjectRepository(analyzer.CustomerName);
                // The project ID and the user ID list come from separate analyzer calls, and
                // UpdateProjectUsers receives the whole list for that project.
                int projID = analyzer.GetUpdateUsersPerProjectID();
                List<int> userIDs = analyzer.GetUpdateUsersPerProjectIDs();
                projRepository.UpdateProjectUsers(projID, userIDs);
                respXml = XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating users per group", ex);
                respXml = XMLBuilder.BuildErrorMessage("Error updating users per group");
            }
            return respXml;
        }

        #endregion

        #region Group Requests Processes

        /// <summary>
        /// Deletes one group after three guards. An ID of -1 means the ID could not be read. ID 0
        /// is refused, and the error text names it the Users group. A group whose descendants
        /// include ID 0 is also refused. A false result from Delete is reported as usage data
        /// blocking the deletion.
        /// </summary>
        public static string ProcessDeleteGroup2(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string respXml = XMLBuilder.BuildSuccessMessage();
            try
            {
                if (CheckPermissionAllowed("delete_group", session, useACL))
                {

                    int uniqueID = analyzer.GetDeleteGroup2ID();
                    GroupRepository groupRepository = new GroupRepository(analyzer.CustomerName);
                    if (uniqueID != -1)
                    {
                        if (uniqueID != 0)
                        {
                            // Deleting an ancestor of group 0 is refused as well, as the error
                            // text below states.
                            if (!groupRepository.GetGroupDescendantIDS(uniqueID).Contains(0))
                            {
                                // The two boolean arguments to Delete are passed as fixed values,
                                // and only the boolean result is inspected.
                                if (!groupRepository.Delete(uniqueID, true, false))
                                {
                                    respXml = XMLBuilder.BuildErrorMessage("This group cannot be deleted due to registered usage data.");
                                }
                            }
                            else
                            {
                                respXml = XMLBuilder.BuildErrorMessage("Users group is descendant of the group you tried to delete and Users group is not permitted to delete");
                            }
                        }
                        else
                        {
                            respXml = XMLBuilder.BuildErrorMessage("Users group is not permitted to delete");
                        }
                    }
                    else
                    {
                        respXml = XMLBuilder.BuildErrorMessage("Failed to delete group");
                        _logger.Error("Failed to delete group because group id is -1");
                    }
                }
                else
                {
                    _logger.Error(String.Format("User {0} does not have permissions to delete groups", session.SessionUser.UserName));
                    respXml = XMLBuilder.BuildErrorMessage("You do not have permissions to delete groups");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete group", ex);
                respXml = XMLBuilder.BuildErrorMessage("Failed to delete group");
            }
            return respXml;
        }
        #endregion

        #region Configuration requests

        /// <summary>
        /// Returns the option file's full feature list along with the features that carry
        /// permissions. The permission features are kept only when they match an active license in
        /// the customer's cached feature statistics for the file's parent server and vendor. An
        /// unknown option file ID returns an error asking for an option file to be set.
        /// </summary>
        public static string ProcessGetFullFeaturesList(XmlAnalyzer analyzer)
        {

            string respXml;
            FullFeaturesListRequest request = analyzer.GetFullFeaturesListRequest();
            OptionFileRepository repository = new OptionFileRepository(analyzer.CustomerName);
            PermissionRepository permRepository = new PermissionRepository(analyzer.CustomerName);
            OptionFile optFile = repository.GetById(request.OptFileID, false);
            if (optFile != null)
            {
                IList<FeatureStatistics> activeLicenses = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetByLicenseServerAndVendor(optFile.ParentServer.ID, optFile.Vendor);
                // A feature matches a license entry when the feature names are equal. With no
                // keyword, the name alone is enough. With a keyword, the keyword name picks one
                // field to compare with KeywordValue: AdditionalKey, Version, VendorString or
                // HostIds. A keyword name outside these four never matches. For example, a feature
                // with the VERSION keyword and value 2.0 matches only entries with the same name
                // and Version 2.0.
                Func<OptionFileFeature, bool> IsActiveLicenseFound = (inc => activeLicenses.Any( l =>
                                                                              {
                                                                                  if (l.FeatureName == inc.FeatureName)
                                                                                  {
                                                                                      if (!inc.KeywordName.IsNullOrEmpty())
                                                                                      {
                                                                                          if (inc.KeywordName == OptionFileFeatureKeywordName.ASSET_INFO.Description() && inc.KeywordValue == l.AdditionalKey)
                                                                                              return true;
                                                                                          if (inc.KeywordName == OptionFileFeatureKeywordName.VERSION.Description() && inc.KeywordValue == l.Version)
                                                                                              return true;
                                                                                          if (inc.KeywordName == OptionFileFeatureKeywordName.VENDOR_STRING.Description() && inc.KeywordValue == l.VendorString)
                                                                                              return true;
                                                                                          if (inc.KeywordName == OptionFileFeatureKeywordName.HOSTID.Description() && inc.KeywordValue == l.HostIds)
                                                                                              return true;
                                                                                      }
                                                                                      else return true;
                                                                                  }
                                                                                  return false;
                                                                              }));

                IList<ProductResponse> features = repository.GetFullFeaturesList(request.OptFileID);
                IList<OptionFileFeature> permissionFeatures = permRepository.GetFeaturesWithPermissions(request.OptFileID);
                
                // Only the permission features are filtered, and the full features list goes to
                // the builder unfiltered.
                permissionFeatures = permissionFeatures.Where(pf => IsActiveLicenseFound(pf)).ToList();

                respXml = XMLBuilder.BuildFullFeaturesListMessage(features, permissionFeatures);
                // Only the success response is transformed, and the missing-file error is returned
                // as built.
                respXml = Transform(respXml, MessageTypes.GetFeaturesListResponse, analyzer);
            }
            else
            {
                respXml = XMLBuilder.BuildErrorMessage("No option file was set! Please set option file first.");
            }
            return respXml;
        }


        /// <summary>
        /// The analyzer reports parsing problems through request.Error instead of throwing, and any
        /// non-blank error ends the call with an error message. The response combines the
        /// permissions for this feature and option file with the list from the parameterless
        /// GetPerFeaturePermissions overload.
        /// </summary>
        public static string ProcessGetPerFeatureDataRequest(XmlAnalyzer analyzer)
        {
            PerFeatureDataRequest request = analyzer.GetPerFeatureDataRequest();
            if (!string.IsNullOrWhiteSpace(request.Error))
            {
                return XMLBuilder.BuildErrorMessage(string.Format("Failed to get feature data: {0}", request.Error));
            }

            PermissionRepository repository = new PermissionRepository(analyzer.CustomerName);
            IList<FeaturePermission> perFeaturePermissions = repository.GetPerFeaturePermissions(request.Feature, request.OptFileID);
            IList<Permission> permissions = repository.GetPerFeaturePermissions();

            return Transform(XMLBuilder.BuildPerFeatureDataMessage(request.Feature, perFeaturePermissions, permissions), MessageTypes.GetPerFeatureDataResponse, analyzer);
        }


        /// <summary>
        /// The caller's messageType is used both by the builder and by Transform. The entityType
        /// selects which kind of entity's permissions is read for the feature and option file.
        /// </summary>
        public static string ProcessGetPerEntityPermissionsDataRequest(XmlAnalyzer analyzer, MessageTypes messageType, OptionEntityType entityType)
        {
            PerEntityFeatureDataRequest request = analyzer.GetPerEntityPermissionsDataRequest();
            if (!string.IsNullOrWhiteSpace(request.Error))
            {
                return XMLBuilder.BuildErrorMessage(string.Format("Failed to get entity permissions data: {0}", request.Error));
            }

            PermissionRepository repository = new PermissionRepository(analyzer.CustomerName);
            IList<PerEntityPermissionsData> perEntityFptIds = repository.GetPermissionsForEntityType(entityType, request.Feature, request.OptFileID);
            repository.GetPerEntityPermissions();

            return Transform(XMLBuilder.BuildPerEntityDataMessage(request.Feature, perEntityFptIds, messageType), messageType,
                             analyzer);
        }


        /// <summary>
        /// Writes one feature's permission changes into an option file in a single transaction. The
        /// per-feature permissions are written first, then each of the five entity kinds, and
        /// finally the file is marked as modified. An option file whose OverrideOnLicenseServer is
        /// '0' is refused with a read-only message, and a missing option file is logged and
        /// reported as an error.
        /// </summary>
        public static string ProcessUpdateFeatureDetailsRequest(XmlAnalyzer analyzer)
        {
            string respXml;
            try
            {
                UpdateFeatureDetailsRequest request = analyzer.GetUpdateFeatureDetailsRequest();
                if (!string.IsNullOrWhiteSpace(request.Error))
                {
                    return XMLBuilder.BuildErrorMessage(string.Format("Failed to update feature details: {0}", request.Error));
                }

                OptionFileRepository repository = new OptionFileRepository(analyzer.CustomerName);
                OptRepository optRepository = new OptRepository(analyzer.CustomerName);
                OptionFile optFile = repository.GetById(request.OptFileID, false);
                if (optFile != null)
                {
                    // The returned message treats the value '0' as the configuration in which the
                    // options file is only read, so no changes are attempted.
                    if (optFile.OverrideOnLicenseServer == '0')
                    {
                        return XMLBuilder.BuildErrorMessage("BravaTia is configured to only read the Options file.\r\nPlease contact your system administrator.");
                    }

                    using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {
                        using (NHibernate.ITransaction transaction = session.BeginTransaction())
                        {
                            // All six updates share the session, so an exception in any of them
                            // skips Commit and is turned into an error response by the catch
                            // below.
                            UpdatePerFeaturePermissions(request, session, analyzer.CustomerName);
                            UpdatePerEntityPermissions(request.Feature, request.OldKeywordValue, request.OptFileID, request.PerUserPermissions, session, OptionEntityType.USER, optRepository);
                            UpdatePerEntityPermissions(request.Feature, request.OldKeywordValue, request.OptFileID, request.PerGroupPermissions, session, OptionEntityType.GROUP,  optRepository);
                            UpdatePerEntityPermissions(request.Feature, request.OldKeywordValue, request.OptFileID, request.PerHostPermissions, session, OptionEntityType.HOST,  optRepository);
                            UpdatePerEntityPermissions(request.Feature, request.OldKeywordValue, request.OptFileID, request.PerHostGroupPermissions, session, OptionEntityType.HOST_GROUP, optRepository);
                            UpdatePerEntityPermissions(request.Feature, request.OldKeywordValue, request.OptFileID, request.PerIPPermissions, session, OptionEntityType.INTERNET, optRepository);
                            // The modified flag is set to '1' and saved in the same transaction as
                            // the permission changes.
                            optFile.IsModified = '1';
                            repository.Update(optFile, session);

                            transaction.Commit();
                        }
                    }
                    respXml = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    respXml = XMLBuilder.BuildErrorMessage("Failed to update feature details");
                    _logger.ErrorFormat("Failed to update feature details because option file with id {0} is not found", request.OptFileID);
                }

                // Both the success message and the not-found error are transformed. The read-only
                // refusal and request-error returns above leave the method before this point and
                // skip Transform.
                respXml = Transform(respXml, MessageTypes.UpdateFeatureDetailsResponse, analyzer);
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating feature details ", ex);
                respXml = XMLBuilder.BuildErrorMessage("Failed to update feature details");
            }
            return respXml;
        }
        #endregion
    }
}
