/*
 * Handles a set of client requests for one customer's server. Each method takes a parsed request
 * from the analyzer, reads or writes through a repository created for analyzer.CustomerName, and
 * returns a reply built by XMLBuilder or ResponseBuilder; some replies are also passed through
 * Transform with a response message type. Write requests first call CheckPermissionAllowed with a
 * named permission and the session, and log and return an error message when it is refused; most
 * also catch any exception and return a generic error. New users are checked for duplicates in the
 * user header cache, groups and projects by name in their repositories. A user update runs inside
 * one explicit database transaction and may afterwards clear the shared user permission cache.
 */
using FirebirdSql.Data.FirebirdClient;
using log4net;
using log4net.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Process general info 2 request
        /// </summary>
        public static string ProcessGeneralInfo2Request(XmlAnalyzer analyzer, bool isLightVersion, string serverVersion)
        {
            // Builds the license line of the general-info reply. Types None, Demo, Emergency and
            // Perpetual always show just the type name plus " Version"; any other type switches to
            // a countdown once 31 days or fewer remain before the expiration date.
            string licenseStatusInfo;
            string expirationColor = "";
            // Days from today to the license expiration date. E.g. an expiration five days ahead
            // gives TotalDays 5, which takes the "will expire in" wording below.
            TimeSpan launchedDelta = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicExpirationDate.Subtract(DateTime.Today);
            switch (BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType)
            {
                case BravaTiaLicenseTypes.None:
                case BravaTiaLicenseTypes.Demo:
                case BravaTiaLicenseTypes.Emergency:
                case BravaTiaLicenseTypes.Perpetual:
                    licenseStatusInfo = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType.ToString() + " Version";
                    break;
                default:
                    // Countdown branch. expirationColor is set only here, so outside this branch
                    // the reply carries an empty color string.
                    if (launchedDelta.TotalDays <= 31)
                    {
                        // Under 8 days the text reads "will expire in N days"; from 8 to 31 it
                        // reads "N days left". The {1:#} format rounds TotalDays to a whole
                        // number, so 12.0 prints as "12 days left".
                        if (launchedDelta.TotalDays < 8)
                        {
                            licenseStatusInfo = string.Format("{0} Version (will expire in {1:#} days)", BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType.ToString(), launchedDelta.TotalDays);
                        }
                        else
                        {
                            licenseStatusInfo = string.Format("{0} Version ({1:#} days left)", BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType.ToString(), launchedDelta.TotalDays);
                        }

                        // The purchase link is added only in SaaS mode, and only when the
                        // customer's mapped billing cart URL is non-empty.
                        if (CustomerMapper.SaasMode) //on premise customer should not see any reference for purchasing anything
                        {
                            var cartUrl = CustomerMapper.Map[analyzer.CustomerName].BillingCartURL;
                            if (!string.IsNullOrEmpty(cartUrl))
                            {
                                licenseStatusInfo += " click <a id=uu9q title=here href='" + cartUrl + "' target='_blank'>here</a> to purchase/extend the subscription license.";
                            }
                        }
                        expirationColor = "#228b22";
                    }
                    else
                    {
                        licenseStatusInfo = BravaTiaLicensingManager.Instance(analyzer.CustomerName).BravaTiaLicenseType.ToString() + " Version";
                    }
                    break;
            }


            // Uptime counts from the recorded server start in UTC and is shown as days followed by
            // two-digit hours, minutes and seconds. E.g. 2 days 3 h 4 min 5 s gives "2 Days
            // 03:04:05".
            TimeSpan delta = DateTime.UtcNow.Subtract(BravaTia_Services.ServerStartTimeUTC);
            string upTime = string.Format("{0} Days {1:00}:{2:00}:{3:00}", delta.Days, delta.Hours, delta.Minutes, delta.Seconds);
            string complianceStr = BravaTiaLicensingManager.Instance(analyzer.CustomerName).GetComplianceWarning();

            // Adds to the caller's version string the database description and the DBVersion value
            // held in log4net's global context properties. When license-manager sampling is
            // switched off, a marker is appended as well.
            serverVersion += string.Format(" {0} Version:{1}{2}", SessionProducer.Instance.GetDBString(), GlobalContext.Properties["DBVersion"], (LMsSupervisor.IgnoreLMSampling ? " *** NO SAMPLING !!! ***" : string.Empty));
            return XMLBuilder.BuildGeneralInfo2Message(serverVersion, licenseStatusInfo, expirationColor, upTime, complianceStr);
        }

        #region Licenses

        /// <summary>
        /// Creates an XML string with all the licenses that exist in the database (Table Licenses)
        /// </summary>
        public static string ProcessLicensesShowListRequest(XmlAnalyzer analyzer, List<int> deniedServersIds)
        {
            LicenseRepository repository = new LicenseRepository(analyzer.CustomerName);
            return XMLBuilder.BuildLicensesShowListMessage(repository.GetLicenseShowList(deniedServersIds));
        }

        public static string ProcessUpdateShowListRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string retXml = "";

            // Without the configuration_form_update permission, nothing is parsed or written; the
            // refusal is logged with the session user's name and an error message is returned.
            if (CheckPermissionAllowed("configuration_form_update", session, useACL))
            {
                var request = analyzer.GetUpdateLicensesShowListRequest();

                LicenseRepository repository = new LicenseRepository(analyzer.CustomerName);
                // The repository reports the outcome as a bool. False becomes a generic failure
                // message rather than an exception, and there is no catch here.
                if (repository.UpdateLicenseShowList(request))
                {
                    retXml = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    retXml = XMLBuilder.BuildErrorMessage("Failed to update licenses list");
                }
            }
            else
            {
                _logger.Error(string.Format("User {0} does not have permissions to update licenses list", session.SessionUser.UserName));
                retXml = XMLBuilder.BuildErrorMessage("You do not have permissions to update licenses list");
            }

            return retXml;
        }

        #endregion

        #region Servers

        public static string ProcessServersListRequest(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var req = analyzer.GetServersListRequest();

            LicenseServerRepository repository = new LicenseServerRepository(analyzer.CustomerName);
            // The repository filters by the caller's allowed server IDs and by the broker-sampling
            // flag from the request.
            var servers = repository.GetByParams(serversIds, req.BrokerSamplingOnly);

            // Optional second filter, applied in memory. It keeps only servers whose Enabled flag
            // is the character '1' and whose license-manager type is registered in
            // LMPluginsManager as supporting denials.
            if (req.SupportDenialsOnly)
            {
                servers = servers.Where(r => r.Enabled == '1' && LMPluginsManager.LicenseManagersTypes[r.LmType].SupportDenials).ToList();
            }

            return XMLBuilder.BuildServersListMessage(servers);
        }

        #endregion

        #region Vendors

        public static string ProcessVendorsListRequest(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var req = analyzer.GetVendorsListRequest();

            LicenseRepository repository = new LicenseRepository(analyzer.CustomerName);
            // The vendor list is narrowed by the request's server name, the allowed server IDs and
            // the enabled-servers-only flag.
            return XMLBuilder.BuildVendorsListMessage(repository.GetVendorsList(req.ServerName, serversIds, req.IncludeFromEnabledServersOnly));
        }

        #endregion

        #region Alerts

        public static string ProcessAlertSystemMessagesRequest(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var req = analyzer.GetAlertSystemMessagesRequest();

            ConsoleAlertRepository repository = new ConsoleAlertRepository(analyzer.CustomerName);
            // Uses the time window sent in the request. The fourth argument is false here; the
            // second variant passes the caller's view_system_messages permission in that place.
            return XMLBuilder.BuildAlertSystemMessagesMessage(repository.GetByAttributes(req.StartTimeUTC, req.EndTimeUTC, serversIds, false));
        }

        public static string ProcessAlertSystemMessages2Request(XmlAnalyzer analyzer, List<int> serversIds, LoginSession session, bool useACL)
        {
            // This variant ignores any window in the request. It always asks for the last hour,
            // from one hour before now, with a null end time.
            DateTime startTimeUTC = DateTime.UtcNow.AddHours(-1);
            bool isAllowedToViewMsgs = CheckPermissionAllowed("view_system_messages", session, useACL);
            ConsoleAlertRepository repository = new ConsoleAlertRepository(analyzer.CustomerName);
            // The reply is built with the request header and then passed through Transform as an
            // AlertSystemMessages2Response.
            return Transform(XMLBuilder.BuildAlertSystemMessages2Message(repository.GetByAttributes(startTimeUTC, null, serversIds, isAllowedToViewMsgs), analyzer.ReqHeader), MessageTypes.AlertSystemMessages2Response, analyzer);

        }

        #endregion

        #region Projects



        public static string ProcessProjectLevelsRequest(XmlAnalyzer analyzer, bool isLiveMonitoringVersion)
        {
            // Live-monitoring builds reject this request before anything is parsed or queried; the
            // group-levels request below does the same.
            if (isLiveMonitoringVersion)
            {
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");
            }
            var request = analyzer.GetProjectLevelsRequest();

            var repository = new LicenseInUseRepository(analyzer.CustomerName);
            return Transform(XMLBuilder.BuildProjectLevelsMessage(repository.GetProjectLevels(request), analyzer.ReqHeader), MessageTypes.ProjectLevelsResponse, analyzer);
        }

        #endregion

        #region Groups

        public static string ProcessGroupLevelsRequest(XmlAnalyzer analyzer, bool isLiveMonitoringVersion)
        {
            if (isLiveMonitoringVersion)
            {
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");
            }
            // Works out which groups to report, then asks the usage repository for each group's
            // level and keeps only the groups with usage.
            var request = analyzer.GetGroupLevelsRequest();

            var repository = new LicenseInUseRepository(analyzer.CustomerName);
            var groupsRepo = new GroupRepository(analyzer.CustomerName);
            IList<Group> groups = null;
            IList<GroupLevel> retList = new List<GroupLevel>();

            var groupIds = request.GroupIDS;
            // With nested groups turned on, each requested ID is kept and followed by all its
            // descendants. E.g. IDs [5], where group 5 has descendants 7 and 9, become [5, 7, 9].
            // Overlapping subtrees can add the same ID more than once. An empty request expands to
            // the descendants of the all-groups group; that group itself is not added.
            if (request.ConsiderNestedGroups)
            {
                var groupIdWithDescendantsList = new List<int>();
                if (groupIds.IsNullOrEmpty())
                {
                    groupIdWithDescendantsList.AddRange(groupsRepo.GetGroupDescendantIDS(GroupRepository.BravaTiaAllGroupsGroup.ID.Value).OrEmpty());
                }
                else
                {
                    foreach (var groupId in groupIds)
                    {
                        groupIdWithDescendantsList.Add(groupId);
                        groupIdWithDescendantsList.AddRange(groupsRepo.GetGroupDescendantIDS(groupId).OrEmpty());
                    }
                }
                groupIds = groupIdWithDescendantsList;
            }

            // If the list is still empty, the reply falls back to the top-level groups. This
            // happens when no IDs were requested and nesting is off, or when the expansion found
            // no descendants.
            if (groupIds.IsNullOrEmpty())
            {
                groups = groupsRepo.GetGroupsLevel0();
            }
            else
            {
                groups = groupsRepo.GetByIDs(groupIds, false);
            }


            // Each group's level is computed with the same request parameters. A level of zero or
            // below leaves the group out of the reply.
            if (groups != null && groups.Count > 0)
            {
                foreach (Group g in groups)
                {
                    double level = repository.GetGroupLevel(request, g.ID.Value);
                    if (level > 0)
                    {
                        GroupLevel gl = new GroupLevel();
                        gl.GroupID = g.ID.Value;
                        gl.GrouptName = g.GroupName;
                        gl.UsageLevel = level;
                        retList.Add(gl);
                    }
                }
            }

            return Transform(XMLBuilder.BuildGroupLevelsMessage(retList, analyzer.ReqHeader), MessageTypes.GroupLevelsResponse, analyzer);
        }

        #endregion

        #region Users

        public static string ProcessUsersListRequest(XmlAnalyzer analyzer)
        {
            var request = analyzer.GetUsersListRequest();
            UserRepository repository = new UserRepository(analyzer.CustomerName);
            // The cast needs the repository to return an actual List<User>, because Sort exists
            // only on the concrete list; any other IList implementation would throw
            // InvalidCastException here.
            List<User> retList = (List<User>)repository.GetAllValid(request.Prefix, true);
            // Sorts ascending by user name, with null names last (see CompareUsersByName).
            retList.Sort(CompareUsersByName);
            return Transform(XMLBuilder.BuildUsersListMessage2(retList), MessageTypes.UsersList2Response, analyzer);
        }

        public static string ProcessFullUsersListRequest(XmlAnalyzer analyzer)
        {
            var request = analyzer.GetFullUsersListRequest();
            UserRepository repository = new UserRepository(analyzer.CustomerName);
            // Same sort and reply type as the valid-users list. The set comes from the full user
            // list, filtered by the request's BShowDisabled flag.
            List<User> retList = (List<User>)repository.GetFullList(request.BShowDisabled);
            retList.Sort(CompareUsersByName);
            return Transform(XMLBuilder.BuildUsersListMessage2(retList), MessageTypes.UsersList2Response, analyzer);
        }

        /// <summary>
        /// Comparison for List.Sort. The inner result compares y to x and is then negated, so
        /// non-null names end in ascending, culture-sensitive CompareTo order and a null name sorts
        /// after every non-null one. E.g. x null and y "ann": retVal is -1, the method returns 1,
        /// so x goes after y. E.g. x "bob" and y "ann": y.CompareTo(x) is negative, the negation
        /// makes it positive, so "ann" comes first.
        /// </summary>
        private static int CompareUsersByName(User x, User y)
        {
            int retVal;

            if (x.UserName == null)
            {
                if (y.UserName == null)
                {
                    // If x is null and y is null, they're
                    // equal. 
                    retVal = 0;
                }
                else
                {
                    // If x is null and y is not null, y
                    // is greater. 
                    retVal = -1;
                }
            }
            else
            {
                // If x is not null...
                if (y.UserName == null)
                // ...and y is null, x is greater.
                {
                    retVal = 1;
                }
                else
                {
                    // ...and y is not null, compare the 
                    // two strings.
                    retVal = y.UserName.CompareTo(x.UserName);
                }
            }

            // The negation flips every branch. The null-x case ends as 1 and the null-y case as
            // -1, which is what puts null names at the end.
            return -retVal;
        }

        public static string ProcessGroupsListRequest(XmlAnalyzer analyzer)
        {
            var request = analyzer.GetGroupListRequest();
            GroupRepository repository = new GroupRepository(analyzer.CustomerName);
            return Transform(XMLBuilder.BuildGroupsListMessage(repository.GetAll(request.BShowDisabled)), MessageTypes.GroupsListResponse, analyzer);
        }

        public static string ProcessAddUserRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            try
            {
                // The permission check comes first. Only then is the new user parsed and its name
                // looked up in the cached user headers, not by a fresh database query.
                if (CheckPermissionAllowed("add_user", session, useACL))
                {
                    var newUser = analyzer.GetAddUserRequest();
                    UserHeaderCache userDict = GetUserHeaderCache(analyzer);
                    var foundUser = userDict.Get(newUser.UserName);
                    if (foundUser == null)
                    {
                        // The reply carries newUser.ID as it stands after Add.
                        newUser.Add(analyzer.CustomerName, true);
                        return XMLBuilder.BuildUserAddedMessage(Convert.ToInt32(newUser.ID));
                    }

                    _logger.Error(string.Format("User {0} already exists in Users table. Request is denied", foundUser.UserName));
                    return XMLBuilder.BuildErrorMessage(string.Format("User {0} already exists", foundUser.UserName));
                }

                _logger.Error(string.Format("User {0} does not have permissions to add users. Request is denied", session.SessionUser.UserName));
                return XMLBuilder.BuildErrorMessage("You do not have permissions to add users.");
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing or from the cache lookup, is logged
                // and answered with the same generic add-user error.
                _logger.Error("Error adding user", ex);
                return XMLBuilder.BuildErrorMessage("Error adding user");
            }
        }

        public static string ProcessAddUser2Request(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            try
            {
                if (CheckPermissionAllowed("add_user", session, useACL))
                {
                    var newUser = analyzer.GetAddUserRequest();
                    // Unlike the first variant, this one also reads a confirmation password,
                    // encrypts the password and marks the user as manually created.
                    var userRePassword = analyzer.GetUserRePassword();
                    UserHeaderCache userDict = GetUserHeaderCache(analyzer);
                    var foundUser = userDict.Get(newUser.UserName);
                    if (foundUser == null)
                    {
                        // A non-null password must equal the confirmation once both are trimmed;
                        // e.g. "abc " and "abc" match. A null password skips the confirmation
                        // check entirely.
                        if ((newUser.Password != null && newUser.Password.Trim() == userRePassword.Trim()) ||
                            (newUser.Password == null))
                        {
                            // Only a non-blank password is encrypted with cTripleDES, and it is
                            // the untrimmed value that gets encrypted. A blank or null password is
                            // stored as given.
                            if (newUser.Password != null && newUser.Password.Trim() != "")
                            {
                                newUser.Password = cTripleDES.Encrypt(newUser.Password);
                            }

                            newUser.CreationSource = EntityCreationSource.ManualEditing;
                            newUser.Add(analyzer.CustomerName, true);
                            return XMLBuilder.BuildSuccessMessage();
                        }

                        _logger.Error("Failed to add user: Password and Confirm Password are not equal");
                        return XMLBuilder.BuildErrorMessage("Password and Confirm Password are not equal");
                    }

                    _logger.Error(string.Format("User {0} already exists in Users table. Request is denied", foundUser.UserName));
                    return XMLBuilder.BuildErrorMessage("User " + foundUser.UserName + " already exists");
                }

                _logger.Error(string.Format("User {0} does not have permissions to add users. Request is denied", session.SessionUser.UserName));
                return XMLBuilder.BuildErrorMessage("You do not have permissions to add users.");
            }
            catch (Exception ex)
            {
                _logger.Error("Error adding user", ex);
                return XMLBuilder.BuildErrorMessage("Error adding user");
            }
        }

        public static string ProcessGetUserDetailsRequest(XmlAnalyzer analyzer)
        {
            string retXml = "";
            var request = analyzer.GetUserDetailsRequest();

            UserRepository repository = new UserRepository(analyzer.CustomerName);
            // BuildUserDetailsMessage reads Projects/Groups after the session is closed: load them here (as GetUserDetails2 does).
            var existingUser = repository.GetById(request.UserID, true, false);
            if (existingUser != null)
            {
                retXml = XMLBuilder.BuildUserDetailsMessage(existingUser);
            }
            else
            {
                _logger.Error(string.Format("User {0} does not exist in Users table. Cannot get details", request.UserID));
                retXml = XMLBuilder.BuildErrorMessage(string.Format("User {0} does not exist", request.UserID));
            }

            return retXml;
        }

        public static object ProcessGetUserDetails2Request(IAnalyzer analyzer)
        {
            object retXml = null;
            var request = analyzer.GetUserDetailsRequest();

            UserRepository repository = new UserRepository(analyzer.CustomerName);
            User existingUser = null;
            // Picks the lookup. It goes by ID when UserID is positive, is -1, or is 0 with no user
            // name; otherwise it goes by name if one is given. E.g. UserID 0 with Username "ann"
            // uses GetByUserName. UserID -5 with no name does neither lookup and ends in the error
            // branch.
            if (request.UserID > 0 || (request.UserID == 0 && string.IsNullOrEmpty(request.Username)) || request.UserID == -1)
            {
                existingUser = repository.GetById(request.UserID, true, false);
            }
            else if (!string.IsNullOrEmpty(request.Username))
            {
                existingUser = repository.GetByUserName(request.Username, true, false, _logger);
            }

            if (existingUser != null)
            {
                retXml = ResponseBuilder.BuildUserDetails2Message(analyzer, existingUser, analyzer.CustomerName, analyzer.ReqHeader);
            }
            else
            {
                // The error text cites the ID even when the lookup was by user name.
                _logger.Error(string.Format("User with ID {0} does not exist in Users table. Cannot get details", request.UserID));
                retXml = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.UserNotExists, string.Format("User with ID {0} does not exist", request.UserID));
            }

            return retXml;
        }

        public static object ProcessGetGroupDetailsRequest(IAnalyzer analyzer)
        {
            object retXml = null;
            var request = analyzer.GetGroupDetailsRequest();

            GroupRepository repository = new GroupRepository(analyzer.CustomerName);
            // Loads the group with the ParentGroups mapping requested. A missing group is answered
            // with the UserNotExists error code.
            var existingUser = repository.GetById(request.GroupID, false, new List<MappingProxyType> { MappingProxyType.ParentGroups });
            if (existingUser != null)
            {
                retXml = ResponseBuilder.BuildGroupDetailsMessage(analyzer, existingUser);
            }
            else
            {
                _logger.Error(string.Format("Group with ID {0} does not exist in Group table. Cannot get details", request.GroupID));
                retXml = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.UserNotExists, string.Format("Group with ID {0} does not exist", request.GroupID));
            }

            return retXml;
        }

        public static string ProcessUpdateUserDetails2Request(XmlAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            string retXml = "";

            try
            {
                UserRepository repository = new UserRepository(analyzer.CustomerName);
                // Lookup, update and commit all share this session and transaction. Any path that
                // leaves these using blocks without calling Commit leaves nothing committed.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                using (var nhTransaction = session.BeginTransaction())
                {
                    User existingUser = null;
                    int id = analyzer.GetUpdateUserDetailsID();
                    // An ID of -1 means the user is identified by user name instead.
                    if (id != -1)
                    {
                        existingUser = repository.GetById(id, true, session, true);
                    }
                    else
                    {
                        string username = analyzer.GetUpdateUserDetailsUsername();
                        existingUser = repository.GetByUserName(username, true, false, session, _logger);
                    }

                    if (existingUser != null)
                    {
                        // The old group list and old name are captured before the request is
                        // applied to the entity. That is what lets the name change and the group
                        // difference be detected afterwards.
                        var oldUserGroups = existingUser.Groups;
                        var oldUsername = existingUser.UserName;

                        if (CheckPermissionAllowed("edit_user", loginSession, useACL))
                        {
                            // Copies the request's fields onto the loaded entity in place. This
                            // happens only after the permission check passes.
                            analyzer.GetUpdateUserDetailsRequest(existingUser);
                            existingUser.CreationSource = existingUser.CreationSource; //keep the original CreationSource
                            bool allowUpdate = true;

                            // A name change is detected case-insensitively, so a change of letter
                            // case alone skips the duplicate check. If the new name already exists
                            // in the user header cache, the update is cancelled and the
                            // transaction stays uncommitted.
                            if (existingUser.UserName != null && oldUsername.ToLower() != existingUser.UserName.ToLower()) //change in username
                            {
                                _logger.Info("User changed from " + oldUsername + " to " + existingUser.UserName);
                                var existingNewUserName = GetUserHeaderCache(analyzer)
                                    .Get(existingUser.UserName);
                                if (existingNewUserName != null)
                                {
                                    _logger.Error("User name " + existingUser.UserName + " already exists");
                                    retXml = XMLBuilder.BuildErrorMessage("User name " + existingUser.UserName + " already exists");
                                    allowUpdate = false;
                                }
                            }

                            if (allowUpdate)
                            {
                                // Update is given the old group list next to the changed entity.
                                // Commit runs before the role check, so the permission cache is
                                // cleared only once the change is stored.
                                existingUser.Update(session, true, oldUserGroups, true);
                                nhTransaction.Commit();
                                // Passes the old and new group ID lists. A null collection on
                                // either side arrives as null and is treated as an empty list
                                // inside the check.
                                CheckIfUserGroupsWereChangedHaveRoles(
                                    analyzer.CustomerName,
                                    oldUserGroups?.Select(g => g.ID.Value).ToList(),
                                    existingUser.Groups?.Select(g => g.ID.Value).ToList());//added for Remote Desktop Enforcement, maybe there's a better way
                                retXml = XMLBuilder.BuildSuccessMessage();
                            }
                        }
                        else
                        {
                            _logger.Error(string.Format("User {0} does not have permissions to edit user info. Request is denied", existingUser.UserName));
                            // Permission is checked only after the user is found, so an unknown
                            // user is reported as "does not exist" even to a caller without edit
                            // rights. Returning here leaves the transaction uncommitted.
                            return XMLBuilder.BuildErrorMessage("You do not have permissions to edit user info.");
                        }
                    }
                    else
                    {
                        _logger.Error(string.Format("User does not exist in Users table. Cannot update"));
                        retXml = XMLBuilder.BuildErrorMessage("User does not exist");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating user", ex);
                // Failures from the lookup, the update or the commit all end in the same generic
                // update error.
                retXml = XMLBuilder.BuildErrorMessage("Error updating user");
            }
            return retXml;
        }

        //added for Remote Desktop Enforcement, maybe there's a better way
        private static void CheckIfUserGroupsWereChangedHaveRoles(string custName, IList<int> oldGroups, IList<int> newGroups = null)
        {
            // Null lists from the caller count as empty, so a user moving from no groups to some
            // groups still counts as a change.
            oldGroups = oldGroups ?? new List<int>();
            newGroups = newGroups ?? new List<int>();
            // Symmetric difference: IDs in old but not in new, plus IDs in new but not in old.
            // E.g. old {1,2} and new {2,3} give {1,3}.
            var addedGroups = oldGroups.Except(newGroups).Union(newGroups.Except(oldGroups)).ToList();
            if (addedGroups != null && addedGroups.Count > 0)
            {
                RoleRepository roleRepository = new RoleRepository(custName);
                var roles = roleRepository.GetGroupRoles(addedGroups);
                // If any of the affected groups carries at least one role, the whole shared user
                // permission cache is cleared, not only the entries for this user.
                if (roles != null && roles.Count > 0)
                {
                    ResourceManager._userPermissionCache.Clear(); //centralize
                }
            }
        }

        public static string ProcessAddGroup2Request(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string retXml = "";

            try
            {
                if (CheckPermissionAllowed("add_group", session, useACL))
                {
                    var group = analyzer.GetAddGroupRequest();
                    // A group created through this request is marked as manually created and
                    // flagged as a users group with the character '1'.
                    group.CreationSource = EntityCreationSource.ManualEditing;
                    group.IsUsersGroup = '1'; //mark it as user group because it's created here
                    GroupRepository repository = new GroupRepository(analyzer.CustomerName);
                    // The name lookup leads to one of three outcomes. An existing users group is a
                    // duplicate error. An existing group not flagged '1' (logged as a host group)
                    // has its flag set and is updated, and the parsed request group is then
                    // dropped. No match adds the new group.
                    var existingDbGroup = repository.GetByNameSource(group.GroupName);
                    if (existingDbGroup != null)
                    {
                        if (existingDbGroup.IsUsersGroup == '1')
                        {
                            _logger.Error("Group name " + existingDbGroup.GroupName + " already exists");
                            retXml = XMLBuilder.BuildErrorMessage("Group name " + existingDbGroup.GroupName + " already exists");
                        }
                        else
                        {
                            _logger.Info("Group " + existingDbGroup.GroupName + " already exists as a host group. Will become also users group");
                            existingDbGroup.IsUsersGroup = '1';
                            repository.Update(existingDbGroup);
                            retXml = XMLBuilder.BuildSuccessMessage();
                        }
                    }
                    else
                    {
                        repository.Add(group, false, false);
                        retXml = XMLBuilder.BuildSuccessMessage();
                    }
                }
                else
                {
                    _logger.Error(string.Format("User {0} does not have permission to add groups", session.SessionUser.UserName));
                    retXml = XMLBuilder.BuildErrorMessage("You do not have permission to add groups");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error adding group", ex);
                retXml = XMLBuilder.BuildErrorMessage("Error adding group");
            }

            return retXml;
        }

        internal static string ProcessAddProjectRequest(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string retXml = "";

            try
            {

                if (CheckPermissionAllowed("add_project", session, useACL))
                {
                    IList<int> parentGroupIds;
                    // The request also yields parent group IDs, which are used after the add to
                    // make this project their default.
                    var prj = analyzer.GetAddProjectRequest(out parentGroupIds);

                    ProjectRepository repository = new ProjectRepository(analyzer.CustomerName);
                    // Duplicate check by project name. A match returns a project-added error
                    // message and is logged only at debug level.
                    var existingPrj = repository.GetByProjectName(prj.ProjectName);
                    if (existingPrj == null)
                    {
                        // If the sender is found by name in the user header cache, they are added
                        // to the project's users; a null or empty list is replaced with a new one
                        // first.
                        var senderUserName = analyzer.GetSenderUserName();
                        if (!string.IsNullOrEmpty(senderUserName))
                        {
                            var userHd = GetUserHeaderCache(analyzer).Get(senderUserName);
                            if (userHd != null)
                            {
                                if (prj.Users.IsNullOrEmpty())
                                {
                                    prj.Users = new List<UserHeader>();
                                }
                                prj.Users.Add(userHd);
                            }
                        }

                        // The steps below read prj.ID.Value, so the project must carry an ID once
                        // Add returns.
                        repository.Add(prj);

                        //assign project also to user groups if the request comes for new user
                        var userRepository = new UserRepository(analyzer.CustomerName);
                        // Gives the request's parent group IDs this project as their default. E.g.
                        // parent groups [4, 6] and new project 12 give SetDefaultProject([4, 6],
                        // 12).
                        if (!parentGroupIds.IsNullOrEmpty())
                        {
                            userRepository.SetDefaultProject(parentGroupIds, prj.ID.Value);
                        }

                        // Deferred LINQ query over the project's groups, keeping those whose
                        // default project is this one. A group with no default project compares as
                        // not equal through ?. and is left out.
                        var groupIds = prj.Groups.Where(g => g.DefaultProject?.ID == prj.ID).Select(g => g.ID.Value);
                        if (!groupIds.IsNullOrEmpty())
                        {
                            //because of a bug in NHibernate mappings and lazy loading where setting project for group, set project for its users if needed
                            userRepository.SetDefaultProjectForUserInGroups(groupIds.ToArray(), prj.ID.Value);
                        }

                        retXml = XMLBuilder.BuildProjectAddedMessage(Convert.ToInt32(prj.ID));
                    }
                    else
                    {
                        _logger.Debug(string.Format("Project {0} already exists. Request is denied", existingPrj.ProjectName));
                        return XMLBuilder.BuildProjectAddedErrorMessage(Convert.ToInt32(prj.ID), "Project name is already in use. Please try different name.");
                    }
                }
                else
                {
                    _logger.Error(string.Format("User {0} does not have permissions to add projects", session.SessionUser.UserName));
                    retXml = XMLBuilder.BuildErrorMessage("You do not have permissions to add projects");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error adding projects", ex);
                retXml = XMLBuilder.BuildErrorMessage("Error adding projects");
            }

            return retXml;
        }

        public static string ProcessGetGroupUsersRequest(XmlAnalyzer analyzer)
        {
            string retXml = "";

            var request = analyzer.GetGroupUsersRequest();
            // A null GroupID asks for the users that belong to no group. Otherwise the group's
            // Users collection is listed, or an error is returned if the ID is unknown.
            if (request.GroupID != null)
            {
                GroupRepository repository = new GroupRepository(analyzer.CustomerName);
                var group = repository.GetById(request.GroupID.Value);
                if (group != null)
                {
                    retXml = XMLBuilder.BuildUsersListMessage(group.Users);
                }
                else
                {
                    _logger.Error(string.Format("Group ID {0} does not exist", request.GroupID));
                    retXml = XMLBuilder.BuildErrorMessage(string.Format("Group ID {0} does not exist", request.GroupID));
                }
            }
            else
            {
                UserRepository repository = new UserRepository(analyzer.CustomerName);
                retXml = XMLBuilder.BuildUsersListMessage(repository.GetUsersWithNoGroup());
            }

            return retXml;
        }
        #endregion
    }
}
