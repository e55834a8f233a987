/*
 * Turns data-layer results (domain entities, view objects, configuration rows and key-value
 * settings) into the response contracts that the server's service calls return. Each builder is a
 * static method that takes already-loaded data. Some copy that data into new contract objects
 * through their CopyFrom helpers, others change the passed view objects in place and then wrap
 * them in a response. UTC times are turned into display values by
 * ConvertDateTimeFromUTCToSystemTimeZone or ConvertDateTimeFromUTC, using the time zone and
 * formats in the caller's RequestHeader. The settings builders map known configuration keys to
 * typed properties and skip every other key.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.Enums;
using BravaTia.Server.DAL.Repositories;
using SeltaNo.Shared;
using TokenFlex = BravaTia.Server.Services.DataContracts.TokenFlex;

namespace BravaTia.Server
{
    /// <summary>
    /// Holds only static builder methods and keeps no per-call state. The one shared value is the
    /// inherited _logger, which the static constructor sets before any builder runs.
    /// </summary>
    public class SoapBuilder : BaseBuilder
    {
        /// <summary>
        /// Runs once, before the first use of the class, and points the inherited _logger at a
        /// log4net logger named after SoapBuilder, so that messages written here, such as the
        /// unlicensed custom-command notice, are filed under this type.
        /// </summary>
        static SoapBuilder()
        {
            _logger = log4net.LogManager.GetLogger(typeof(SoapBuilder));
        }

        #region Alerts

        internal static AlertsRulesResponse BuildAlertsRulesResponse(IList<DAL.Domain.AlertRule> rules)
        {
            // Stays null when rules is null, so callers get a null Rules list rather than an empty
            // one. An empty input list gives an empty, non-null list.
            List<Services.DataContracts.AlertRule> lstRules = null;
            if (rules != null)
            {
                lstRules = new List<Services.DataContracts.AlertRule>();
                foreach (var rule in rules)
                {
                    // Each domain rule gets a fresh contract object filled by CopyFrom, so the
                    // response never holds the domain entities themselves.
                    var resultRule = new Services.DataContracts.AlertRule();
                    resultRule.CopyFrom(rule);

                    lstRules.Add(resultRule);
                }
            }

            return new AlertsRulesResponse { Rules = lstRules };
        }

        /// <summary>
        /// Wraps only the rule identifier, for example after a rule is created or saved.
        /// </summary>
        internal static AlertRuleResponse BuildAlertRuleResponse(int id)
        {
            return new AlertRuleResponse() { ID = id };
        }

        internal static AlertRuleComponentsResponse BuildAlertRuleComponentsResponse(IList<DAL.Domain.AlertRuleCondition> conditions, IList<DAL.Domain.AlertRuleDestination> destinations, int ruleID, string customerName)
        {
            // Both lists stay null when their input is null, which lets the caller tell "not
            // loaded" apart from "loaded but empty".
            List<Services.DataContracts.AlertRuleCondition> lstConditions = null;
            List<Services.DataContracts.AlertRuleDestination> lstDestinations = null;

            if (conditions != null)
            {
                lstConditions = new List<Services.DataContracts.AlertRuleCondition>();
                foreach (var condition in conditions)
                {
                    var resultCondition = new Services.DataContracts.AlertRuleCondition();
                    resultCondition.CopyFrom(condition);

                    lstConditions.Add(resultCondition);
                }
            }

            if (destinations != null)
            { 
                lstDestinations = new List<Services.DataContracts.AlertRuleDestination>();
                foreach (var destination in destinations)
                {
                    var copiedDestination = new Services.DataContracts.AlertRuleDestination();
                    copiedDestination.CopyFrom(destination);

                    // if it's server-sided program - do not display it in list if it's not licensed
                    if (copiedDestination.Type == AlertRuleDestinationType.ServerProgram ||
                        (destination.Type == AlertRuleDestinationType.BrokerLMCommand &&
                         copiedDestination.BrokerCommand == BrokerCommands.custom))
                    {
                        // The licence check runs once for each matching destination and reads the
                        // licensing manager for the given customer. When custom commands are not
                        // licensed, each such destination is logged and left out, and every other
                        // destination is still returned.
                        if (!Logic.Licensing.BravaTiaLicensingManager.Instance(customerName).IsCustomCommandsLicensed)
                        {
                            _logger.Info("Custom Commands are not licensed and will be ignored.");
                            continue;
                        }
                    }
                    
                    lstDestinations.Add(copiedDestination);
                }
            }

            // RuleID is echoed back from the argument and not read from the conditions or
            // destinations, so it is filled in even when both lists are null.
            return new AlertRuleComponentsResponse()
            {
                Conditions = lstConditions,
                Destinations = lstDestinations,
                RuleID = ruleID
            };
        }

        #endregion

        #region Server Settings
        internal static BravaTia.Server.Services.DataContracts.EmailSMSSettingsResponse BuildGetEmailSMSSettingsResponse(ICollection<Config> config)
        {
            var emailSMSSettingsResponse = new EmailSMSSettingsResponse();
            // With a null config both sub-settings objects stay unset. With a non-null but empty
            // config they are created with their default values.
            if (config != null)
            {
                emailSMSSettingsResponse.EmailSettings = new EmailSettingsRequest();
                emailSMSSettingsResponse.SMSSettings = new SMSSettingsRequest();

                foreach (var setting in config)
                {
                    // Keys are matched exactly, so case counts and unknown keys are skipped. When
                    // a key appears more than once, the last row wins.
                    switch(setting.ConfigName)
                    {
                        case "email_server":
                            emailSMSSettingsResponse.EmailSettings.EmailSmtpHost = setting.ConfigVal;
                            break;
                        case "email_port":
                            // An empty or null port is skipped and the port keeps its default. A
                            // value that is not an integer, such as "25x", makes int.Parse throw a
                            // FormatException.
                            if (!string.IsNullOrEmpty(setting.ConfigVal))
                                emailSMSSettingsResponse.EmailSettings.EmailSmtpPort = int.Parse(setting.ConfigVal);
                            break;
                        case "email_useSSL":
                            // Unlike the port, this value has no empty check. bool.Parse accepts
                            // only "true" or "false" in any case, so an empty value throws instead
                            // of falling back to a default.
                            emailSMSSettingsResponse.EmailSettings.EmailEnableSSL = bool.Parse(setting.ConfigVal);
                            break;
                        case "email_user":
                            emailSMSSettingsResponse.EmailSettings.EmailUsername = setting.ConfigVal;
                            break;
                        case "email_password":
                            emailSMSSettingsResponse.EmailSettings.EmailPwd = setting.ConfigVal;
                            break;
                        case "email_from":
                            emailSMSSettingsResponse.EmailSettings.EmailSendingAddress = setting.ConfigVal;
                            break;
                        case "email_recipient":
                            emailSMSSettingsResponse.EmailSettings.NotificationRecipientAddress = setting.ConfigVal;
                            break;
                        case "sms_server_url":
                            emailSMSSettingsResponse.SMSSettings.SmsServerUrl = setting.ConfigVal;
                            break;
                        case "sms_username":
                            emailSMSSettingsResponse.SMSSettings.SmsUsername = setting.ConfigVal;
                            break;
                        case "sms_pwd":
                            emailSMSSettingsResponse.SMSSettings.SmsPwd = setting.ConfigVal;
                            break;
                        case "sms_clickatell_api_id":
                            emailSMSSettingsResponse.SMSSettings.SmsClickatellApiId = setting.ConfigVal;
                            break;
                        case "sms_use_unicode":
                            emailSMSSettingsResponse.SMSSettings.SmsUseUnicode = setting.ConfigVal;
                            break;
                    }
                }
            }

            return emailSMSSettingsResponse;
        }

        internal static PortsSettingsResponse BuildGetPortsSettingsResponse(IDictionary<string, string> settings)
        {
            // A null dictionary is rejected right away. Each known key then fills one port number
            // or one SSL flag.
            if (settings == null)
                throw new ArgumentNullException("settings");

            var portsSettings = new PortsSettingsResponse();
            foreach(var setting in settings)
            {
                switch(setting.Key)
                {
                    case "ui_listener_port":
                        // int.Parse and bool.Parse throw on malformed values, for example "8080a"
                        // or "yes", so one bad setting stops the whole response from being built.
                        portsSettings.UIListenerPort = int.Parse(setting.Value);
                        break;
                    case "ui_listener_secure":
                        portsSettings.UIListenerPortUseSSL = bool.Parse(setting.Value);
                        break;
                    case "agent_listener_port":
                        portsSettings.AgentListenerPort = int.Parse(setting.Value);
                        break;
                    case "agent_listener_secure":
                        portsSettings.AgentListenerPortUseSSL = bool.Parse(setting.Value);
                        break;
                    case "logging_listener_port":
                        // The value stored under the logging listener key is written to the broker
                        // listener properties of the response.
                        portsSettings.BrokerListenerPort = int.Parse(setting.Value);
                        break;
                    case "logging_listener_secure":
                        portsSettings.BrokerListenerPortUseSSL = bool.Parse(setting.Value);
                        break;
                    case "api_service_port":
                        portsSettings.AdminAPIServicePort = int.Parse(setting.Value);
                        break;
                    case "api_port_secured":
                        portsSettings.AdminAPIServicePortUseSSL = bool.Parse(setting.Value);
                        break;
                    case "router_service_port":
                        portsSettings.RouterServicePort = int.Parse(setting.Value);
                        break;
                    case "router_port_secured":
                        portsSettings.RouterServicePortUseSSL = bool.Parse(setting.Value);
                        break;
                }
            }
            return portsSettings;
        }

        internal static DenialsSettingsResponse BuildGetDenialsSettingsResponse(IDictionary<string, string> settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            // Only the two denial-related keys are read, and any other entry in the dictionary is
            // skipped.
            var denialsSettings = new DenialsSettingsResponse();
            foreach (var setting in settings)
            {
                switch (setting.Key)
                {
                    case "track_true_denials_only":
                        denialsSettings.TrackTrueDenialsOnly = bool.Parse(setting.Value);
                        break;
                    case "denial_usage_tolerance_interval":
                        // The stored denial tolerance interval is passed on unchanged as
                        // LicenseConsumptionToleranceInterval.
                        denialsSettings.LicenseConsumptionToleranceInterval = int.Parse(setting.Value);
                        break;
                }
            }
            return denialsSettings;
        }

        internal static CTASettingsResponse BuildGetCTASettingsResponse(IDictionary<string, string> settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            // The two content URLs are copied as raw strings. The page count, refresh time,
            // timeout and period day counts must be integers, or int.Parse throws.
            var ctaSettings = new CTASettingsResponse();
            foreach (var setting in settings)
            {
                switch (setting.Key)
                {
                    case "cta_online_content_url":
                        ctaSettings.OnlineContentURL = setting.Value;
                        break;
                    case "cta_offline_content_url":
                        ctaSettings.OfflineContentURL = setting.Value;
                        break;
                    case "cta_number_of_pages":
                        ctaSettings.NumberOfPages = int.Parse(setting.Value);
                        break;
                    case "cta_refresh_time":
                        ctaSettings.RefreshTime = int.Parse(setting.Value);
                        break;
                    case "cta_online_check_timeout":
                        ctaSettings.OnlineCheckTimeout = int.Parse(setting.Value);
                        break;
                    case "cta_light_period_days":
                        ctaSettings.LightPeriodDays = int.Parse(setting.Value);
                        break;
                    case "cta_trial_period_days":
                        ctaSettings.TrialPeriodDays = int.Parse(setting.Value);
                        break;
                    case "cta_live_period_days":
                        ctaSettings.LiveMonitoringPeriodDays = int.Parse(setting.Value);
                        break;
                }
            }
            return ctaSettings;
        }
        #endregion

        #region Denials

        internal static DenialsResponse BuildDenialMessage(MessageTypes messageType, IList<DAL.Domain.Denial> denialResponses, long total, RequestHeader display, string custName, IList<int> pendingIds)
        {
            // The total is set even when no denials are passed, so paging can show a count while
            // Denials stays null for an empty page.
            var resultDenials = new DenialsResponse();
            resultDenials.TotalNumOfDenials = total;

            if (denialResponses != null && denialResponses.Count > 0)
            {
                new DenialRepository(custName);
                resultDenials.Denials = new List<Services.DataContracts.Denial>();
                foreach (var denial in denialResponses)
                {
                    // Each denial is converted with the display header and starts with HasSeries
                    // false. It is marked pending only when its DenialID is in pendingIds. With a
                    // null pendingIds nothing is pending.
                    var resultDenial = Services.DataContracts.Denial.CopyFrom(denial, display);
                    resultDenial.HasSeries = false;
                    resultDenial.IsStatusPending = pendingIds != null && pendingIds.Contains(denial.DenialID);

                    resultDenials.Denials.Add(resultDenial);
                }
            }

            return resultDenials;
        }

        internal static DenialsChartResponse BuildDenialsChartMessage(IList<VO.DenialsGroupBy> groupByList, IList<VO.DenialsGroupByDate> groupByDateList, VO.DenialChartRequest request, RequestHeader display)
        {
            var response = new DenialsChartResponse();
            // Points always starts as an empty list, so the response carries a list even when both
            // inputs are null.
            response.Points = new List<KeyValuePair<string, long>>();

            if (groupByList != null)
            {
                string name = string.Empty;
                foreach (var group in groupByList)
                {
                    // For hour-of-day grouping the trimmed name gets ":00" added, so a group named
                    // "13" becomes the label "13:00". Every other grouping uses the trimmed name
                    // as it is.
                    if (request.GroupBy == "HourInDay")
                    {
                        name = string.Format("{0:00}:00", group.Name.Trim());
                    }
                    else
                    {
                        name = group.Name.Trim();
                    }
                    response.Points.Add(new KeyValuePair<string,long>(name, group.Count));
                }
            }

            if (groupByDateList != null)
            {
                foreach (var group in groupByDateList)
                {
                    // Date groups are added after any plain groups in the same Points list. Each
                    // date is turned into the requester's time zone and shown by its formatted
                    // string.
                    response.Points.Add(new KeyValuePair<string, long>(ConvertDateTimeFromUTCToSystemTimeZone(group.Name, display).StringFormatted, group.Count));
                }
            }

            return response;
        }

        #endregion

        #region Groups

        internal static GroupDetailsResponse BuildGroupDetailsResponse(BravaTia.Server.DAL.Domain.Group group)
        {
            var responseMessage = new GroupDetailsResponse();
            // BaseDetails is copied without a null check, so the group must not be null.
            responseMessage.BaseDetails = BravaTia.Server.VO.GroupVO.CopyFrom(group);

            if (group.ParentGroups != null)
            {
                responseMessage.ParentGroups = new List<BravaTia.Server.VO.GroupVO>();

                foreach (var par in group.ParentGroups)
                {
                    // The built-in all-groups group is left out of the parent list, so a group
                    // whose only parent is that group gets an empty, non-null ParentGroups list.
                    if (par.ID == BravaTia.Server.DAL.Repositories.GroupRepository.BravaTiaAllGroupsGroup.ID) continue;
                    var parentResult = BravaTia.Server.VO.GroupVO.CopyFrom(par);
                    responseMessage.ParentGroups.Add(parentResult);
                }
            }

            return responseMessage;
        }

        #endregion

        #region Users

        internal static UsersResponse BuildUsersResponse(IList<DAL.Domain.User> users, long countUsers)
        {
            var resultUsers = new UsersResponse();
            // TotalNumOfUsers carries the full count for paging, while Users is filled only when
            // this page has at least one user and otherwise stays null.
            resultUsers.TotalNumOfUsers = countUsers;
            if (users != null && users.Count > 0)
            {
                resultUsers.Users = new List<Services.DataContracts.User>();
                foreach (var user in users)
                {
                    var userForResults = Services.DataContracts.User.CopyFrom(user);
                    resultUsers.Users.Add(userForResults);
                }
            }

            return resultUsers;
        }

        internal static UserDetailsResponse BuildUserDetailsResponse(DAL.Domain.User user, string customerName, RequestHeader display = null)
        {
            var resultUser = new UserDetailsResponse();
            resultUser.UserBaseDetails = Services.DataContracts.User.CopyFrom(user);

            // The default project and default group are copied only when set, so unset defaults
            // stay null in the response.
            if (user.DefaultProject != null)
            {
                resultUser.DefaultProject = ProjectDisplay.CopyFrom(user.DefaultProject, display);
            }

            if (user.DefaultGroup != null)
            {
                resultUser.DefaultGroup = VO.GroupVO.CopyFrom(user.DefaultGroup);
            }

            // Projects come from two sources. Projects assigned directly are marked deletable.
            // Projects reached through a group are added after them, marked not deletable and
            // tagged with the group name. Projects stays null only when both sources are null.
            if (user.Projects != null || user.ProjectsByGroups(customerName) != null)
            {
                if (user.Projects != null)
                {
                    resultUser.Projects = new List<ProjectDisplay>();
                    foreach (var entry in user.Projects)
                    {
                        var proj = ProjectDisplay.CopyFrom(entry, display);
                        proj.DeletionEnabled = true;
                        resultUser.Projects.Add(proj);
                    }
                }

                if (user.ProjectsByGroups(customerName) != null)
                {
                    // The list is created here when the user has no direct projects, so projects
                    // that come only through groups still have somewhere to go.
                    if (resultUser.Projects == null)
                        resultUser.Projects = new List<ProjectDisplay>();

                    foreach (var entry in user.ProjectsByGroups(customerName))
                    {
                        // Item1 of each entry is the project and Item2 is the group that grants
                        // it. The group name tells the user why the project cannot be removed.
                        var proj = ProjectDisplay.CopyFrom(entry.Item1, display);
                        proj.DeletionEnabled = false;
                        proj.AssociatedGroupName = entry.Item2.GroupName;
                        resultUser.Projects.Add(proj);
                    }
                }
            }

            if (user.Groups != null)
            {
                resultUser.Groups = new List<VO.GroupVO>();
                foreach (var entry in user.Groups)
                {
                    var group = VO.GroupVO.CopyFrom(entry);
                    resultUser.Groups.Add(group);
                }
            }
            return resultUser;
        }

        #endregion

        #region LmFiles

        internal static LMFilesResponse BuildLmFilesResponse(IList<LmFilesForDownload> files)
        {
            var response = new LMFilesResponse();
            try
            {
                // The download list is created inside the try block. Any exception while reading
                // the files, including a null list or a file without an LmHost, is caught and
                // leaves the items copied so far in place.
                response.LmFilesForDownload = new List<Services.DataContracts.LmFileForDownload>();

                foreach (var file in files)
                {
                    Services.DataContracts.LmFileForDownload LmFileForDownload = new Services.DataContracts.LmFileForDownload();
                    LmFileForDownload.FileId = file.Id;
                    LmFileForDownload.HostId = file.LmHost.ID;
                    LmFileForDownload.FileName = file.FileName;
                    LmFileForDownload.PathOnServer = file.PathOnHost;
                    response.LmFilesForDownload.Add(LmFileForDownload);
                }
            }
            catch (Exception e)
            {
                // A failure is returned as error code 9 with the exception's message and is not
                // rethrown, so callers must check Error and not only the list.
                response.Error = new Services.DataContracts.Error()
                {
                    Code = 9,
                    Message = e.Message
                };
                
            }
            return response;

        }

        #endregion

        #region Export

        /// <summary>
        /// The export function is called once, right away, on the calling thread. Its string result
        /// is returned as a link-type export, and its exceptions reach the caller.
        /// </summary>
        internal static T BuildExportResponse<T>(Func<string> func) where T : BaseResponse, new()
        {
            var response = new T();
            response.ExportString = func();
            response.ExportContentType = ExportContentType.Link;
            return response;
        }

        #endregion

        #region Security

        internal static BaseResponse BuildErrorMessage(MessageErrorCodes errorCode, string errorMessage)
        {
            // This is the same as the three-argument overload with no error parameters, so
            // Parameters is null.
            return BuildErrorMessage(errorCode, errorMessage, null);
        }

        internal static BaseResponse BuildErrorMessage(MessageErrorCodes errorCode, string errorMessage, List<KeyValueStringPair> errorParams)
        {
            // The enum error code is stored as its integer value in the response's Error.
            return new BaseResponse
            {
                Error = new Error
                {
                    Code = (int)errorCode,
                    Message = errorMessage,
                    Parameters = errorParams
                }
            };
        }

        internal static LoginFormSettingsResponse BuildLoginFormSettings(bool loginRequired, string sessionID, string userName, int? userID, 
            bool enableGuestAccount, VO.DefaultTimeZoneSettings defaultTimezoneSettings, bool allowTrustedAuthentication)
        {
            return new LoginFormSettingsResponse
            {
                UserAuthenticationRequired = loginRequired,
                SessionID = sessionID,
                UserName = userName,
                UserID = (userID.HasValue) ? userID.Value : -1,
                EnableGuestAccount = enableGuestAccount,
                UseDefaultTimeZone = (defaultTimezoneSettings != null) ? defaultTimezoneSettings.UseDefaultTimeZoneSetting : false,
                DefaultTimeZone = (defaultTimezoneSettings != null) ?  defaultTimezoneSettings.DefaultTimeZoneSetting : string.Empty,
                ShowWinAuth = allowTrustedAuthentication   
            };
        }

        internal static UserAuthenticationResponse BuildUserAuthenticationMessage(string sessionID, UserHeader userHeader)
        {
            if (userHeader == null)
                throw new ArgumentNullException("userHeader");

            // A null header is rejected first. A header without an ID gives UserID -1, the same
            // marker the login form settings use.
            return new UserAuthenticationResponse
            {
                SessionID = sessionID,
                UserID = userHeader.ID ?? -1,
                UserName = userHeader.UserName
            };
        }

        internal static UserResponse BuildUserMessage(UserHeader userHeader, string authenticationID)
        {
            if (userHeader == null)
                throw new ArgumentNullException("userHeader");


            // The header only has to be non-null. The reply always carries the fixed check value
            // "OK" along with the given authentication ID.
            return new UserResponse
            {
                Check = "OK",
                AuthenticationID = authenticationID
            };
        }

        internal static ResultResponse BuildResultMessage(bool value)
        {
            return new ResultResponse
            {
                Status = value
            };
        }

        internal static SetAdminResponse BuildSetAdminResponseMessage(string userAuthenticationID)
        {
            return new SetAdminResponse
            {
                UserAuthenticationID = userAuthenticationID
            };
        }

        internal static ResetPasswordResponse BuildResetPasswordMessage(UserHeader userHeader, string message, bool status)
        {
            if (userHeader == null)
                throw new ArgumentNullException("userHeader");


            // The header is checked for null before the status and message are returned as given.
            return new ResetPasswordResponse
            {
                Status = status,
                Message = message
            };
        }


        internal static SecuritySettingsResponse BuildSecuritySettingsResponseMessage(bool useACL, bool strongPasswordNeeded,
            int loginTimeout, bool notifyAdminByEmail, int maxPasswordAge, int passwordHistoryLength, int loginFailureAllowed,
            bool allowTrustedAuthentication, IList<string> trustedDomains)
        {
            // Each "enabled" flag comes from its count. A max password age of 0 turns off the age
            // check, while 90 turns it on with MaxPasswordAge 90. History length and allowed login
            // failures work the same way.
            return new SecuritySettingsResponse
            {
                UseACL = useACL,
                StrongPasswordNeeded = strongPasswordNeeded,
                LoginTimeout = loginTimeout,
                NotifyAdminByEmail = notifyAdminByEmail,
                CheckPasswordAge = maxPasswordAge > 0,
                MaxPasswordAge = maxPasswordAge,
                SavePasswordHistory = passwordHistoryLength > 0,
                PasswordHistoryLength = passwordHistoryLength,
                BlockOnLoginFailure = loginFailureAllowed > 0,
                LoginFailureAllowed = loginFailureAllowed,
                AllowTrustedAuthentication = allowTrustedAuthentication,
                TrustedDomains = trustedDomains
            };
        }

        #endregion
        
        #region CurrentlyConsumedLicenses
        internal static CurrentlyConsumedLicensesResponse BuildCurrentlyConsumedLicensesResponse(IList<VO.CurrentlyConsumedLicense> licenses, long total, RequestHeader requestHeader)
        {
            // The license view objects are changed in place and then copied into a new list for
            // the response. A null input gives a null Licenses list.
            if (licenses != null)
            {
                foreach (var license in licenses)
                {
                    string lingerDueDate;
                    // Only borrowed licenses (Borrowed equal to 1) get a linger due date, taken
                    // from GetLingerDueDate and formatted for the requester. All others get an
                    // empty string.
                    if (license.Borrowed == 1)
                    {
                        var lingerDueTime = TimeSpan.FromSeconds(license.LingerTime);
                        lingerDueDate = ConvertDate(license.GetLingerDueDate(), requestHeader, false);

                    }
                    else
                    {
                        lingerDueDate = "";
                    }

                    // LmStartTimeUTC is used only when it holds a real value, meaning it is
                    // neither unset (the default or SQL minimum date) nor Tools.FIRST_EXECUTION_TIME. Otherwise
                    // StartTimeUTC is used. If both are unset, the start time and duration are
                    // left as they were.
                    var licensedStartTimeUtc = !VO.CurrentlyConsumedLicense.IsUnset(license.LmStartTimeUTC) && license.LmStartTimeUTC != Shared.Public.Tools.FIRST_EXECUTION_TIME ? license.LmStartTimeUTC : license.StartTimeUTC;
                    // Duration is measured from the chosen start to the current UTC time. A
                    // license that started 90 seconds ago gives 90 total seconds, which
                    // ConvertDouble formats with the request header. The start time is then turned
                    // into the requester's time zone.
                    if (!VO.CurrentlyConsumedLicense.IsUnset(licensedStartTimeUtc))
                    {
                        DateTime currentTimeUtc = DateTime.UtcNow; 
                        var duration = currentTimeUtc.Subtract(licensedStartTimeUtc);
                        var durationString = ConvertDouble(duration.TotalSeconds, requestHeader);
                        license.StartTime = ConvertDateTimeFromUTCToSystemTimeZone(licensedStartTimeUtc, requestHeader);
                        license.Duration = durationString;
                    }
                    
                    license.LingerDueDate = lingerDueDate;

                    // A null or blank idle value becomes NOT_AVAILABLE. Otherwise it is read as a
                    // number of seconds.
                    if (license.UserIdleTime == null || license.UserIdleTime.Trim() == "")
                        license.UserIdleTime = NOT_AVAILABLE;
                    else
                        license.UserIdleTime = BuildDateFormatFromSeconds(license.UserIdleTime); //converts the seconds to a string in the format of 00:00:00

                    // For example, an IdleTime of "5400" seconds gives 1.5 hours before it is
                    // formatted. A value that is not numeric makes double.Parse throw.
                    license.IdleTime = license.IdleTime.IsNullOrWhiteSpace() ? NOT_AVAILABLE : ConvertDouble(double.Parse(license.IdleTime) / 3600, requestHeader) ; //It comes in seconds and we need it in hours.
                    // The last heartbeat is shown in the requester's time zone.
                    license.AgentUserLastHearbeat = ConvertDateTimeFromUTCToSystemTimeZone(license.AgentUserLastHearbeatUTC, requestHeader);

                }
            }

            return new CurrentlyConsumedLicensesResponse { TotalNumberOfLicenses = total, Licenses = (licenses == null) ? null : licenses.ToList() };
        }
        #endregion

        #region LicenseServers

        internal static LicenseServersResponse BuildLicenseServersResponse(IList<VO.LicenseServerStatistics> serverStats, RequestHeader requestHeader)
        {
            // The server entries are changed in place, and each of their two UTC status dates is
            // turned into the requester's time zone.
            if (!serverStats.IsNullOrEmpty())
            {
                foreach (var server in serverStats)
                {
                    server.RecentSuccessfulQueryDate = ConvertDateTimeFromUTCToSystemTimeZone(server.RecentSuccessfulQueryDateUTC, requestHeader);
                    server.ServerStatusDate = ConvertDateTimeFromUTCToSystemTimeZone(server.ServerStatusDateUTC, requestHeader);
                }
            }

            // The result is always a new list built from the input entries.
            return new LicenseServersResponse { Servers = serverStats.ToList() };
        }

        #endregion LicenseServers

        #region Licenses

        internal static LicensesResponse BuildLicensesResponse(IList<VO.FeatureStatistics> featuresList, long total)
        {
            if (featuresList != null)
            {
                foreach (var item in featuresList)
                {
                    // For entries that belong to a package, PackageID is replaced with the entry's
                    // LicenseId. Entries without a PackageID are left unchanged.
                    if (item.PackageID.HasValue)
                    {
                        item.PackageID = item.LicenseId;
                    }
                }
            }

            return new LicensesResponse 
            { 
                TotalNumberOfLicenses = total, 
                Licenses = featuresList == null ? null : featuresList.ToList() 
            };
        }

        internal static PackageLicensesResponse BuildPackageLicensesResponse(IList<VO.FeatureStatistics> featuresList)
        {
            // The entries are passed through unchanged in a new list. A null input gives a null
            // Licenses list.
            return new PackageLicensesResponse
            {
                Licenses = featuresList == null ? null : featuresList.ToList()
            };
        }

        public static SlimDateTime ConvertDateTimeFromUTCToSystemTimeZone(DateTime? dt, RequestHeader rh)
        {
            SlimDateTime result = null;
            // Returns null for a missing value, DateTime.MinValue, a header without time zone data
            // or a blank time format, so callers get null rather than a placeholder. The header
            // itself must not be null.
            if (dt.HasValue && dt.Value > DateTime.MinValue && rh.TimeZoneData != null && !string.IsNullOrWhiteSpace(rh.TimeFormat))
            {
                // The permanent-license expiration marker is kept as it is and not shifted by the
                // time zone, so it stays recognisable after conversion.
                result = new SlimDateTime(dt.Value == Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE ? dt.Value : TimeZoneInfo.ConvertTimeFromUtc(dt.Value, rh.TimeZoneData), rh.TimeFormat);
            }
            return result;
        }

        public static SlimDateTime ConvertDateTimeFromUTC(DateTime? dt, string timeZone, string timeFormat)
        {
            SlimDateTime result = null;
            if (dt.HasValue && dt.Value > DateTime.MinValue && timeZone != null && !string.IsNullOrWhiteSpace(timeFormat))
            {
                // The zone is looked up by its system ID. An unknown ID makes
                // TimeZoneInfo.FindSystemTimeZoneById throw TimeZoneNotFoundException. Like the
                // overload above, it leaves the permanent-expiration marker unchanged.
                var timeZoneData = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                result = new SlimDateTime(dt.Value == Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE ? dt.Value : TimeZoneInfo.ConvertTimeFromUtc(dt.Value, timeZoneData), timeFormat);
            }
            return result;
        }
        #endregion

        #region LicensesActivity
        internal static LicensesActivityResponse BuilLicensesActivityResponse(IList<VO.LicenseActivityResponse> responses, long total, RequestHeader requestHeader, bool considerWorkHours, bool isExport, DateTime? filterStartTimeUTC, DateTime? filterEndTimeUTC, bool useACL, BravaTia.Server.DAL.ACL.Domain.LoginSession session, string custName)
        {
            if (responses != null && responses.Count > 0)
            {
                if (considerWorkHours)
                {
                    var weekDayRepo = new JALDERENWeekDayRepository(custName);
                    weekDayRepo.GetList();
                }

                foreach (var response in responses)
                {
                    // Start and end times are shown in the requester's time zone. Either one
                    // becomes null when its UTC value is missing.
                    response.StartTime = ConvertDateTimeFromUTCToSystemTimeZone(response.StartTimeUTC, requestHeader);
                    response.EndTime = ConvertDateTimeFromUTCToSystemTimeZone(response.EndTimeUTC, requestHeader);
                    // Each usage figure is rounded on its own through RoundDouble.
                    response.UsageTime= RoundDouble(response.UsageTime);
                    response.FilterUsageTime = RoundDouble(response.FilterUsageTime);
                    // The token fields are rounded from their own TokenUsageTime and
                    // TokenFilterUsageTime values.
                    response.TokenUsageTime = RoundDouble(response.TokenUsageTime);
                    response.TokenFilterUsageTime = RoundDouble(response.TokenFilterUsageTime);
                    // The idle value comes in seconds and is divided by 3600 to give hours, so
                    // "7200" gives 2. Blank values show NOT_AVAILABLE.
                    response.IdleTime = response.IdleTime.IsNullOrWhiteSpace() ? NOT_AVAILABLE : ConvertDouble(double.Parse(response.IdleTime) / 3600, requestHeader);
                }
            }

            return new LicensesActivityResponse { TotalNumberOfLicensesActivities = total, LicensesActivities = (responses == null) ? null : responses.ToList() };
        }

        internal static LicensesActivityByGroupResponse BuilLicensesActivityByGroupResponse(BravaTia.Shared.Enums.MessageTypes messageType, VO.UserUsageRequest request, IList<VO.LicenseActivityByGroupResponse> responses, long total)
        {
            string field = null;

            if (responses != null && responses.Count > 0)
            {
                foreach (var response in responses)
                {
                    // Each row starts with its own group-by value. Only an empty value is
                    // replaced, with a placeholder that depends on the request's grouping.
                    field = response.GroupByField;

                    // Empty values get "UNGROUPED" when grouping by group and "NO PROJECT" when
                    // grouping by project. For any other grouping an empty value stays as it is.
                    if (request.GroupBy == "Group" && string.IsNullOrEmpty(response.GroupByField))
                    {
                        field = "UNGROUPED";
                    }
                    else if (request.GroupBy == "Project" && string.IsNullOrEmpty(response.GroupByField))
                    {
                        field = "NO PROJECT";
                    }

                    response.GroupByField = field;
                    // All four usage figures are rounded the same way as in the per-activity
                    // builder.
                    response.UsageTime = RoundDouble(response.UsageTime);
                    response.TokenUsageTime = RoundDouble(response.TokenUsageTime);
                    response.FilterUsageTime = RoundDouble(response.FilterUsageTime);
                    response.TokenFilterUsageTime = RoundDouble(response.TokenFilterUsageTime);
                }
            }

            return new LicensesActivityByGroupResponse { TotalNumOfLicensesActivities = total, LicensesActivities = (responses == null) ? null : responses.ToList() };
        }

        internal static LicensesTotalUsageTimeResponse BuildLicensesTotalUsageTimeResponse(IList<VO.LicenseActivityTotalDurationResponse> responses)
        {
            var result = new LicensesTotalUsageTimeResponse();

            if (responses != null && responses.Count > 0)
            {
                // Only the first entry is read, since the total-duration query is expected to
                // return a single summary row. Any later rows are skipped.
                var response = responses.First();
                result.UsageTime = RoundDouble(response.UsageTime);
                result.TokenUsageTime = RoundDouble(response.TokenUsageTime);
                result.FilterUsageTime = RoundDouble(response.FilterUsageTime);
                result.TokenFilterUsageTime = RoundDouble(response.TokenFilterUsageTime);
            }

            return result;
        }

        internal static LicensesActivityGroupColumnsResponse BuildLicenseActivityGroupColumnsMessage(IList<string> columns)
        {
            return new LicensesActivityGroupColumnsResponse
            {
                Columns = columns
            };
        }
        #endregion

        #region LicensesProcurement

        internal static LicensesProcurementResponse BuildLicenseProcurementResponse(IList<DAL.Domain.LicenseProcurement> licenses, long total, RequestHeader requestHeader, bool isExport)
        {
            // The result list is always created, so the response has an empty, non-null list when
            // there are no licenses.
            var result = new List<Services.DataContracts.LicenseProcurement>();

            if (licenses != null && licenses.Count > 0)
            {
                foreach (var license in licenses)
                {
                    // Most descriptive fields come from the parent license and its parent server,
                    // so both must be loaded. ProductName is null when the parent license has no
                    // description object.
                    var lProc = new Services.DataContracts.LicenseProcurement()
                    {
                        ID = license.ID,
                        Server = license.ParentLicense.ParentServer.Description,
                        Vendor = license.ParentLicense.Vendor,
                        FeatureName = license.ParentLicense.Name,
                        HostIDs = license.ParentLicense.HostIDs,
                        ProductName = license.ParentLicense.DescriptionObj == null ? null : license.ParentLicense.DescriptionObj.Description,
                        AssetInfo = license.AssetInfo,
                    };

                    // The issue, start and expiration dates are turned into the requester's time
                    // zone, and each is null when its stored value is missing.
                    lProc.IssuedDate = ConvertDateTimeFromUTCToSystemTimeZone(license.Issued, requestHeader);
                    lProc.StartDate = ConvertDateTimeFromUTCToSystemTimeZone(license.StartDate, requestHeader);
                    lProc.ExpirationDate = ConvertDateTimeFromUTCToSystemTimeZone(license.ExpirationDate, requestHeader);
                    lProc.Quantity = license.Quantity;
                    lProc.Version = license.ParentLicense.Version;
                    lProc.VendorString = license.ParentLicense.VendorString;
                    lProc.VendorInfo = license.VendorInfo;
                    lProc.Notice = license.Notice;
                    lProc.LicenseType = license.ParentLicense.LicenseType;
                    // A license counts as a package when its parent's PackageID equals 0.
                    lProc.IsPackage = (license.ParentLicense.PackageID == 0);
                    lProc.SN = license.SN;
                    lProc.ComponentsInfo = license.ComponentsInfo;

                    // A license is close to expiration when 7 days or fewer remain, which includes
                    // licenses that have already expired, since those give a negative difference.
                    // With 3.5 days left the flag is true, and with no expiration date it is
                    // false.
                    lProc.IsCloseToExpiration = (license.ExpirationDate != null) ? (license.ExpirationDate - DateTime.UtcNow).Value.TotalDays <= 7 : false;
                    // A license is future when it is issued after, or starts after, the current
                    // UTC time.
                    lProc.IsFuture = (license.Issued > DateTime.UtcNow || license.StartDate > DateTime.UtcNow);
                    
                    result.Add(lProc);
                }
            }
            return new LicensesProcurementResponse
            {
                LicensesProcurements = result,
                TotalNumberOfLicensesProcurements = total
            };
        }
        #endregion

        #region LicenseReporting

        internal static FeatureUsageStatusResponse BuildFeatureUsageStatusResponse(List<VO.SelectedStatisticsResponse> responseList)
        {
            return new FeatureUsageStatusResponse { FeaturesUsageStatuses = responseList };
        }

        internal static GetUnmanagedVendorResponse BuildGetUnlicensedVendorResponse(List<UnmanagedVendor> unlicVendorList, int unmanagedProcessesLeft, int TotalUnmanagedProcesses)
        {
            // The vendor list and the allowed and total counts of unmanaged processes are passed
            // through unchanged.
            return new GetUnmanagedVendorResponse { Vendors = unlicVendorList, UnmanagedProcessesAllowed = unmanagedProcessesLeft, TotalUnmanagedProcesses = TotalUnmanagedProcesses };
        }
        #endregion

        #region Projects
        internal static ProjectsListResponse BuildProjectsListResponse(IList<Project> responses, RequestHeader display, int total)
        {
            var result = new ProjectsListResponse();

            if (responses != null && responses.Count > 0)
            {
                result.Projects = new List<ProjectDisplay>();
                foreach (var project in responses)
                {
                    // Each project is copied through ProjectDisplay.CopyFrom with the display
                    // header.
                    var proj = ProjectDisplay.CopyFrom(project, display);

                    result.Projects.Add(proj);
                }
                // Total is set only when this page has projects. An empty or null input leaves
                // both Total and Projects at their defaults.
                result.Total = total;
            }

            return result;
        }
        #endregion
#region TokenFlex

        internal static TokenFlex.TokenFlexUsageResponse BuildTokenFlexUsageResponse(IList<BravaTia.Server.VO.TokenFlex.TokenFlexAggregatedUsage> usages, int? totalCount, TokenFlex.TokenFlexUsageRequest request, RequestHeader reqHeader)
        {
            var response = new TokenFlex.TokenFlexUsageResponse();

            if (!usages.IsNullOrEmpty())
            {
                // A null totalCount falls back to the number of rows on hand, so 20 usages with no
                // total give TotalCount 20. An empty input leaves TotalCount at its default.
                response.TotalCount = totalCount ?? usages.Count;

                foreach (var usage in usages)
                {

                    if (request.GroupByPeriod == TokenFlexGroupByPeriod.Day)
                    {
                        // The period label depends on the requested grouping. For a day it is the
                        // usage date in the request's date format.
                        usage.GroupByPeriod = usage.UsageDate.ToString(reqHeader.DateFormat);
                    }
                    else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Week)
                    {
                        // A week is shown as its first day and that day plus six, both in the
                        // request's date format. This gives a label covering seven days.
                        usage.GroupByPeriod = usage.UsageWeekOfYear.ToString(reqHeader.DateFormat) + " - " + usage.UsageWeekOfYear.AddDays(6).ToString(reqHeader.DateFormat);
                    }
                    else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Month)
                    {
                        // A month uses the invariant English month name followed by the year, so
                        // month 3 reads "March" and then the year number.
                        usage.GroupByPeriod = string.Format("{0} {1}", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(usage.UsageMonthOfYear), usage.UsageYear);
                    }
                    else if (request.GroupByPeriod == TokenFlexGroupByPeriod.Year)
                    {
                        usage.GroupByPeriod = usage.UsageYear.ToString();
                    }

                    // The deprecation date is turned for display only when grouping by manageable
                    // usage items. Other groupings keep whatever DeprecatedDate the row already
                    // had.
                    if (request.GroupByType == TokenFlexGroupByType.ManageableUsageItems)
                    {
                        usage.DeprecatedDate = ConvertDateTimeFromUTCToSystemTimeZone(usage.DateTo, reqHeader);
                    }
                }
            }

            // The same list, now changed in place, is returned, including when it is empty or
            // null.
            response.Usages = usages;
            return response;
        }

        internal static TokenFlex.TokenFlexDoubleConsumptionResponse BuildTokenFlexDoubleConsumptionResponse(IList<BravaTia.Server.VO.TokenFlex.TokenFlexDoubleConsumption> consumptions, int? totalCount, int graceTime, RequestHeader reqHeader)
        {
            var response = new TokenFlex.TokenFlexDoubleConsumptionResponse();

            if (!consumptions.IsNullOrEmpty())
            {
                response.TotalCount = totalCount ?? consumptions.Count;

                foreach (var consumption in consumptions)
                {
                    // The reduction date is already in server time, so it is wrapped with the
                    // request's date format and not converted.
                    consumption.ReductionDate = new Shared.VO.SlimDateTime(consumption.ReductionDateServerTime, reqHeader.DateFormat);
                    // The charge dates are converted with the license server's own time zone ID
                    // and not with the requester's, so they show the server's local time.
                    consumption.FirstChargeDate = ConvertDateTimeFromUTC(consumption.FirstChargeDateUTC, consumption.LicenseServerTimeZone, reqHeader.TimeFormat);
                    if (consumption.SecondChargeDateUTC == null)
                    {
                        // When no second charge has been recorded, it is estimated as the
                        // reduction time plus graceTime seconds, for example plus 300 seconds, and
                        // shown without any time zone conversion.
                        consumption.SecondChargeDate = new Shared.VO.SlimDateTime(consumption.ReductionDateServerTime.AddSeconds(graceTime), reqHeader.TimeFormat);
                    }
                    else
                    {
                        consumption.SecondChargeDate = ConvertDateTimeFromUTC(consumption.SecondChargeDateUTC, consumption.LicenseServerTimeZone, reqHeader.TimeFormat);
                    }
                    // The deprecation date, if any, is shown in the requester's time zone.
                    consumption.DeprecatedDate = ConvertDateTimeFromUTCToSystemTimeZone(consumption.DateTo, reqHeader);                    
                }
            }

            response.DoubleConsumptions = consumptions;
            return response;
        }

        internal static TokenFlex.VendorDistinctFamiliesResponse BuildVendorDistinctFamiliesResponse(IList<BravaTia.Server.VO.TokenFlex.TokenFlexDistinctFamily> families, RequestHeader reqHeader)
        {
            var response = new TokenFlex.VendorDistinctFamiliesResponse();

            if (!families.IsNullOrEmpty())
            {
                foreach (var family in families)
                {
                    // Only each family's deprecation date is changed. The families list is then
                    // returned as given.
                    family.DeprecatedDate = ConvertDateTimeFromUTCToSystemTimeZone(family.DateTo, reqHeader);
                }
            }
            response.Families = families;
            return response;
        }

        #endregion
    }
}
