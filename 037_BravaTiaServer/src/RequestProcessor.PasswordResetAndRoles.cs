/*
 * Builds user records from import rows, reassembles uploaded import files sent in numbered chunks,
 * and handles requests to change or reset passwords and to edit access-control links between
 * resources, users and roles. Import rows become User objects whose group and project names are
 * matched against preloaded lists, and every name that has no match adds a validation message
 * instead of stopping the row. The password handlers read a SOAP request, look the user up, run
 * their checks in a fixed order and return either a response object or an error message. The ACL
 * handlers read an XML request, confirm that every referenced id exists, write through the
 * repositories and clear the shared user permission cache after a successful write. Exceptions
 * inside a handler are logged and turned into an error reply.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using log4net;
using NCrontab;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.Enums;
using BravaTia.Server.VO.ACL;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Entity = BravaTia.Server.VO.ACL.Entity;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {  

        /// <summary>
        /// Maps one import row, already split into columns, onto a new User and adds to the
        /// caller's list a message for each problem found. The row must have at least 15 columns
        /// (indexes 0 to 14) or the indexing throws. Column 0 is not read here, because the user
        /// name is passed in separately. Bad values do not abort the row, so the returned user can
        /// be only partly filled in, and the caller must check errorMessage to tell whether the row
        /// is usable.
        /// </summary>
        private static User CreateUser(int i, string userName, string[] lineParts, List<Services.DataContracts.ImportUsersValidationMessage> errorMessage, IList<Group> allGroups, IList<Project> allProjects)
        {
            // The row number i is passed to the User constructor and also stamped on every
            // validation message built for this row.
            var user = new User(i, userName);
            user.FirstName = lineParts[1];
            user.LastName = lineParts[2];
            user.Department = lineParts[3];
            user.DisplayName = lineParts[4];
            user.Title = lineParts[5];
            user.PhoneNumber = lineParts[6];
            user.Office = lineParts[7];
            user.Description = lineParts[8];
            user.Email = lineParts[9];
            bool isValid;
            // Column 10 must be text that bool.TryParse accepts, such as "True" or "false" in any
            // letter case. "True" gives '1' and "false" gives '0', while "yes" or an empty cell
            // fails the parse.
            if (bool.TryParse(lineParts[10], out isValid))
            {
                user.IsValid = isValid ? '1' : '0';
            }
            else
            {
                // '\0' marks a validity flag that could not be parsed, so it can be told apart
                // from an explicit '0'.
                user.IsValid = '\0';
                errorMessage.Add(new Services.DataContracts.ImportUsersValidationMessage { Row = i, AlertType = Services.DataContracts.AlertType.InvalidValue, AlertDesc = $"Row {i} has invalid value in one or more of the columns. For the list of valid values Use the export layout as a template.{Environment.NewLine}" });
            }
            // Group names are separated by '|' and empty pieces are dropped, so "Admins||Sales|"
            // becomes ["Admins", "Sales"] and an empty cell becomes no groups at all.
            var groupsNames = lineParts[11].Split('|').Where(v => !String.IsNullOrEmpty(v)).ToArray();
            errorMessage.AddRange(ParseGroups(allGroups, i, user, groupsNames));
            // A blank default-group cell falls back to the shared everyone group, while a
            // non-blank name must match an existing group exactly. Nothing checks that the default
            // group is also one of the groups listed in column 11.
            if (!String.IsNullOrWhiteSpace(lineParts[12]))
            {
                var defaultGroup = allGroups.Where(grp => grp.GroupName == lineParts[12]);
                if (defaultGroup.Any())
                {
                    user.DefaultGroup = defaultGroup.First();
                }
                else
                {
                    // When the default group name is unknown, DefaultGroup is left unset on the
                    // user and only a message is recorded.
                    errorMessage.Add(AddGroupErrorMessage(i, userName, lineParts[12]));
                }
            }
            else
            {
                // This fallback applies only to groups. A blank default-project cell below leaves
                // DefaultProject unset.
                user.DefaultGroup = BravaTia.Server.DAL.Repositories.GroupRepository.BravaTiaEveryoneGroup;
            }
            // Project names are split with the same '|' rule as group names.
            var projectNames = lineParts[13].Split('|').Where(v => !String.IsNullOrEmpty(v)).ToArray();
            errorMessage.AddRange(ParseProjects(allProjects, i, user, projectNames));
            if (!String.IsNullOrWhiteSpace(lineParts[14]))
            {
                // The first project whose name matches exactly (ordinal, case-sensitive string
                // equality) becomes the default.
                var defaultProject = allProjects.Where(pjoject => pjoject.ProjectName == lineParts[14]);
                if (defaultProject.Any())
                {
                    user.DefaultProject = defaultProject.First();
                }
                else
                {
                    errorMessage.Add(AddProjectErrorMessage(i, userName, lineParts[14]));
                }
            }
            // The user is returned even when messages were added for this row.
            return user;
        }
        /// <summary>
        /// Add the next part of file to file parts dictionary
        /// </summary>
        private static string AddNextFilePart(Services.DataContracts.ImportUsersRequest request)
        {
            string fileContent;
            // Chunks must arrive strictly in order. If PartsReceived is 2, only part 3 is
            // accepted, and the entry is then replaced with PartsReceived 3 and the longer data.
            // An entry for request.FileId must already exist in PartialFiles, because the indexer
            // is read before any check.
            if (PartialFiles[request.FileId].PartsReceived + 1 == request.FilePartNumber)
            {
                // FileBinary is joined as text, so the stored Data is the concatenation of every
                // chunk received so far, in order. The full text so far is returned to the caller.
                fileContent = PartialFiles[request.FileId].Data + request.FileBinary;
                PartialFiles[request.FileId] = new FilePart { Data = fileContent, PartsReceived = request.FilePartNumber };
            }
            else
            {
                // A repeated, skipped or early part is refused. For example, with PartsReceived 2
                // and part 5 sent, the message reads "expecting part 3, part 5 received", and the
                // stored entry is left unchanged.
                throw new Exception($"Unexpected file part expecting part {PartialFiles[request.FileId].PartsReceived + 1}, part {request.FilePartNumber} received");
            }
            return fileContent;
        }

        /// <summary>
        /// Resolves each group name against allGroups and replaces user.Groups with the groups that
        /// were found, so any groups the user held before are dropped. An empty name array gives
        /// the user an empty group list and no messages. Each unknown name yields its own message.
        /// A name listed twice adds that group twice.
        /// </summary>
        private static List<Services.DataContracts.ImportUsersValidationMessage> ParseGroups(IList<Group> allGroups, int i, User user, string[] groupNames)
        {
            IList<Group> groups = new List<Group>();
            List<Services.DataContracts.ImportUsersValidationMessage> errorMessage = new List<Services.DataContracts.ImportUsersValidationMessage>();
            foreach (var groupName in groupNames)
            {
                // Matching is exact string equality, so "sales" does not match a group named
                // "Sales". If several groups share a name, the first one in allGroups wins.
                var searchedGroup = allGroups.Where(obj => obj.GroupName == groupName);
                if (searchedGroup.Any())
                {
                    groups.Add(searchedGroup.First());
                }
                else
                {
                    errorMessage.Add(AddGroupErrorMessage(i, user.UserName, groupName));
                }
            }
            user.Groups = groups;
            return errorMessage;
        }

        /// <summary>
        /// Builds one UnknownGroup message tied to the row number. The text ends with a newline so
        /// that messages can be joined into a single block.
        /// </summary>
        private static Services.DataContracts.ImportUsersValidationMessage AddGroupErrorMessage(int i, string userName, string groupName)
        {
            var errorMessage = new Services.DataContracts.ImportUsersValidationMessage();
            errorMessage.Row = i;
            errorMessage.AlertType = Services.DataContracts.AlertType.UnknownGroup;
            errorMessage.AlertDesc = $"The user {userName} in row {i}  pointing a group {groupName} which does not exist.{Environment.NewLine}";
            return errorMessage;
        }

        /// <summary>
        /// Works the same way as ParseGroups, but for projects. It replaces user.Projects with the
        /// matched projects and returns one UnknownProject message for each name that has no match.
        /// </summary>
        private static List<Services.DataContracts.ImportUsersValidationMessage> ParseProjects(IList<Project> allProjects, int i, User user, string[] projectsNames)
        {
            IList<Project> projects = new List<Project>();
            List<Services.DataContracts.ImportUsersValidationMessage> errorMessage = new List<Services.DataContracts.ImportUsersValidationMessage>();

            foreach (var projectName in projectsNames)
            {
                var searchedProject = allProjects.Where(obj => obj.ProjectName == projectName);
                if (searchedProject.Any())
                {
                    projects.Add(searchedProject.First());
                }
                else
                {
                    errorMessage.Add(AddProjectErrorMessage(i, user.UserName, projectName));
                }
            }
            user.Projects = projects;
            return errorMessage;
        }

        private static Services.DataContracts.ImportUsersValidationMessage AddProjectErrorMessage(int i, string userName, string projectName)
        {
            var errorMessage = new Services.DataContracts.ImportUsersValidationMessage();
            errorMessage.Row = i;
            errorMessage.AlertType = Services.DataContracts.AlertType.UnknownProject;
            errorMessage.AlertDesc = $"the user {userName} in row {i}  pointing a project {projectName} which is not exist.{Environment.NewLine}";
            return errorMessage;
        }

        /// <summary>
        /// Changes a user's password after four checks in this order: the user exists, the old
        /// password matches, the new password passes the strength check, and the new password is
        /// acceptable and not found in the history. The first check that fails picks the error
        /// message. Any exception yields COMMON_ERROR.
        /// </summary>
        internal static object ProcessChangePassword(SoapAnalyzer analyzer, string senderIP)
        {
            object response;

            UserHeader user = null;
            try
            {
                Services.DataContracts.ChangePasswordRequest changePasswordRequest = analyzer.GetChangePasswordRequest();
                _logger.DebugFormatEx($"New change password request for user {changePasswordRequest.UserName}", null);
                // FindUser returns null when the name is unknown, which leads to the
                // USERNAME_NOT_EXIST branch at the end.
                user = FindUser(changePasswordRequest.UserName, analyzer, _logger);
                if (user != null)
                {
                    _logger.DebugFormatEx($"Found user requesting change password in DB: {user.UserName}", null);
                    // The stored password is compared with the encrypted, trimmed old password.
                    // The comparison can only succeed if Encrypt gives the same output every time
                    // for the same input. Leading and trailing spaces are ignored, so " Secret1! "
                    // and "Secret1!" are treated alike.
                    if (user.Password == cTripleDES.Encrypt(changePasswordRequest.OldPassword.Trim()))
                    {
                        // The rule itself lives in IsPasswordStrong. The text of the error message
                        // below describes it as a length of at least 8 plus lower case, upper
                        // case, a digit and a special character.
                        if (IsPasswordStrong(analyzer, changePasswordRequest))
                        {
                            // On an initial change, the new password may equal the old one.
                            // Otherwise it must differ after trimming. In both cases it must not
                            // appear in the user's password history. A new password that equals
                            // the old one falls into the same "used already" error as a reused
                            // one.
                            if ((changePasswordRequest.IsInitial || changePasswordRequest.NewPassword.Trim() != changePasswordRequest.OldPassword.Trim()) &&
                             !IsPasswordUsed(analyzer, user.ID.Value, cTripleDES.Encrypt(changePasswordRequest.NewPassword.Trim())))
                            {
                                string sessionID = changePasswordRequest.BaseInfo.SessionData.SessionID;
                                if (!changePasswordRequest.IsInitial)
                                {
                                    // Runs while user still holds the current password, because
                                    // user.Password is only overwritten further down. Calling it
                                    // after that assignment would record the new password as
                                    // history.
                                    AddOldPasswordToHistory(analyzer, user);
                                    // A regular change keeps the caller's existing session and
                                    // answers with its session id.
                                    response = new Services.DataContracts.UserAuthenticationResponse { UserID = user.ID.Value, SessionID = analyzer.GetSession(_logger).SessionID };
                                }
                                else
                                {
                                    // An initial change goes through GenerateSessionResponse,
                                    // which builds the session response for this user instead of
                                    // reusing the current session.
                                    response = GenerateSessionResponse(analyzer, senderIP, user);
                                }
                                UserRepository userRepository;
                                // The full user is reloaded from the repository before it is
                                // saved, so the update writes a complete record rather than the
                                // lighter UserHeader.
                                User fromDB = (userRepository = new UserRepository(analyzer.CustomerName)).GetById(user.ID.Value, true, true);
                                // The header and the reloaded record both get the new encrypted
                                // password, so the in-memory user matches what is saved.
                                fromDB.Password = user.Password = cTripleDES.Encrypt(changePasswordRequest.NewPassword.Trim());
                                // Clearing the must-change flag and stamping the time in UTC
                                // completes the change. The response was built above, but if
                                // Update throws, the catch below replaces it with COMMON_ERROR.
                                fromDB.MustChangePWD = '0';
                                fromDB.LastPwdUpdate = DateTime.UtcNow;
                                userRepository.Update(fromDB);
                                _logger.DebugFormatEx($"User {user.UserName} changed password successfully", null);
                            }
                            else
                            {
                                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.FAILED_TO_CHANGE_PASSWORD, "Password has been used already. Choose another one", null);
                                _logger.DebugFormatEx($"User {user.UserName} failed to change password, new password already used", null);
                            }
                        }
                        else
                        {
                            response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.FAILED_TO_CHANGE_PASSWORD, "Password length must be at least 8 characters" + Environment.NewLine + "contains a lower & upper case, special character & numbers.", null);
                            _logger.DebugFormatEx($"User {user.UserName} failed to change password, new password was weak", null);
                        }
                    }
                    else
                    {
                        response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.FAILED_TO_CHANGE_PASSWORD, "Wrong password", null);
                        _logger.DebugFormatEx($"User {user.UserName} try to change password, with wrong old password", null);
                    }
                }
                else
                {
                    _logger.DebugFormatEx($"User requesting to change password not found in DB: {changePasswordRequest.UserName}", null);
                    response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.USERNAME_NOT_EXIST, "Wrong user", null);
                }
            }
            catch (Exception ex)
            {
                // Covers failures from parsing the request, the repository calls and encryption
                // alike.
                _logger.Error("Error changing password", ex);
                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.COMMON_ERROR, "Error changing password", null);
            }
            return response;

        }

        /// <summary>
        /// Sends a temporary password to a user by email. The checks run in this order: the user
        /// exists, the user is not blocked (skipped when an admin resets), an email address is
        /// present, and the email send succeeds. A blocked user therefore gets the block error even
        /// if no email is on file. Exceptions yield FAILED_TO_RESET_PASSWORD.
        /// </summary>
        internal static object ProcessResetPassword(SoapAnalyzer analyzer, string senderIP)
        {
            object response;

            UserHeader user = null;
            try
            {
                Services.DataContracts.ResetPasswordRequest resetPasswordRequest = analyzer.GetResetPasswordRequest();
                _logger.DebugFormatEx($"New reset password request for user {resetPasswordRequest.UserName}", null);
                user = FindUser(resetPasswordRequest.UserName, analyzer, _logger);
                if (user != null)
                {
                    _logger.DebugFormatEx($"Found user requesting to reset password in DB: {user.UserName}", null);
                    MessageErrorCodes? errCode;
                    // When an admin resets the password, the blocked check is skipped entirely.
                    // errCode.Value relies on IsUserBlocked setting the code whenever it returns
                    // true.
                    if (!resetPasswordRequest.IsResetByAdmin && IsUserBlocked(user, out errCode))
                    {
                        response = GenerateUserAuthenticationErrorResponse(analyzer, user, errCode.Value);
                        _logger.DebugFormatEx($"{errCode.Value.ToString()} {user.UserName}: Try to reset password", null);
                    }
                    else if (string.IsNullOrWhiteSpace(user.Email))
                    {
                        // With no email address, the user gets EMPTY_EMAIL and an alert is
                        // recorded for the admins. An email to "Admin" is sent only when the
                        // email_security_alerts setting is true, and that setting is off when it
                        // is missing.
                        response = GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.EMPTY_EMAIL);
                        AddUserMissingEmailAlert(user.UserName, analyzer.CustomerName);
                        if (GetConfigService(analyzer).GetBool("email_security_alerts", false))
                        {
                            SendEmail(analyzer, string.Format(BravaTia.Server.Resources.SecurityEmailStrings.MissingEmailSubject, user.UserName), string.Format(BravaTia.Server.Resources.SecurityEmailStrings.MissingEmailBody, "Admin", user.UserName), null);
                        }
                        _logger.DebugFormatEx($"User {user.UserName} missing email for reset password", null);
                    }
                    else if (SendTempPassword(analyzer, user.ID.Value, resetPasswordRequest.MessageType, resetPasswordRequest.IsResetByAdmin).LastSentFailed())
                    {
                        // SendTempPassword is called inside the condition, so the attempt to send
                        // has already been made here. This branch is reached when that attempt
                        // reports that the last send failed.
                        response = CreateEmailNotConfiguredErrorMessage(analyzer, user, false);
                    }
                    else
                    {
                        // Success is reported only after the send did not fail. The user header is
                        // passed to the response builder together with the message shown to the
                        // user.
                        response = ResponseBuilder.BuildResetPasswordMessage(analyzer, user, "A temporary password was sent, please check your email");
                        _logger.DebugFormatEx($"User {user.UserName}: Try to reset password", null);
                    }
                }
                else
                {
                    _logger.DebugFormatEx($"User requesting to reset password not found in DB: {resetPasswordRequest.UserName}", null);
                    response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.USERNAME_NOT_EXIST, "Wrong user", null);
                }
            }
            catch (Exception ex)
            {
                // All exceptions are logged with details, and the caller gets only a generic
                // reset-failure message.
                _logger.Error("Error reseting password", ex);
                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.FAILED_TO_RESET_PASSWORD, "Error reseting password", null);
            }
            return response;

        }

        /**
         * This function add Resource to Users\Roles
         */
        public static string ProcessAddResourceToEntities(XmlAnalyzer analyzer)
        {
            // Links one resource to a list of users or roles. The reply starts as success and is
            // replaced by an error at the first failed check. The resource must exist first. Each
            // entity is then checked, and the loop stops at the first missing one, so only that id
            // is logged. The write runs only when every check passed.
            string response = XMLBuilder.BuildSuccessMessage();
            //Try add resource to entities 
            try
            {
                int resourceId = analyzer.GetResourceID();
                List<EntityToResource> entities = analyzer.GetEntities();

                // Checking the resource before the entities means a missing resource is reported
                // even when the entity ids are also wrong.
                DAL.ACL.Repositories.ResourceRepository resourceRepository = new DAL.ACL.Repositories.ResourceRepository(analyzer.CustomerName);

                //Check if resource user exist in db
                if (resourceRepository.GetById(resourceId) != null)
                {
                    // Stays true only if every entity was found. It is the only thing that gates
                    // the write.
                    bool validate = true;

                    DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                    //Check is all entities(users\roles) exist
                    foreach (var entitie in entities)
                    {
                        // Any type other than USER is looked up as a role, so an unexpected type
                        // value is checked against the role table.
                        if (entitie.Type == (int)ACLEntityType.USER)
                        {
                            // A new user repository is built for each user-type entity in the
                            // list.
                            BravaTia.Server.DAL.Repositories.UserRepository userRepository = new BravaTia.Server.DAL.Repositories.UserRepository(analyzer.CustomerName);
                            //Check if user exsit in db
                            if (userRepository.GetById(entitie.ID) == null)
                            {
                                validate = false;
                                response = XMLBuilder.BuildErrorMessage("Failed Add Resource To Entities");
                                _logger.Error("Failed to add Resource To Entities because use Login with id " + entitie.ID.ToString().Trim() + " does not exist");
                                // Leaves the loop at the first missing entity. Later ids are not
                                // checked or logged.
                                break;
                            }
                        }
                        //the entitie is Role
                        else
                        {
                            //Check if Role exsit in db
                            if (roleRepository.GetById(entitie.ID) == null)
                            {
                                validate = false;
                                response = XMLBuilder.BuildErrorMessage("Failed to add Resource To Entities");
                                _logger.Error("Failed to add Resource To Entities because Role with id " + entitie.ID.ToString().Trim() + " does not exist");
                                break;
                            }
                        }
                    }
                    //The resourc exsit and all the entities exist
                    if (validate)
                    {
                        //Try add resource To Entities
                        if (!resourceRepository.AddResourceToEntities(resourceId, entities))
                        {
                            // The repository reports failure through its return value, and that is
                            // turned into an error reply here.
                            response = XMLBuilder.BuildErrorMessage("Failed to add Resource To Entities");
                            _logger.Error("Failed to add Resource To Entities");
                        }
                        else
                        {
                            // The whole permission cache is cleared, not only the entries for
                            // these entities, so no permission cached before the change survives
                            // it. This runs only after a successful write.
                            DAL.ACL.Domain.ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
                //The resource not exist in DB
                else
                {
                    response = XMLBuilder.BuildErrorMessage("Failed to add Resource To Entities");
                    _logger.Error("Failed to add Resource To Entities because resource with id " + resourceId + " not exist");
                }
            }
            //error add entities
            catch (Exception e)
            {
                _logger.Error("Failed to add Resource To Entities", e);
                response = XMLBuilder.BuildErrorMessage("Failed to add Resource To Entities");
            }
            return response;
        }
        /**
         * This function add Resources to User\Roles
         */
        public static string ProcessAddResourcesToEntity(XmlAnalyzer analyzer)
        {
            // Links a list of resources to one user or role, the reverse direction of the method
            // above. The entity is checked first, then each resource, stopping at the first
            // missing one. The write runs only if everything exists.
            string response = XMLBuilder.BuildSuccessMessage();
            //Try add resource to entities 
            try
            {
                Entity entity = analyzer.GetEntity();
                List<ResourceToEntity> resourcesList = analyzer.GetResources();

                //check if entity exist
                if (entity != null)
                {
                    bool validate = true;
                    //Check if entity(user) exist in db
                    if (entity.Type == (int)ACLEntityType.USER)
                    {
                        // For a user-type entity, existence is checked in the user table. Every
                        // other type falls to the role table, just as in the method above.
                        BravaTia.Server.DAL.Repositories.UserRepository userRepository = new BravaTia.Server.DAL.Repositories.UserRepository(analyzer.CustomerName);
                        if (userRepository.GetById(entity.ID) == null)
                        {
                            validate = false;
                            response = XMLBuilder.BuildErrorMessage("Failed To Add Resources To Entity");
                            _logger.Error("Failed To Add Resources To Entity because user with id " + entity.ID.ToString().Trim() + " does not exist");
                        }
                    }
                    //the entity is Role
                    else
                    {
                        DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                        //Check if Role exist in db
                        if (roleRepository.GetById(entity.ID) == null)
                        {
                            validate = false;
                            response = XMLBuilder.BuildErrorMessage("Failed To Add Resources To Entity");
                            _logger.Error("Failed To Add Resources To Entity because role with id " + entity.ID.ToString().Trim() + " does not exist");
                        }
                    }
                    if (validate)
                    {
                        // The resource repository is created only after the entity check has
                        // passed. It is used both for the existence checks and for the write.
                        DAL.ACL.Repositories.ResourceRepository resourceRepository = new DAL.ACL.Repositories.ResourceRepository(analyzer.CustomerName);
                        //check that all resources exist

                        foreach (var resource in resourcesList)
                        {
                            // Resources are checked in list order, and the first missing id
                            // decides the error and the log line.
                            if (resourceRepository.GetById(resource.ID) == null)
                            {
                                validate = false;
                                response = XMLBuilder.BuildErrorMessage("Failed To Add Resources To Entity");
                                _logger.Error("Failed To Add Resources To Entity because resource with id " + resource.ID.ToString().Trim()
                                    + " not exist");
                                // Stops at the first missing resource, so the write below is
                                // skipped.
                                break;
                            }
                        }
                        if (validate)
                        {
                            //Try add resource To Entities
                            if (!resourceRepository.AddResourcesToEntity(entity, resourcesList))
                            {
                                response = XMLBuilder.BuildErrorMessage("Failed To Add Resources To Entity");
                                _logger.Error("Failed Add Resources To Entity");
                            }
                            else
                            {
                                // Clears the shared permission cache only after the repository
                                // reports success.
                                DAL.ACL.Domain.ResourceManager._userPermissionCache.Clear();
                            }
                        }
                    }
                }
            }
            //error add entities
            catch (Exception e)
            {
                _logger.Error("Failed Add Resources To Entity", e);
                response = XMLBuilder.BuildErrorMessage("Failed Add Resources To Entity");
            }
            return response;
        }

        /**
         This function return list of user roles
         */
        public static string ProcessGetUserRoles(XmlAnalyzer analyzer)
        {
            // Returns an XML list of the roles assigned to a user id. The reply starts empty, and
            // every path replaces it with either the role list or an error message.
            string response = "";
            try
            {
                // A user that does not exist gets an error rather than an empty role list.
                int userId = analyzer.GetUserRolesID();
                //check if user exist in DB
                BravaTia.Server.DAL.Repositories.UserRepository userRepository = new BravaTia.Server.DAL.Repositories.UserRepository(analyzer.CustomerName);
                if (userRepository.GetById(userId) != null)
                {
                    // The role repository is created only once the user is known to exist.
                    DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                    //get user roles
                    response = XMLBuilder.BuildUserRolesMessage(roleRepository.GetUserRoles(userId));
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("failed To Get User Roles");
                    _logger.Error("failed to get user roles because user with id " + userId + " does not exist");
                }
            }
            catch (Exception e)
            {
                _logger.Error("failed to get user roles", e);
                response = XMLBuilder.BuildErrorMessage("failed to get user roles");
            }
            return response;
        }

        /**
         This function return list of role parent
         */
        public static string ProcessGetRoleParents(XmlAnalyzer analyzer)
        {
            // Returns an XML list of a role's parent roles. A missing role id gets an error, and
            // any exception gets the same error text.
            string response = "";
            try
            {
                int roleId = analyzer.GetRoleID();
                DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                //check if role exist in DB
                if (roleRepository.GetById(roleId) != null)
                {
                    // GetRoleParents is called only for a role that exists. Its result goes
                    // straight to the XML builder.
                    response = XMLBuilder.BuildRoleParentsMessage(roleRepository.GetRoleParents(roleId));
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("failed to get role parents");
                    _logger.Error("failed to get role parents because role with id "
                     + roleId.ToString().Trim() + " not exist");
                }
            }
            catch (Exception e)
            {
                _logger.Error("failed to get role parents", e);
                response = XMLBuilder.BuildErrorMessage("failed to get role parents");
            }
            return response;
        }

        /// <summary>
        /// Sets the full list of resources linked to one user or role through
        /// UpdateRecordEntitiesToResources. Unlike the add methods, this checks every resource
        /// without stopping, rejects entity types other than USER and ROLE, and treats a null
        /// entity from the analyzer as an error.
        /// </summary>
        public static string ProcessUpdateEntityToResources(XmlAnalyzer analyzer)
        {
            string response = XMLBuilder.BuildSuccessMessage();
            try
            {
                // The entity and the resource list come from request parsers that are separate
                // from the add methods.
                Entity entity = analyzer.GetEntityUpdateToResource();
                List<ResourceToEntity> resources = analyzer.GetResourcesIDList();
                //check if analyzer analysis requist successfully
                if (entity != null)
                {
                    DAL.ACL.Repositories.ResourceRepository resourceRepository = new DAL.ACL.Repositories.ResourceRepository(analyzer.CustomerName);
                    // Any missing resource sets this to false. The entity itself is checked only
                    // after all resources pass.
                    bool validate = true;

                    //check if all resources exist
                    foreach (ResourceToEntity resource in resources)
                    {
                        // There is no break here, so every missing resource is logged. The error
                        // reply is rebuilt each time with the same text.
                        if (resourceRepository.GetById(resource.ID) == null)
                        {
                            validate = false;
                            response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                            _logger.Error("Update Entity To Resources failed because Resource with id " + resource.ToString()
                                + " does not exist");
                        }
                    }
                    if (validate)
                    {
                        //check if the entity type is user
                        if (entity.Type == (int)ACLEntityType.USER)
                        {
                            // The user's existence is checked only after the resource list has
                            // passed validation.
                            BravaTia.Server.DAL.Repositories.UserRepository userRepository = new BravaTia.Server.DAL.Repositories.UserRepository(analyzer.CustomerName);
                            //Check if User(user) exist in DB
                            if (userRepository.GetById(entity.ID) != null)
                            {
                                // entity.Type is passed on together with the id, so the same
                                // repository call serves both users and roles.
                                if (!resourceRepository.UpdateRecordEntitiesToResources(entity.ID, entity.Type, resources))
                                {
                                    response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                                    _logger.Error("failed to Add recordes to table acl_entities_to_resources");
                                }
                                else
                                {
                                    DAL.ACL.Domain.ResourceManager._userPermissionCache.Clear();
                                }
                            }
                            else
                            {
                                response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                                _logger.Error("Update Entity To Resources failed because login with id "
                                    + entity.ID.ToString() + " does not exist");
                            }
                        }
                        //check if the entity type is Role
                        else if (entity.Type == (int)ACLEntityType.ROLE)
                        {
                            // The role branch mirrors the user branch: an existence check, then
                            // the same update call and a cache clear on success.
                            DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                            //Check if Role(group) exist in db
                            if (roleRepository.GetById(entity.ID) != null)
                            {
                                if (!resourceRepository.UpdateRecordEntitiesToResources(entity.ID, entity.Type, resources))
                                {
                                    response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                                    _logger.Error("failed to Add recordes to table acl_entities_to_resources");
                                }
                                else
                                {
                                    DAL.ACL.Domain.ResourceManager._userPermissionCache.Clear();
                                }
                            }
                            else
                            {
                                response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                                _logger.Error("Update Entity To Resources failed because role with id "
                                    + entity.ID.ToString() + " does not exist");
                            }
                        }
                        //the entity type is invalid
                        else
                        {
                            // Types other than USER and ROLE are rejected here, instead of being
                            // treated as roles as the add methods do.
                            response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                            _logger.Error("failed to update entity to resources because entity type is not user or role (0 or 1)");

                        }
                    }
                }
                else
                {
                    // The analyzer returns null when it could not read an entity from the request.
                    response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
                    _logger.Error("failed to update entity to resources because analyzer return null entity");
                }
            }
            catch (Exception e)
            {
                _logger.Error("Update failed", e);
                response = XMLBuilder.BuildErrorMessage("Update Entity To Resources failed");
            }
            return response;
        }

        /// <summary>
        /// Sets the parent roles of one role. The role must exist, and every parent id is checked
        /// without stopping, so each missing one is logged. The update runs only if all of them
        /// exist, and a successful update clears the permission cache.
        /// </summary>
        public static string ProcessUpdateRoleToRoles(XmlAnalyzer analyzer)
        {
            string response = XMLBuilder.BuildSuccessMessage();
            try
            {
                int roleId = analyzer.GetUpdateRolesToRolesRoleID();
                List<int> rolesId = analyzer.GetUpdateRolesToRolesListID();

                // A single role repository serves the existence checks for the role and its
                // parents as well as the update.
                DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                //chack if Role exist in DB
                if (roleRepository.GetById(roleId) != null)
                {
                    bool validate = true;
                    //Check if parents id exist in DB
                    foreach (int parent in rolesId)
                    {
                        // Each id in the list is checked as a role. There is no check against a
                        // role being listed as its own parent.
                        if (roleRepository.GetById(parent) == null)
                        {
                            _logger.Error("Update role to roles failed because role parent with id " + parent.ToString()
                                + " not exist");
                            response = XMLBuilder.BuildErrorMessage("Update failed");
                            validate = false;
                        }
                    }
                    if (validate)
                    {
                        // The repository returns false on failure, which becomes the generic
                        // "Update failed" reply.
                        if (!roleRepository.UpdateRecordsRolesToRoles(roleId, rolesId))
                        {
                            _logger.Error("Update role to roles failed");
                            response = XMLBuilder.BuildErrorMessage("Update failed");
                        }
                        else
                        {
                            // The whole permission cache is cleared after the change to role
                            // parents.
                            DAL.ACL.Domain.ResourceManager._userPermissionCache.Clear();
                        }
                    }


                }
                else
                {
                    _logger.Error("Update role to roles failed because role with id " + roleId.ToString()
                        + " not exist");
                    response = XMLBuilder.BuildErrorMessage("Update failed");
                }

            }
            //error update roles to roles
            catch (Exception e)
            {
                _logger.Error("Update role to roles failed", e);
                response = XMLBuilder.BuildErrorMessage("Update failed");

            }
            return response;
        }

        /// <summary>
        /// Sets the roles of one user. The user must exist, and each role id is checked without
        /// stopping, so all missing ids are logged. The repository update and the cache clear run
        /// only when every role exists.
        /// </summary>
        public static string ProcessUpdateUserToRoles(XmlAnalyzer analyzer)
        {
            string response = XMLBuilder.BuildSuccessMessage();
            try
            {
                int userID = analyzer.GetUpdateUserToRolesUserID();
                List<int> rolesId = analyzer.GetUpdateUserToRolesRolesID();

                //Check if user exist in DB
                BravaTia.Server.DAL.Repositories.UserRepository userRepository = new BravaTia.Server.DAL.Repositories.UserRepository(analyzer.CustomerName);
                // A missing user is reported before any role id is looked at.
                if (userRepository.GetById(userID) != null)
                {
                    bool validate = true;
                    DAL.ACL.Repositories.RoleRepository roleRepository = new DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                    //Check if roles id exist in DB
                    foreach (int role in rolesId)
                    {
                        // Each missing role sets the error reply again. The last one logged
                        // decides nothing different, since the text is the same.
                        if (roleRepository.GetById(role) == null)
                        {
                            validate = false;
                            response = XMLBuilder.BuildErrorMessage("Update failed");
                            _logger.Error("Update User To Roles failed because role with id " + role.ToString()
                                + " does not exist");
                        }
                    }
                    //Update User to roles in DB
                    if (validate)
                    {
                        // An empty role list passes validation and is handed to the repository as
                        // it is.
                        if (!roleRepository.UpdateRecordUserToRoles(userID, rolesId))
                        {
                            response = XMLBuilder.BuildErrorMessage("Update failed");
                            _logger.Error("Update User To Roles failed");
                        }
                        else
                        {
                            // Clears the permission cache so that the user's new roles are not
                            // masked by permissions cached earlier.
                            DAL.ACL.Domain.ResourceManager._userPermissionCache.Clear();
                        }
                    }
                }
                //The user not exist in DB
                else
                {
                    _logger.Error("Update User To Roles failed because user with id " + userID.ToString()
                        + " does not exist");
                    response = XMLBuilder.BuildErrorMessage("Update failed");
                }
            }
            //error Update User to roles
            catch (Exception e)
            {
                _logger.Error("Update User To Roles failed", e);
                response = XMLBuilder.BuildErrorMessage("Update failed");
            }
            return response;
        }
    }
}
