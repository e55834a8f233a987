/*
 * Serves the server's administrative WCF operations by forwarding each request to a
 * RequestProcessor method through helpers inherited from BaseAPI. Every public method gives
 * PerformRequest three things: the request, a MessageTypes tag and a lambda. When the processor
 * needs more than the request, RequestProcessFuncParamType values follow the lambda, and the
 * lambda takes one extra argument for each listed value. Those values cover a login session, a
 * deny-servers list, an ACL setting, a live-monitoring setting and the client IP. A few lambdas
 * read the client IP or message headers straight from OperationContext.Current. The TokenFlex
 * computation alone goes through PerformRequestAsync and is awaited, and the class's only field is
 * a static logger used just by those OperationContext calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.Services.OperationContracts;
using SeltaNo.Shared.Wcf;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.Services.Implementations
{
    /// <summary>
    /// AdminAPI declares no instance fields. Whatever a call needs beyond its request comes from
    /// the inherited BaseAPI members and from RequestProcessor, so instances can be created or
    /// reused without carrying data between calls.
    /// </summary>
    public class AdminAPI : BaseAPI, IAdminAPI
    {
        /// <summary>
        /// The logger is static, so one instance serves every AdminAPI object. It is created for
        /// typeof(BaseAPI), so its entries carry that logger name. This class uses it only as the
        /// argument to the ClientIp and Headers calls on OperationContext.Current.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BaseAPI));

        #region IAdminAPI implementation

        /// <summary>
        /// Methods with a single-argument lambda, like this one, list no
        /// RequestProcessFuncParamType values. The processor therefore gets no session,
        /// deny-servers list, ACL or live-monitoring value, and no client IP, from PerformRequest.
        /// </summary>
        public ResultResponse IsUserInAdminRole(IsUserInAdminRoleRequest request)
        {
           return PerformRequest(request, MessageTypes.IF_USER_IN_ADMIN_ROLE_REQUEST,
                a => RequestProcessor.IsUserInAdminRole(a));
        }

        /// <summary>
        /// Only the request reaches ProcessSetAdmin. Nothing in this wrapper checks who may change
        /// admin rights, so any such rule must be kept inside PerformRequest or the processor.
        /// </summary>
        public SetAdminResponse SetAdmin(SetAdminRequest request)
        {
            return PerformRequest(request, MessageTypes.SET_ADMIN_REQUEST, a => RequestProcessor.ProcessSetAdmin(a));
        }

        /// <summary>
        /// SendSupportSummaryReport and GetSupportSummaryReport further down are separate
        /// operations with different message tags. Neither receives anything beyond the request.
        /// </summary>
        public ResultResponse SendSupportSummaryReport(SendSupportSummaryReportRequest request)
        {
            return PerformRequest(request, MessageTypes.SEND_SUPPORT_SUMMARY_REPORT_REQUEST,
                a => RequestProcessor.SendSupportSummaryReport(a));
        }

        public ResultResponse SetLoggerConfigFile(SetLoggerConfigFileRequest request)
        {
            return PerformRequest(request, MessageTypes.SET_LOGGER_CONFIG_FILE_REQUEST,
                s => RequestProcessor.SetLoggerConfigFile(s));
        }

        /// <summary>
        /// The parameter is a plain BaseRequest. The processor can use only the fields every
        /// request shares, which fits a read that needs no operation-specific input.
        /// </summary>
        public DefaultTimeZoneSettingsResponse GetDefaultTimeZoneSettings(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_DEFAULT_TIME_ZONE_SETTINGS_REQUEST,
                a => RequestProcessor.ProcessGetDefaultTimeZoneSettings(a));
        }

        /// <summary>
        /// GetAllSecuritySettings and UpdateSecuritySettings below form a read/write pair. Both
        /// forward only the request, with no session or ACL value added.
        /// </summary>
        public SecuritySettingsResponse GetAllSecuritySettings(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_SECURITY_SETTINGS_REQUEST,
                a => RequestProcessor.GetAllSecuritySettings(a));
        }

        public ResultResponse UpdateSecuritySettings(UpdateSecuritySettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.UPDATE_SECURITY_SETTINGS_REQUEST,
                a => RequestProcessor.UpdateSecuritySettings(a));
        }

        public ImportUsersResponse ImportUsers(ImportUsersRequest request)
        {
            return PerformRequest(request, MessageTypes.IMPORT_USERS_REQUEST, a => RequestProcessor.ProcessImportUsers(a));
        }

        /// <summary>
        /// DenyServersList is the single extra value here. The lambda's second argument s receives
        /// whatever PerformRequest supplies for that type, and
        /// RequestProcessor.GetLicenseServersList takes it alongside the request.
        /// </summary>
        public LicenseServersListResponse GetLicenseServersList(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_LICENSE_SERVERS_LIST_REQUEST,
                (a, s) => RequestProcessor.GetLicenseServersList(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        /// <summary>
        /// UseACL fills the lambda's second argument, named isLM here. The client IP is not
        /// requested through ClientIPAddress; the lambda reads it from OperationContext.Current
        /// when PerformRequest invokes it. Current is set only on a thread running a WCF operation,
        /// so the lambda must run inside that operation's context.
        /// </summary>
        public LoginFormSettingsResponse GetLoginFormSettings(LoginFormSettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.LOGIN_FORM_SETTINGS_GET_REQUEST,
                (a, isLM) => RequestProcessor.ProcessGetLoginFormSettings(a, isLM, OperationContext.Current.ClientIp(_logger)), RequestProcessFuncParamType.UseACL);
        }

        public ResultResponse AddUserEmail(AddUserEmailRequest request)
        {
            return PerformRequest(request, MessageTypes.ADD_USER_EMAIL_REQUEST, a => RequestProcessor.AddUserEmail(a));
        }

        /// <summary>
        /// Here the IP comes in as the lambda's second argument, supplied by PerformRequest for
        /// ClientIPAddress rather than read in the lambda. Four methods in this class take the IP
        /// this way: this one, PerformUserAuthentication, ChangePassword and ResetPasswordUI.
        /// </summary>
        public UserAuthenticationResponse CheckVerificationCode(CheckVerificationCodeRequest request)
        {
            return PerformRequest(request, MessageTypes.CHECK_VERIFICATION_CODE_REQUEST,(a, ip) => RequestProcessor.VerifyVerificationCode(a, ip),RequestProcessFuncParamType.ClientIPAddress);
        }

        public ResultResponse CheckStrongPasswordOn(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.CHECK_STRONG_PASSWORD_REQUEST, a => RequestProcessor.IsStrongPasswordOn(a));
        }

        public UserAuthenticationResponse PerformUserAuthentication(UserAuthenticationRequest request)
        {
            return PerformRequest(request, MessageTypes.USER_AUTHENTICATION_REQUEST, (a, ip) => RequestProcessor.ProcessUserAuthentication(a, ip), RequestProcessFuncParamType.ClientIPAddress);
        }

        /// <summary>
        /// CheckUser takes the same UserAuthenticationRequest as PerformUserAuthentication. It
        /// lists no ClientIPAddress, so no IP reaches RequestProcessor.CheckUser, and it returns a
        /// UserResponse instead of a UserAuthenticationResponse.
        /// </summary>
        public UserResponse CheckUser(UserAuthenticationRequest request)
        {
            return PerformRequest(request, MessageTypes.CHECK_USER_REQUEST, a => RequestProcessor.CheckUser(a));
        }

        /// <summary>
        /// Despite the LOGIN_FORM_TEST_SETTINGS tag, this only fetches a test outcome.
        /// TestEmailSettings further down is the call that runs the email test itself.
        /// </summary>
        public ResultResponse GetEmailSettingsTestResult(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.LOGIN_FORM_TEST_SETTINGS_GET_RESULT_REQUEST, a => RequestProcessor.GetEmailSettingsTestResult(a));
        }

        public ResultResponse UpdateDefaultTimeZoneSettings(UpdateDefaultTimeZoneSettingRequest  request)
        {
            // The explicit empty List asks PerformRequest for no extra values. That matches the
            // one-argument lambda, so the processor receives only the request.
            return PerformRequest(request, MessageTypes.UPDATE_DEFAULT_TIME_ZONE_SETTINGS_REQUEST, a => RequestProcessor.UpdateDefaultTimeZoneSettings(a), new List<RequestProcessFuncParamType>());
        }

        /// <summary>
        /// Password change and reset both take the IP through ClientIPAddress. The processor can
        /// therefore relate the operation to the caller's address without reading OperationContext
        /// itself.
        /// </summary>
        public UserAuthenticationResponse ChangePassword(ChangePasswordRequest request)
        {
            return PerformRequest(request, MessageTypes.CHANGE_PASSWORD_REQUEST, (a, ip) => RequestProcessor.ProcessChangePassword(a, ip), RequestProcessFuncParamType.ClientIPAddress);
        }

        public ResetPasswordResponse ResetPasswordUI(ResetPasswordRequest request)
        {
            return PerformRequest(request, MessageTypes.USER_PASSWORD_RESET_REQUEST, (a, ip) => RequestProcessor.ProcessResetPassword(a, ip), RequestProcessFuncParamType.ClientIPAddress);
        }

        public CurrentlyConsumedLicensesResponse GetCurrentlyConsumedLicenses(CurrentlyConsumedLicensesRequest request)
        {
            // The three param types are listed as DenyServersList, UseACL, LoginSession. The
            // lambda's extra arguments follow the same order: denyServersList, isLM, sess. When
            // changing either list, keep the other in step so each value reaches the intended
            // processor parameter.
            return PerformRequest(request, MessageTypes.ACTIVE_PRODUCTS_2_REQUEST,
                (a, denyServersList, isLM, sess) => RequestProcessor.ProcessActiveProducts2Request(a, denyServersList, isLM, sess),
                RequestProcessFuncParamType.DenyServersList, RequestProcessFuncParamType.UseACL,
                RequestProcessFuncParamType.LoginSession);
        }

        public LicenseServersResponse GetLicenseServers(GetLicenseServersRequest request)
        {
           // This uses a different order from GetCurrentlyConsumedLicenses: LoginSession first,
           // then UseACL, then DenyServersList. That order matches the lambda's sess, isLM,
           // denyServersList, which are passed straight through to
           // ProcessServersStatistics2Request.
           return PerformRequest(request, MessageTypes.LICENSE_SERVERS_STATISTICS_2_REQUEST, (a, sess, isLM, denyServersList) => RequestProcessor.ProcessServersStatistics2Request(a, sess, isLM, denyServersList),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL,
                RequestProcessFuncParamType.DenyServersList);
        }

        public BaseResponse ApproveLicenseServer(ApproveLicenseServerRequest request)
        {
            // ApproveLicenseServer and IgnoreLicenseServer share one shape. Each passes the
            // session and the UseACL value (named isLM) and returns a BaseResponse, differing only
            // in tag and processor method.
            return PerformRequest(request, MessageTypes.APPROVE_LICENSE_SERVER,
                (a, sess, isLM) => RequestProcessor.ProcessApproveLicenseServer(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public BaseResponse IgnoreLicenseServer(IgnoreLicenseServerRequest request)
        {
            return PerformRequest(request, MessageTypes.IGNORE_LICENSE_SERVER,
                (a, sess, isLM) => RequestProcessor.ProcessIgnoreLicenseServer(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public LicensesResponse GetLicenses(LicenseInfoRequest request)
        {
            // A deny-servers list is the only extra value, the same shape used by
            // GetLicensesProcurement and GetFeatureUsageStatus.
            return PerformRequest(request, MessageTypes.LICENSE_INFO_2_REQUEST, (a, s) => RequestProcessor.ProcessLicenseInfo2Request(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public PackageLicensesResponse GetPackageLicenses(PackageLicensesRequest request)
        {
            return PerformRequest(request, MessageTypes.PACKAGE_LICENSES_GET_REQUEST, a => RequestProcessor.ProcessPackageLicensesRequest(a));
        }

        public LicensesActivityResponse GetLicensesActivity(UserUsageRequest request)
        {
            // Four extras are listed in order: IsLiveMonitoringVersion, DenyServersList, UseACL,
            // LoginSession. Here isLM sits in the IsLiveMonitoringVersion slot and isACL in the
            // UseACL slot. In other methods isLM fills the UseACL slot, so rely on each method's
            // param-type list rather than the lambda names.
            return PerformRequest(request, MessageTypes.USER_USAGE_2_REQUEST,
                (a, isLM, denyServersList, isACL, sess) => RequestProcessor.ProcessUserUsage2Request(a, isLM, denyServersList, isACL, sess),
                RequestProcessFuncParamType.IsLiveMonitoringVersion, RequestProcessFuncParamType.DenyServersList,
                RequestProcessFuncParamType.UseACL, RequestProcessFuncParamType.LoginSession);
        }

        public LicensesActivityByGroupResponse GetLicensesActivityByGroup(UserUsageRequest request)
        {
            // This has the same request type and four-value list as GetLicensesActivity. Only the
            // message tag, the processor method and the grouped response type differ.
            return PerformRequest(request, MessageTypes.LICENSE_ACTIVITY_GROUP_REQUEST,
                (a, isLM, denyServersList, isACL, sess) => RequestProcessor.ProcessLicenseActivityByGroupRequest(a, isLM, denyServersList, isACL, sess),
                RequestProcessFuncParamType.IsLiveMonitoringVersion, RequestProcessFuncParamType.DenyServersList,
                RequestProcessFuncParamType.UseACL, RequestProcessFuncParamType.LoginSession);
        }

        public LicensesTotalUsageTimeResponse GetLicensesTotalUsageTime(UserUsageRequest request)
        {
            // Only the first two of the activity extras are used here: the live-monitoring value
            // and the deny list, with no ACL value and no session.
            return PerformRequest(request, MessageTypes.USER_USAGE_TOTAL_USAGE_TIME_REQUEST, (a, isLM, denyServersList) => RequestProcessor.ProcessTotalLicenseUsageDurationRequest(a, isLM, denyServersList),
                RequestProcessFuncParamType.IsLiveMonitoringVersion, RequestProcessFuncParamType.DenyServersList);
        }

        public LicensesActivityGroupColumnsResponse GetLicensesActivityGroupColumns(BaseRequest request)
        {
            // Two extras, UseACL then LoginSession, so isLM here carries the UseACL value and sess
            // the session. The input is a plain BaseRequest, so the session and ACL value are the
            // only caller-specific data available to the processor.
            return PerformRequest(request, MessageTypes.GET_LICENSES_ACTIVITY_GROUP_COLUMNS_REQUEST,
                (a, isLM, sess) => RequestProcessor.ProcessLicenseActivityGroupColumns(a, isLM, sess),
                RequestProcessFuncParamType.UseACL, RequestProcessFuncParamType.LoginSession);
        }

        public LicensesProcurementResponse GetLicensesProcurement(LicensesProcurementRequest request)
        {
            return PerformRequest(request, MessageTypes.LICENSES_PROCUREMENT_GET_REQUEST, (a, s) => RequestProcessor.ProcessGetLicenseProcurement(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        /// <summary>
        /// The declared return is BaseResponse. Whatever report data the processor adds is typed
        /// only as that base contract at this layer.
        /// </summary>
        public BaseResponse GetSupportSummaryReport(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.SUPPORT_SUMMARY_REPORT_GET_REPORT_REQUEST, a => RequestProcessor.GetSupportSummaryReportRequest(a));
        }

        public FeatureUsageStatusResponse GetFeatureUsageStatus(FeatureUsageStatusRequest request)
        {
            return PerformRequest(request, MessageTypes.FEATURE_USAGE_GET_REQUEST, (a, s) => RequestProcessor.ProcessGetFeatureUsageStatistics(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public AlertsRulesResponse GetAlertsRules(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_RULES_GET_REQUEST, a => RequestProcessor.ProcessGetAlertsRules(a));
        }

        /// <summary>
        /// Add, Update and Delete all take an AlertRuleRequest and differ only in tag and processor
        /// method. Add alone returns an AlertRuleResponse, while Update and Delete return
        /// BaseResponse.
        /// </summary>
        public AlertRuleResponse AddAlertRule(AlertRuleRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_RULE_ADD_REQUEST, a => RequestProcessor.ProcessAddAlertRule(a));
        }

        public BaseResponse UpdateAlertRule(AlertRuleRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_RULE_UDPATE_REQUEST, a => RequestProcessor.ProcessUpdateAlertRule(a));
        }

        public BaseResponse DeleteAlertRule(AlertRuleRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_RULE_DELETE_REQUEST, a => RequestProcessor.ProcessDeleteAlertRule(a));
        }

        public AlertRuleComponentsResponse GetAlertRuleComponents(AlertRuleComponentsRequest request)
        {
            // Reading and updating rule components use different request types:
            // AlertRuleComponentsRequest here, UpdateAlertRuleComponentsDataRequest for the
            // update.
            return PerformRequest(request, MessageTypes.ALERT_RULE_COMPONENTS_GET_REQUEST, a => RequestProcessor.ProcessGetAlertRuleComponents(a));
        }

        public BaseResponse UpdateAlertRuleComponents(UpdateAlertRuleComponentsDataRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_RULE_COMPONENTS_UPDATE_REQUEST,
                a => RequestProcessor.ProcessUpdateAlertRuleComponents(a));
        }

        public AlertRuleConditionDefinitionsResponse GetAlertRuleConditionDefinitions(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_RULE_CONDITION_DEFINITIONS_GET_REQUEST, a => RequestProcessor.ProcessGetAlertRuleConditionDefinitions(a));
        }

        /// <summary>
        /// The email-notification settings pair forwards only the request, unlike the Email/SMS
        /// settings pair below, which also receives session and UseACL values.
        /// </summary>
        public EmailNotificationsSettingsResponse GetEmailNotificationsSettings(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_EMAIL_NOTIFICATIONS_SETTINGS_REQUEST, a => RequestProcessor.GetEmailNotificationsSettings(a));
        }

        public ResultResponse UpdateEmailNotificationsSettings(UpdateEmailNotificationsSettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.UPDATE_EMAIL_NOTIFICATIONS_SETTINGS_REQUEST, a => RequestProcessor.UpdateEmailNotificationsSettings(a));
        }
        
        public EmailSMSSettingsResponse GetEmailSMSSettings(BaseRequest request)
        {
            // GetEmailSMSSettings and UpdateEmailSMSSettings both list LoginSession then UseACL.
            // The lambda's sess and isLM receive those in that order.
            return PerformRequest(request, MessageTypes.EMAIL_SMS_SETTINGS_GET_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessGetEmailSMSSettings(a, sess, isLM), RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public BaseResponse UpdateEmailSMSSettings(UpdateEmailSMSSettingsDataRequest request)
        {
            return PerformRequest(request, MessageTypes.EMAIL_SMS_SETTINGS_UPDATE_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessUpdateEmailSMSSettings(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }
        /// <summary>
        /// The two test operations carry no session or ACL value, unlike the settings read and
        /// update above. Only the request's own fields reach the processor.
        /// </summary>
        public BaseResponse TestEmailSettings(EmailSettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.EMAIL_TEST_SETTINGS_REQUEST, a => RequestProcessor.ProcessTestEmailSettings(a));
        }

        public BaseResponse TestSMSSettings(TestSmsSettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.SMS_TEST_SETTINGS_REQUEST, a => RequestProcessor.ProcessTestSmsSettings(a));
        }

        public PortsSettingsResponse GetPortsSettings(BaseRequest request)
        {
            // GetPortsSettings uses the same session and UseACL extras as the Email/SMS settings
            // calls.
            return PerformRequest(request, MessageTypes.PORTS_SETTINGS_GET_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessGetPortsSettings(a, sess, isLM), RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public AlertDescriptionResponse GetAlertDescription(AlertDescriptionRequest request)
        {
            return PerformRequest(request, MessageTypes.ALERT_DESCRIPTION_GET_REQUEST, a => RequestProcessor.ProcessGetAlertDescription(a));
        }

        public BravaTiaLicenseOverviewResponse GetBravaTiaLicenseOverview(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.BRAVATIA_LICENSE_GET_OVERVIEW_REQUEST, a => RequestProcessor.ProcessGetBravaTiaLicenseOverview(a));
        }

        /// <summary>
        /// None of the file-fetch operations request extra values. Listing, downloading, status,
        /// and reading or writing config each depend only on their request.
        /// </summary>
        public LMFilesResponse GetFileFetchAvailableLicenseManagerFiles(GetLmFilesRequest request)
        {
            return PerformRequest(request, MessageTypes.FILE_FETCH_FETCH_LM_FILES_REQUEST_REQUEST, a => RequestProcessor.ProcessGetLmFiles(a));
        }

        public DownloadLmFileResponse FileFetchSpecificFile(DownloadLmFileRequest request)
        {
            return PerformRequest(request, MessageTypes.FILE_FETCH_DOWNLOAD_LM_FILE_REQUEST, a => RequestProcessor.ProcessDownloadFile(a));
        }

        public FileFetchStatusResponse GetFileFetchFetchingStatus(FileFetchStatusRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_FILE_FETCHING_STATUS_REQUEST, a => RequestProcessor.GetFileFetchStatus(a));
        }

        public GetFileFetchConfigResponse GetFileFetchConfig(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.FILE_FETCH_CONFIG_GET_REQUEST, a => RequestProcessor.GetFileFetchConfig(a));
        }

        public UpdateFileFetchConfigResponse UpdateFileFetchConfig(UpdateFileFetchConfigRequest request)
        {
            return PerformRequest(request, MessageTypes.FILE_FETCH_CONFIG_UPDATE_REQUEST, a => RequestProcessor.UpdateFileFetchConfig(a));
        }

        public UploadLicenseFileResponse UploadLicenseFile(UploadLicenseFileRequest request)
        {
            // Uploading a license file forwards only the UploadLicenseFileRequest, with no session
            // or ACL value attached here.
            return PerformRequest(request, MessageTypes.UPLOAD_LICENSE_FILE_REQUEST, a => RequestProcessor.UploadLicenseFile(a));
        }

        public LDAPResetSyncResponse LdapResetSync(LDAPResetSyncRequest request)
        {
            return PerformRequest(request, MessageTypes.LDAP_SYNC_REQUEST, a => RequestProcessor.ProcessLdapResetSync(a));
        }

        public AddUnmanagedVendorResponse AddUnmanagedVendor(UnmanagedProcessVendorRequest request)
        {
            // Adding goes to RequestProcessor.UnlicensedProcessFeature, and deleting further down
            // goes to DeleteUnmanagedVendorAndFeatures. Both take an UnmanagedProcessVendorRequest
            // and receive the session and UseACL values.
            return PerformRequest(request, MessageTypes.ADD_UNMANAGED_VENDOR_REQUEST,
                (a, s, isLM) => RequestProcessor.UnlicensedProcessFeature(a, s, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public GetUnmanagedVendorResponse GetUnmanagedVendor(GetUnmanagedVendorRequest request)
        {
            // Reading an unmanaged vendor takes the same session and UseACL extras as add and
            // delete, in the same order.
            return PerformRequest(request, MessageTypes.GET_UNMANAGED_VENDOR_REQUEST,
                (a, s, isLM) => RequestProcessor.GetUnmanagedVendor(a, s, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public BaseResponse DeleteUnmanagedProcessVendor(UnmanagedProcessVendorRequest request)
        {
            return PerformRequest(request, MessageTypes.DELETE_UNMANAGED_VENDOR_REQUEST,
                (a, s, isLM) => RequestProcessor.DeleteUnmanagedVendorAndFeatures(a, s, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public LicenseUsageReportResponse GetLicenseUsageReport(LicenseUsageReportRequest request)
        {
            // IsLiveMonitoringVersion is the only extra, and it fills the lambda's isLM.
            return PerformRequest(request, MessageTypes.LICENSE_USAGE_REPORT_REQUEST,
                (a, isLM) => RequestProcessor.ProcessGetLicenseUsageRequest(a, isLM), RequestProcessFuncParamType.IsLiveMonitoringVersion);
        }

        public SystemMessagesResponse GetSystemMessages(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.SYSTEM_MESSAGES_GET_REQUEST, a => RequestProcessor.ProcessGetSystemMessages(a));
        }

        public GroupsListResponse GetGroupsList(GroupsListRequest request)
        {
            return PerformRequest(request, MessageTypes.GROUP_LIST_REQUEST, a => RequestProcessor.ProcessGetGroupsList(a));
        }

        public GroupDetailsResponse GetGroupDetails(GroupDetailsRequest request)
        {
            // The group list, group details and group user count each depend only on their
            // request.
            return PerformRequest(request, MessageTypes.GROUP_DETAILS_2_REQUEST, a => RequestProcessor.ProcessGetGroupDetailsRequest(a));
        }

        public UsersResponse GetGroupTotalUsers(GroupTotalUsersRequest request)
        {
            // GetGroupTotalUsers returns the same UsersResponse type as GetUsers. Only the message
            // tag and the processor method tell them apart.
            return PerformRequest(request, MessageTypes.GET_GROUP_COUNT_REQUEST, a => RequestProcessor.ProcessGetGroupTotalUsersRequest(a));
        }

        public UsersResponse GetUsers(UsersForPageRequest request)
        {
            return PerformRequest(request, MessageTypes.USERS_GET_FOR_PAGE_REQUEST, a => RequestProcessor.ProcessGetUsersForPage(a));
        }

        public UserDetailsResponse GetUserDetails(UserDetailsRequest request)
        {
            return PerformRequest(request, MessageTypes.USER_DETAILS_2_REQUEST, a => RequestProcessor.ProcessGetUserDetails2Request(a));
        }

        public LogsUploadingStartResponse StartLogsUploading(LogsUploadingStartRequest request)
        {
            // Starting, ending and keep-alive are three separate calls. Start returns
            // LogsUploadingStartResponse, while End and KeepAlive share LogsUploadingBaseResponse.
            return PerformRequest(request, MessageTypes.LOGS_UPLOADING_START_REQUEST, a => RequestProcessor.ProcessStartLogsUploading(a));
        }

        public LogsUploadingBaseResponse EndLogsUploading(LogsUploadingEndRequest request)
        {
            return PerformRequest(request, MessageTypes.LOGS_UPLOADING_END_REQUEST, a => RequestProcessor.ProcessEndLogsUploading(a));
        }

        public LogsUploadingBaseResponse LogsUploaderKeepAlive(LogsUploadingKeepAliveRequest request)
        {
            return PerformRequest(request, MessageTypes.LOGS_UPLOADER_KEEP_ALIVE_REQUEST, a => RequestProcessor.ProcessLogsUploaderKeepAlive(a));
        }

        public AddLicenseInfoResponse AddLicenseInfo(AddLicenseInfoRequest request)
        {
            // Adding license info and adding license usage each go to their own processor method,
            // with no extra values.
            return PerformRequest(request, MessageTypes.ADD_LICENSE_INFO_REQUEST, a => RequestProcessor.ProcessAddLicenseInfo(a));
        }

        public AddLicenseUsageResponse AddLicenseUsage(AddLicenseUsageRequest request)
        {
            return PerformRequest(request, MessageTypes.ADD_LICENSE_USAGE_REQUEST, a => RequestProcessor.ProcessAddLicenseUsage(a));
        }

        public OptFileFeatureValidKeywordsResponse GetOptFileFeatureValidKeywords(OptFileFeatureValidKeywordsRequest request)
        {
            // The option-file calls forward only their requests. GetOptFileContent is typed as
            // BaseResponse, so its content is not visible in this signature.
            return PerformRequest(request, MessageTypes.GET_OPT_FILE_FEATURE_VALID_KEYWORDS_REQUEST, a => RequestProcessor.ProcessGetOptionFileFeatureValidKeywords(a));
        }

        public BaseResponse GetOptFileContent(OptFileContentRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_OPT_FILE_CONTENT_REQUEST, a => RequestProcessor.ProcessGetOptFileContent(a));
        }

        public LicenseTypesResponse GetLicenseTypes(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_LICENSE_TYPES_REQUEST, a => RequestProcessor.ProcessGetLicenseTypes(a));
        }

        public FullLoggingSettingsResponse GetFullLoggingSettings(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.GET_FULL_LOGGING_SETTINGS_REQUEST, a => RequestProcessor.ProcessGetFullLoggingSettings(a));
        }

        public BaseResponse SetFullLogging(SetFullLoggingRequest request)
        {
            // The processor method here is ProcessSetFullLogging, paired with the tag shown.
            return PerformRequest(request, MessageTypes.GET_FULL_LOGGING_SETTINGS_REQUEST, a => RequestProcessor.ProcessSetFullLogging(a));
        }

        public BaseResponse SetLMServerFullLogging(SetLMServerFullLoggingRequest request)
        {
            return PerformRequest(request, MessageTypes.SET_LM_SERVER_FULL_LOGGING_REQUEST, a => RequestProcessor.ProcessSetLMServerFullLogging(a));
        }

        public BaseResponse SetLDAPLoggingLevel(SetFullLoggingRequest request)
        {
            // This reuses SetFullLoggingRequest as its contract. The LDAP logging level therefore
            // arrives in the same request shape as full logging and is told apart by message tag
            // and processor method.
            return PerformRequest(request, MessageTypes.SET_LDAP_LOGGING_LEVEL_REQUEST, a => RequestProcessor.ProcessSetLDAPLoggingLevel(a));
        }

        public BaseResponse ResetLicenseFileCalculationTime(RecalculateLicenseFileRequest request)
        {
            return PerformRequest(request, MessageTypes.LICENSE_FILE_RECALCULATE_COMPUTATION_TIME_REQUEST, a => RequestProcessor.ProcessResetLicenseFileCalculationTime(a));
        }

        public BaseResponse SetProjectToUsageSessionByProcess(SetProjectToUsageSessionByProcessRequest request)
        {
            // Both project-assignment methods call RequestProcessor.ProcessSetProjectToSession
            // with different request types. Which overload runs is fixed at compile time by the
            // static type of the lambda's argument.
            return PerformRequest(request, MessageTypes.SET_PROJECT_TO_USAGE_SESSION_BY_PROCESS_REQUEST,
                (a) => RequestProcessor.ProcessSetProjectToSession(a));
        }

        public BaseResponse SetProjectToUsageSessionByFeature(SetProjectToUsageSessionByFeatureRequest request)
        {
            return PerformRequest(request, MessageTypes.SET_PROJECT_TO_USAGE_SESSION_BY_FEATURE_REQUEST,
                (a) => RequestProcessor.ProcessSetProjectToSession(a));
        }

        public GetProjectsUsageResponse GetProjectsUsage(GetProjectsUsageRequest request)
        {
            // Project usage and the project list depend only on their requests.
            return PerformRequest(request, MessageTypes.GET_PROJECTS_USAGE_REQUEST, a => RequestProcessor.ProcessGetProjectsUsage(a));
        }

        public ProjectsListResponse GetProjectsList(ProjectsListRequest request)
        {
            return PerformRequest(request, MessageTypes.PROJECTS_LIST_REQUEST, a => RequestProcessor.ProcessProjectsListRequest(a));
        }

        public RouterGroupsResponse GetRouterGroups(RouterGroupsRequest request)
        {
            // Reading router groups, updating groups and components, and reading router monitoring
            // each forward only the request.
            return PerformRequest(request, MessageTypes.ROUTER_GROUPS_REQUEST, a => RequestProcessor.ProcessGetRouterGroups(a));
        }

        public BaseResponse UpdateRouterGroupsAndComponents(UpdateRouterGroupsAndComponentsRequest request)
        {
            return PerformRequest(request, MessageTypes.ROUTER_GROUPS_UPDATE_REQUEST, a => RequestProcessor.ProcessUpdateRouterGroupsAndComponents(a));
        }

        public RouterMonitoringResponse GetRouterMonitoring(RouterMonitoringRequest request)
        {
            return PerformRequest(request, MessageTypes.ROUTER_MONITORING_GET_DATA_REQUEST, a => RequestProcessor.ProcessGetRouterMonitoring(a));
        }

        #endregion IAdminAPI implementation

        /// <summary>
        /// The router import and export methods sit outside the IAdminAPI region, but they use the
        /// same forwarding pattern.
        /// </summary>
        public BaseResponse ExportRouteInstructions(ExportRouteInstructionsRequest request)
        {
            return PerformRequest(request, MessageTypes.ROUTER_EXPORT_INSTRUCTIONS_REQUEST,
                a => RequestProcessor.ProcessExportRouteInstructions(a));
        }

        public BaseResponse ImportRouteInstructions(ImportRouteInstructionsRequest request)
        {
            return PerformRequest(request, MessageTypes.ROUTER_IMPORT_INSTRUCTIONS_REQUEST,
                a => RequestProcessor.ProcessImportRouteInstructions(a));
        }

        public MonitoredProcessesResponse MonitoredProcessGetNames(BaseRequest request)
        {
            // Monitored process names and the template list take a plain BaseRequest, so they
            // depend on no operation-specific input.
            return PerformRequest(request, MessageTypes.AGR_PROC_TMPL_MONITORED_NAME_GET_REQUEST, a => RequestProcessor.MonitoredProcessGetNames(a));
        }

        public AgentProcedureTmplResponse AgentProcedureTmplGetList(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.AGR_PROC_TMPL_GET_REQUEST, a => RequestProcessor.AgentProcedureTmplGetList(a));
        }

        public BaseResponse AgentProcedureTmplCreate(AgentProcedureTmplRequest request)
        {
            // Create, Delete and Update all take an AgentProcedureTmplRequest. Only the message
            // tag and the processor method distinguish them.
            return PerformRequest(request, MessageTypes.AGR_PROC_TMPL_CREATE_REQUEST, a => RequestProcessor.AgentProcedureTmplCreate(a));
        }

        public BaseResponse AgentProcedureTmplDelete(AgentProcedureTmplRequest request)
        {
            return PerformRequest(request, MessageTypes.AGR_PROC_TMPL_DELETE_REQUEST, a => RequestProcessor.AgentProcedureTmplDelete(a));
        }

        public BaseResponse AgentProcedureTmplUpdate(AgentProcedureTmplRequest request)
        {
            return PerformRequest(request, MessageTypes.AGR_PROC_TMPL_UPDATE_REQUEST, a => RequestProcessor.AgentProcedureTmplUpdate(a));
        }

        public BaseResponse ClearCleanupProcesses(ClearCleanupProcessesRequest request)
        {
            return PerformRequest(request, MessageTypes.CLEAR_CLEANUP_PROCESSES_REQUEST, a => RequestProcessor.ClearCleanupProcesses(a));
        }

        public BaseResponse UpdateCheckoutPolicy(UpdateCheckoutPolicyRequest request)
        {
            // Updating the checkout policy forwards only the request, with no session or ACL
            // value.
            return PerformRequest(request, MessageTypes.UPDATE_CHECKOUT_POLICY_REQUEST, (a) => RequestProcessor.ProcessUpdateCheckoutPolicy(a));
        }

        public TrustedAuthenticationConfigurationResponse GetTrustedAuthenticationConfiguration(BaseRequest request)
        {
            // The trusted-authentication read and update depend only on their requests.
            return PerformRequest(request, MessageTypes.TRUSTED_AUTHENTICATION_CONFIGURATION_GET_REQUEST, (a) => RequestProcessor.GetTrustedAuthenticationConfiguration(a));
        }

        public BaseResponse UpdateTrustedAuthenticationConfiguration(TrustedAuthenticationConfigurationRequest request)
        {
            return PerformRequest(request, MessageTypes.TRUSTED_AUTHENTICATION_CONFIGURATION_UPDATE_REQUEST, (a) => RequestProcessor.UpdateTrustedAuthenticationConfiguration(a));
        }

        #region  IDenialsAPI implementation

        public DenialsResponse GetDenials(DenialsRequest request)
        {
            // Two extras are listed in order, IsLiveMonitoringVersion then DenyServersList, and
            // they fill the lambda's isLM and s.
            return PerformRequest(request, MessageTypes.DENIALS_2_REQUEST,
                (a, isLM, s) => RequestProcessor.ProcessDenialsRequest(a, isLM, s), RequestProcessFuncParamType.IsLiveMonitoringVersion,
                RequestProcessFuncParamType.DenyServersList);
        }

        public DenialsResponse GetDenialSeries(DenialSeriesRequest request)
        {
            // GetDenialSeries returns the same DenialsResponse type as GetDenials but requests
            // only the live-monitoring value, with no deny list.
            return PerformRequest(request, MessageTypes.DENIAL_SERIES_REQUEST,
                (a, isLM) => RequestProcessor.ProcessDenialSeriesRequest(a, isLM), RequestProcessFuncParamType.IsLiveMonitoringVersion);
        }

        public DenialsChartResponse GetDenialsChart(DenialChartRequest request)
        {
            // The chart takes only the deny-servers list, without the live-monitoring value that
            // GetDenials also uses.
            return PerformRequest(request, MessageTypes.DENIAL_CHART_GET_REQUEST, (a, s) => RequestProcessor.ProcessGetDenialsChartRequest(a, s),
                RequestProcessFuncParamType.DenyServersList);
        }

        public DenialsSettingsResponse GetDenialsSettings(BaseRequest request)
        {
            // The denials settings and excluded-denials reads and updates all list LoginSession
            // then UseACL. The lambda's sess and isLM receive those in that order.
            return PerformRequest(request, MessageTypes.DENIALS_SETTINGS_GET_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessGetDenialsSettings(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public BaseResponse UpdateDenialsSettings(DenialsSettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.DENIALS_SETTINGS_UPDATE_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessUpdateDenialsSettings(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public ExcludedDenialsResponse GetExcludedDenials(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.EXCLUDED_DNIALS_GET_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessGetExcludedDenials(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        public BaseResponse UpdateExcludedDenials(ExcludedDenialsRequest request)
        {
            return PerformRequest(request, MessageTypes.EXCLUDED_DNIALS_UPDATE_REQUEST, (a, sess, isLM) => RequestProcessor.ProcessUpdateExcludedDenials(a, sess, isLM),
                RequestProcessFuncParamType.LoginSession, RequestProcessFuncParamType.UseACL);
        }

        #endregion IDenialsAPI implementation

        #region IGDPRSupport implementation

        public UniqueUsersWorkStationsPerVendorResponse GetUniqueUsersWorkStationsPerVendor(GetUniqueUsersWorkStationsPerVendorRequest request)
        {
            // The per-vendor count of unique users and workstations depends only on its request.
            return PerformRequest(request, MessageTypes.GET_UNIQUE_USERS_WORKSTATIONS_PER_VENDOR_REQUEST,
                a => RequestProcessor.ProcessGetUniqueUsersWorkStationsPerVendorRequest(a));
        }

        public BaseResponse AnonymizeUser(AnonymizeUserRequest request)
        {
            // Anonymization forwards only the AnonymizeUserRequest. Which user is affected and
            // what is changed is decided by ProcessAnonymizeUser from that request.
            return PerformRequest(request, MessageTypes.ANONYMIZE_USER_REQUEST, a => RequestProcessor.ProcessAnonymizeUser(a));
        }

        #endregion

        #region TokenFlex

        public TokenFlexVendorsResponse GetTokenFlexVendors(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_GET_VENDORS_REQUEST,
                a => RequestProcessor.ProcessGetTokenFlexVendors(a));
        }

        public TokenFlexStructureResponse GetTokenFlexStructure(TokenFlexStructureRequest request)
        {
            // The structure read also receives the deny-servers list, unlike the vendor list
            // above.
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_GET_VENDORS_REQUEST,
                (a, s) => RequestProcessor.ProcessGetTokenFlexStructure(a, s), RequestProcessFuncParamType.DenyServersList);

        }

        public BaseResponse ResetTokenFlexTree(ResetTokenFlexTreeRequest request)
        {
            // Resetting the TokenFlex tree forwards only the request.
            return PerformRequest(request, MessageTypes.RESET_TOKEN_FLEX_TREE_REQUEST,
                 a => RequestProcessor.ResetTokenFlexTree(a));
        }

        public BaseResponse UpdateTokenFlexStructure(UpdateTokenFlexStructureRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_UPDATE_STRUCTURE_REQUEST,
                a => RequestProcessor.UpdateTokenFlexStructure(a));
        }

        public UpdateTokenFlexProductFamilyResponse AddTokenFlexProductFamily(UpdateTokenFlexProductFamilyRequest request)
        {
            // Adding and updating a product family share both request and response types. Only the
            // message tag and the processor method differ.
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_ADD_PRODUCT_FAMILY_REQUEST,
                a => RequestProcessor.AddTokenFlexProductFamily(a));
        }

        public UpdateTokenFlexProductFamilyResponse UpdateTokenFlexProductFamily(UpdateTokenFlexProductFamilyRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_UPDATE_PRODUCT_FAMILY_REQUEST,
                a => RequestProcessor.UpdateTokenFlexProductFamily(a));
        }

        public BaseResponse DeleteTokenFlexProductFamily(DeleteTokenFlexProductFamilyRequest request)
        {
            // Deleting a product family takes its own DeleteTokenFlexProductFamilyRequest and
            // returns BaseResponse.
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_DELETE_PRODUCT_FAMILY_REQUEST, a => RequestProcessor.DeleteTokenFlexProductFamily(a));
        }

        public BaseResponse UpdateTokenFlexTokensSettings(UpdateTokenFlexTokensSettingsRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_UPDATE_TOKENS_SETTINGS,
                a => RequestProcessor.UpdateTokenFlexTokensSettings(a));
        }

        public UpdateTokenRatesResponse UpdateTokenRates(UpdateTokenRatesRequest request)
        {
            // Updating token rates returns an UpdateTokenRatesResponse rather than BaseResponse.
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_UPDATE_RATES_REQUEST, a => RequestProcessor.UpdateTokenRates(a));
        }

        public BaseResponse ExportTokenFlexProductsFamilies(ExportTokenFlexProductsFamiliesRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_EXPORT_PRODUCTS_FAMILIES,
                a => RequestProcessor.ProcessExportTokenFlexProductsFamilies(a));
        }

        public BaseResponse UpdateTokenFlexProductsDefaultFamilies(UpdateTokenFlexProductsDefaultFamiliesRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_UPDATE_PRODUCTS_DEFAULT_FAMILIES,
                a => RequestProcessor.UpdateTokenFlexProductsDefaultFamilies(a));
        }

        public TokenFlexLicenseServersResponse GetTokenFlexLicenseServers(TokenFlexLicenseServersRequest request)
        {
            // The TokenFlex license-server, usage and double-consumption reads each take the
            // deny-servers list as their only extra.
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_GET_LICENSE_SERVERS_REQUEST, (a, s) => RequestProcessor.GetTokenFlexLicenseServers(a, s),
                RequestProcessFuncParamType.DenyServersList);
        }

        public TokenFlexUsageResponse GetTokenFlexUsage(TokenFlexUsageRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_GET_USAGE_REQUEST, (a, s) => RequestProcessor.GetTokenFlexUsage(a, s),
                RequestProcessFuncParamType.DenyServersList);
        }

        public TokenFlexDoubleConsumptionResponse GetTokenFlexDoubleConsumption(TokenFlexDoubleConsumptionRequest request)
        {
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_DOUBLE_CONSUMPTION_REQUEST,
                (a, s) => RequestProcessor.GetTokenFlexDoubleConsumption(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public async Task<BaseResponse> RunTokenFlexComputation(TokenFlexComputationRequest request)
        {
            // This is the only asynchronous operation. The lambda receives an indexable argument t
            // and passes its first element cast with as to SoapAnalyzer. If that element is not a
            // SoapAnalyzer, RunTokenFlexComputation receives null instead of an exception being
            // thrown here.
            return await PerformRequestAsync(request, MessageTypes.TOKEN_FLEX_COMPUTATION_RUN_REQUEST,
                t => RequestProcessor.RunTokenFlexComputation(t[0] as SoapAnalyzer),null);
        }

        public VendorDistinctFamiliesResponse GetVendorDistinctFamilies(GetVendorDistinctFamiliesRequest request)
        {
            // GetVendorDistinctFamilies depends only on its request.
            return PerformRequest(request, MessageTypes.TOKEN_FLEX_COMPARE_REFERENCES_REQUEST,
                a => RequestProcessor.GetVendorDistinctFamilies(a));
        }

        #endregion TokenFlex

        #region Settings

        public CTASettingsResponse GetCTASettings(BaseRequest request)
        {
            // Reading the CTA settings takes a plain BaseRequest and no extras.
            return PerformRequest(request, MessageTypes.CTA_SETTINGS_GET_REQUEST, a => RequestProcessor.GetCTASettings(a));
        }

        #endregion

        #region License Manager

        public BravaTiaLicenseFileResponse GetBravaTiaLicense(BaseRequest request)
        {
            // Reading the license file forwards only the request.
            return PerformRequest(request, MessageTypes.BRAVATIA_LICENSE_FILE_GET_REQUEST,
                a => RequestProcessor.GetBravaTiaLicenseFile(a));
        }

        public BaseResponse UpgradeLicenseFile(BaseRequest request)
        {
            // The headers are read from OperationContext.Current when the lambda runs and are
            // passed to the processor with the request. As with the client IP, the lambda must run
            // inside the WCF operation's context. Downgrade below does the same.
            return PerformRequest(request, MessageTypes.UPGRADE_LICENSE_FILE_REQUEST,
                a => RequestProcessor.UpgradeLicenseFile(a, OperationContext.Current.Headers(_logger)));
        }

        public BaseResponse DowngradeLicenseFile(BaseRequest request)
        {
            return PerformRequest(request, MessageTypes.DOWNGRADE_LICENSE_FILE_REQUEST,
                a => RequestProcessor.DowngradeLicenseFile(a, OperationContext.Current.Headers(_logger)));
        }

        #endregion

        #region Named users

        public DataContracts.NNU.GetNNUVendorsResponse GetNNUVendors(BaseRequest request)
        {
            // Each named-user method except GetNNULicenseTypes lists DenyServersList. The lambda's
            // s then carries that list to the processor.
            return
                PerformRequest(request, BravaTia.Shared.Enums.MessageTypes.GET_NNU_VENDORS_REQUEST,
                (a, s) => RequestProcessor.GetNNUVendors(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public DataContracts.NNU.GetNNULicenseServersResponse GetNNULicenseServers(DataContracts.NNU.GetNNULicenseServersRequest request)
        {
            return
                PerformRequest(request, BravaTia.Shared.Enums.MessageTypes.GET_NNU_LICENSE_SERVERS_REQUEST,
                (a, s) => RequestProcessor.GetNNULicenseServers(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public DataContracts.NNU.GetNNUAssetInfoListResponse GetNNUAssetInfoList(DataContracts.NNU.GetNNUAssetInfoListRequest request)
        {
            return PerformRequest(request, BravaTia.Shared.Enums.MessageTypes.GET_NNU_ASSET_INFO_LIST_REQUEST,
                (a, s) => RequestProcessor.GetNNUAssetInfoList(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public DataContracts.NNU.GetNNUAllocationResponse GetNNUAllocation(DataContracts.NNU.GetNNUAllocationRequest request)
        {
            return PerformRequest(request, BravaTia.Shared.Enums.MessageTypes.GET_NNU_ALLOCATION_REQUEST,
                (a, s) => RequestProcessor.GetNNUAllocation(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public DataContracts.NNU.GetNNUUsageResponse GetNNUUsage(DataContracts.NNU.GetNNUUsageRequest request)
        {
            // GetNNUUsage and GetNNUNotUsed share request and response types. Only the message tag
            // and the processor method differ.
            return PerformRequest(request, BravaTia.Shared.Enums.MessageTypes.GET_NNU_USAGE_REQUEST,
                (a, s) => RequestProcessor.GetNNUUsage(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public DataContracts.NNU.GetNNUUsageResponse GetNNUNotUsed(DataContracts.NNU.GetNNUUsageRequest request)
        {
            return PerformRequest(request, BravaTia.Shared.Enums.MessageTypes.GET_NNU_NOT_USED_REQUEST,
                (a, s) => RequestProcessor.GetNNUNotUsed(a, s), RequestProcessFuncParamType.DenyServersList);
        }

        public LicenseTypesResponse GetNNULicenseTypes(BaseRequest request)
        {
            // This returns the same LicenseTypesResponse type as GetLicenseTypes, but through its
            // own tag and processor method, without the deny-servers list the other named-user
            // calls take.
            return PerformRequest(request, MessageTypes.GET_NNU_LICENSE_TYPES_REQUEST, a => RequestProcessor.ProcessGetNNULicenseTypes(a));
        }

        #endregion
    }
}
