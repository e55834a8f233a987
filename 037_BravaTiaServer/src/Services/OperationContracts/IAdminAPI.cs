/*
 * Declares the WCF service contract for the server's administrative API, which covers users and
 * sign-in, security, email and SMS settings, licenses and license servers, alerts, file fetching,
 * log uploading, denials, projects, routing, TokenFlex and NNU data. Each operation takes exactly
 * one request object and returns one response object. All operations are synchronous except
 * RunTokenFlexComputation, which returns a Task. The interface holds no state and enforces no call
 * order; all behaviour lives in the implementing class.
 */
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.NNU;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.VO;
using System.ComponentModel;
using System.ServiceModel;
using System.Threading.Tasks;

namespace BravaTia.Server.Services.OperationContracts
{
    /// <summary>
    /// The Namespace value becomes the XML namespace of every message in this contract. No
    /// OperationContract sets a Name, so each method name is also its wire operation name. Renaming
    /// a method or changing the namespace therefore breaks clients built against the current
    /// contract. WCF also rejects two operations with the same name, so methods here cannot be
    /// overloaded.
    /// </summary>
    [ServiceContract(Namespace = "BravaTia.Server.Services")]
    public interface IAdminAPI
    {
        #region User Services

        /// <summary>
        /// The request type is SetFullLoggingRequest, the same one SetFullLogging takes further
        /// down. A field added to or removed from that type affects both operations.
        /// </summary>
        [Description("Set LDAP logging level")]
        [OperationContract]
        BaseResponse SetLDAPLoggingLevel(SetFullLoggingRequest request);

        /// <summary>
        /// The Description attributes come from System.ComponentModel and only document the
        /// operation. They do not change how WCF routes or serializes a call, so editing their text
        /// is not a contract change.
        /// </summary>
        [Description("Set admin user")]
        [OperationContract]
        SetAdminResponse SetAdmin(SetAdminRequest request);

        [Description("Is user have admin role")]
        [OperationContract]
        ResultResponse IsUserInAdminRole(IsUserInAdminRoleRequest request);

        [Description("Send Support Summary Report by email")]
        [OperationContract]
        ResultResponse SendSupportSummaryReport(SendSupportSummaryReportRequest request);

        [Description("Set logger config file")]
        [OperationContract]
        ResultResponse SetLoggerConfigFile(SetLoggerConfigFileRequest request);

        [Description("Import users from file")]
        [OperationContract]
        ImportUsersResponse ImportUsers(ImportUsersRequest request);

        /// <summary>
        /// Operations declared with a bare BaseRequest carry no operation-specific input. They get
        /// only the fields common to every request.
        /// </summary>
        [Description("All security settings")]
        [OperationContract]
        SecuritySettingsResponse GetAllSecuritySettings(BaseRequest request);

        [Description("Update security settings")]
        [OperationContract]
        ResultResponse UpdateSecuritySettings(UpdateSecuritySettingsRequest request);

        [Description("List of license servers")]
        [OperationContract]
        LicenseServersListResponse GetLicenseServersList(BaseRequest request);

        [Description("Gets the log in setting to the application, if a Username/Password required")]
        [OperationContract]
        LoginFormSettingsResponse GetLoginFormSettings(LoginFormSettingsRequest request);

        [Description("Add email to user missing email address")]
        [OperationContract]
        ResultResponse AddUserEmail(AddUserEmailRequest request);

        [Description("Verify verificationCode to user")]
        [OperationContract]
        UserAuthenticationResponse CheckVerificationCode(CheckVerificationCodeRequest request);

        [Description("Check if strong password is on")]
        [OperationContract]
        ResultResponse CheckStrongPasswordOn(BaseRequest request);

        /// <summary>
        /// PerformUserAuthentication and CheckUser share UserAuthenticationRequest but return
        /// different types: UserAuthenticationResponse here, UserResponse for CheckUser. Changes to
        /// the request type reach both.
        /// </summary>
        [Description("Authenticate user by its username and password")]
        [OperationContract]
        UserAuthenticationResponse PerformUserAuthentication(UserAuthenticationRequest request);

        [Description("Check username")]
        [OperationContract]
        UserResponse CheckUser(UserAuthenticationRequest request);

        [Description("Reset user password by username")]
        [OperationContract]
        ResetPasswordResponse ResetPasswordUI(ResetPasswordRequest request);

        /// <summary>
        /// ChangePassword returns UserAuthenticationResponse, the same type as
        /// CheckVerificationCode and PerformUserAuthentication. Reshaping that type affects all
        /// three operations.
        /// </summary>
        [Description("Change password by user")]
        [OperationContract]
        UserAuthenticationResponse ChangePassword(ChangePasswordRequest request);

        [Description("Get Email Notifications Settings")]
        [OperationContract]
        EmailNotificationsSettingsResponse GetEmailNotificationsSettings(BaseRequest request);

        [Description("Update Email Notifications Settings")]
        [OperationContract]
        ResultResponse UpdateEmailNotificationsSettings(UpdateEmailNotificationsSettingsRequest request);

        #endregion



        /// <summary>
        /// The user-services region ends above. From here on operations are grouped only by order,
        /// and most carry no Description attribute.
        /// </summary>
        [OperationContract]
        CurrentlyConsumedLicensesResponse GetCurrentlyConsumedLicenses(CurrentlyConsumedLicensesRequest request);

        [Description("Gets list of Licenses Servers registered by the system")]
        [OperationContract]
        LicenseServersResponse GetLicenseServers(GetLicenseServersRequest request);

        /// <summary>
        /// Approving and ignoring a license server use separate request types. Both return a plain
        /// BaseResponse, so no operation-specific data comes back.
        /// </summary>
        [OperationContract]
        BaseResponse ApproveLicenseServer(ApproveLicenseServerRequest request);

        [OperationContract]
        BaseResponse IgnoreLicenseServer(IgnoreLicenseServerRequest request);

        [OperationContract]
        LicensesResponse GetLicenses(LicenseInfoRequest request);

        [OperationContract]
        PackageLicensesResponse GetPackageLicenses(PackageLicensesRequest request);

        /// <summary>
        /// GetLicensesActivity, GetLicensesActivityByGroup and GetLicensesTotalUsageTime all take
        /// UserUsageRequest, while each returns its own response type. Fields added to the shared
        /// request become visible to all three.
        /// </summary>
        [OperationContract]
        LicensesActivityResponse GetLicensesActivity(UserUsageRequest request);

        [OperationContract]
        LicensesActivityByGroupResponse GetLicensesActivityByGroup(UserUsageRequest request);

        [OperationContract]
        LicensesTotalUsageTimeResponse GetLicensesTotalUsageTime(UserUsageRequest request);

        [OperationContract]
        LicensesActivityGroupColumnsResponse GetLicensesActivityGroupColumns(BaseRequest request);

        [OperationContract]
        LicensesProcurementResponse GetLicensesProcurement(LicensesProcurementRequest request);

        [OperationContract]
        FeatureUsageStatusResponse GetFeatureUsageStatus(FeatureUsageStatusRequest request);

        /// <summary>
        /// GetSupportSummaryReport returns a plain BaseResponse, unlike SendSupportSummaryReport
        /// above, which returns ResultResponse.
        /// </summary>
        [OperationContract]
        BaseResponse GetSupportSummaryReport(BaseRequest request);

        [OperationContract]
        AlertsRulesResponse GetAlertsRules(BaseRequest request);

        /// <summary>
        /// AddAlertRule, UpdateAlertRule and DeleteAlertRule all take AlertRuleRequest. Only the
        /// add operation returns a richer AlertRuleResponse; update and delete return BaseResponse.
        /// </summary>
        [OperationContract]
        AlertRuleResponse AddAlertRule(AlertRuleRequest request);

        [OperationContract]
        BaseResponse UpdateAlertRule(AlertRuleRequest request);

        [OperationContract]
        BaseResponse DeleteAlertRule(AlertRuleRequest request);

        [OperationContract]
        AlertRuleComponentsResponse GetAlertRuleComponents(AlertRuleComponentsRequest request);

        [OperationContract]
        BaseResponse UpdateAlertRuleComponents(UpdateAlertRuleComponentsDataRequest request);

        [OperationContract]
        AlertRuleConditionDefinitionsResponse GetAlertRuleConditionDefinitions(BaseRequest request);

        [OperationContract]
        EmailSMSSettingsResponse GetEmailSMSSettings(BaseRequest request);

        [OperationContract]
        BaseResponse UpdateEmailSMSSettings(UpdateEmailSMSSettingsDataRequest request);

        /// <summary>
        /// TestEmailSettings takes EmailSettingsRequest and returns BaseResponse.
        /// GetEmailSettingsTestResult, declared next, takes only a BaseRequest and returns
        /// ResultResponse.
        /// </summary>
        [OperationContract]
        BaseResponse TestEmailSettings(EmailSettingsRequest request);

        [OperationContract]
        ResultResponse GetEmailSettingsTestResult(BaseRequest request);

        /// <summary>
        /// Updating the default time zone returns ResultResponse, while reading it returns
        /// DefaultTimeZoneSettingsResponse from a bare BaseRequest.
        /// </summary>
        [OperationContract]
        ResultResponse UpdateDefaultTimeZoneSettings(UpdateDefaultTimeZoneSettingRequest request);

        [OperationContract]
        DefaultTimeZoneSettingsResponse GetDefaultTimeZoneSettings(BaseRequest request);

        [OperationContract]
        BaseResponse TestSMSSettings(TestSmsSettingsRequest request);

        [OperationContract]
        PortsSettingsResponse GetPortsSettings(BaseRequest request);

        [OperationContract]
        AlertDescriptionResponse GetAlertDescription(AlertDescriptionRequest request);

        [OperationContract]
        SystemMessagesResponse GetSystemMessages(BaseRequest request);

        [OperationContract]
        GetUnmanagedVendorResponse GetUnmanagedVendor(GetUnmanagedVendorRequest request);

        /// <summary>
        /// AddUnmanagedVendor and DeleteUnmanagedProcessVendor share UnmanagedProcessVendorRequest.
        /// Add returns its own response type, and delete returns BaseResponse.
        /// </summary>
        [OperationContract]
        AddUnmanagedVendorResponse AddUnmanagedVendor(UnmanagedProcessVendorRequest request);

        [OperationContract]
        BaseResponse DeleteUnmanagedProcessVendor(UnmanagedProcessVendorRequest request);

        [OperationContract]
        BravaTiaLicenseOverviewResponse GetBravaTiaLicenseOverview(BaseRequest request);


        /// <summary>
        /// The file-fetch operations run from here through UpdateFileFetchConfig. Each has its own
        /// request and response pair, except GetFileFetchConfig, which takes a bare BaseRequest.
        /// </summary>
        [OperationContract]
        LMFilesResponse GetFileFetchAvailableLicenseManagerFiles(GetLmFilesRequest request);

        [OperationContract]
        DownloadLmFileResponse FileFetchSpecificFile(DownloadLmFileRequest request);

        [OperationContract]
        FileFetchStatusResponse GetFileFetchFetchingStatus(FileFetchStatusRequest request);

        [OperationContract]
        GetFileFetchConfigResponse GetFileFetchConfig(BaseRequest request);

        [OperationContract]
        UpdateFileFetchConfigResponse UpdateFileFetchConfig(UpdateFileFetchConfigRequest request);

        [OperationContract]
        UploadLicenseFileResponse UploadLicenseFile(UploadLicenseFileRequest request);

        [OperationContract]
        LDAPResetSyncResponse LdapResetSync(LDAPResetSyncRequest request);

        [OperationContract]
        LicenseUsageReportResponse GetLicenseUsageReport(LicenseUsageReportRequest request);

        [OperationContract]
        GroupsListResponse GetGroupsList(GroupsListRequest request);

        [OperationContract]
        GroupDetailsResponse GetGroupDetails(GroupDetailsRequest request);

        [OperationContract]
        UsersResponse GetGroupTotalUsers(GroupTotalUsersRequest request);


        /// <summary>
        /// Starting a logs upload returns LogsUploadingStartResponse. Ending one and sending a
        /// keep-alive both return LogsUploadingBaseResponse, each from its own request type.
        /// </summary>
        [OperationContract]
        LogsUploadingStartResponse StartLogsUploading(LogsUploadingStartRequest request);

        [OperationContract]
        LogsUploadingBaseResponse EndLogsUploading(LogsUploadingEndRequest request);

        [OperationContract]
        LogsUploadingBaseResponse LogsUploaderKeepAlive(LogsUploadingKeepAliveRequest request);

        [OperationContract]
        AddLicenseInfoResponse AddLicenseInfo(AddLicenseInfoRequest request);

        [OperationContract]
        AddLicenseUsageResponse AddLicenseUsage(AddLicenseUsageRequest request);

        [OperationContract]
        OptFileFeatureValidKeywordsResponse GetOptFileFeatureValidKeywords(OptFileFeatureValidKeywordsRequest request);

        [OperationContract]
        BaseResponse GetOptFileContent(OptFileContentRequest request);

        [OperationContract]
        LicenseTypesResponse GetLicenseTypes(BaseRequest request);

        [OperationContract]
        FullLoggingSettingsResponse GetFullLoggingSettings(BaseRequest request);

        /// <summary>
        /// SetFullLogging shares SetFullLoggingRequest with SetLDAPLoggingLevel at the top of the
        /// interface. SetLMServerFullLogging uses a separate request type.
        /// </summary>
        [OperationContract]
        BaseResponse SetFullLogging(SetFullLoggingRequest request);

        [OperationContract]
        BaseResponse SetLMServerFullLogging(SetLMServerFullLoggingRequest request);

        [OperationContract]
        BaseResponse ResetLicenseFileCalculationTime(RecalculateLicenseFileRequest request);

        /// <summary>
        /// Projects can be attached to usage sessions by process or by feature. Each path has its
        /// own request type, and both return BaseResponse.
        /// </summary>
        [OperationContract]
        BaseResponse SetProjectToUsageSessionByProcess(SetProjectToUsageSessionByProcessRequest request);

        [OperationContract]
        BaseResponse SetProjectToUsageSessionByFeature(SetProjectToUsageSessionByFeatureRequest request);

        [OperationContract]
        GetProjectsUsageResponse GetProjectsUsage(GetProjectsUsageRequest request);

        [OperationContract]
        ProjectsListResponse GetProjectsList(ProjectsListRequest request);
        
        /// <summary>
        /// The router operations take request types imported from the Router data-contract
        /// namespace. Export and import of route instructions return only a BaseResponse.
        /// </summary>
        [OperationContract]
        RouterGroupsResponse GetRouterGroups(RouterGroupsRequest request);

        [OperationContract]
        BaseResponse UpdateRouterGroupsAndComponents(UpdateRouterGroupsAndComponentsRequest request);
        
        [OperationContract]
        RouterMonitoringResponse GetRouterMonitoring(RouterMonitoringRequest request);

        [OperationContract]
        BaseResponse ExportRouteInstructions(ExportRouteInstructionsRequest request);

        [OperationContract]
        BaseResponse ImportRouteInstructions(ImportRouteInstructionsRequest request);

        /// <summary>
        /// MonitoredProcessGetNames takes a bare BaseRequest, so the caller cannot narrow the
        /// result through operation-specific parameters.
        /// </summary>
        [Description("Get ID/Name of all processes (Managed and UNmanaged)")]
        [OperationContract]
        MonitoredProcessesResponse MonitoredProcessGetNames(BaseRequest request);

        [Description("Get list of Agent Procedure Templates for display")]
        [OperationContract]
        AgentProcedureTmplResponse AgentProcedureTmplGetList(BaseRequest request);

        /// <summary>
        /// Create, delete and update of Agent Procedure Templates all take
        /// AgentProcedureTmplRequest and return BaseResponse. One request shape must serve all
        /// three actions.
        /// </summary>
        [Description("Create new Agent Procedure Template")]
        [OperationContract]
        BaseResponse AgentProcedureTmplCreate(AgentProcedureTmplRequest request);

        [Description("Delete existing Agent Procedure Template")]
        [OperationContract]
        BaseResponse AgentProcedureTmplDelete(AgentProcedureTmplRequest request);

        [Description("Update existing Agent Procedure Template")]
        [OperationContract]
        BaseResponse AgentProcedureTmplUpdate(AgentProcedureTmplRequest request);


        [OperationContract]
        BaseResponse ClearCleanupProcesses(ClearCleanupProcessesRequest request);

        [OperationContract]
        BaseResponse UpdateCheckoutPolicy(UpdateCheckoutPolicyRequest request);

        [OperationContract]
        TrustedAuthenticationConfigurationResponse GetTrustedAuthenticationConfiguration(BaseRequest request);

        [OperationContract]
        BaseResponse UpdateTrustedAuthenticationConfiguration(TrustedAuthenticationConfigurationRequest request);

        /// <summary>
        /// GetDenials and GetDenialSeries take different requests but both return DenialsResponse,
        /// so that response type must suit both results.
        /// </summary>
        [OperationContract]
        DenialsResponse GetDenials(DenialsRequest request);

        [OperationContract]
        DenialsResponse GetDenialSeries(DenialSeriesRequest request);

        [OperationContract]
        DenialsChartResponse GetDenialsChart(DenialChartRequest request);

        [OperationContract]
        DenialsSettingsResponse GetDenialsSettings(BaseRequest request);

        [OperationContract]
        BaseResponse UpdateDenialsSettings(DenialsSettingsRequest request);

        [OperationContract]
        ExcludedDenialsResponse GetExcludedDenials(BaseRequest request);

        [OperationContract]
        BaseResponse UpdateExcludedDenials(ExcludedDenialsRequest request);

        /// <summary>
        /// GetUsers returns UsersResponse, the same type GetGroupTotalUsers returns from
        /// GroupTotalUsersRequest.
        /// </summary>
        [OperationContract]
        UsersResponse GetUsers(UsersForPageRequest request);

        [OperationContract]
        UserDetailsResponse GetUserDetails(UserDetailsRequest request);

        [OperationContract]
        UniqueUsersWorkStationsPerVendorResponse GetUniqueUsersWorkStationsPerVendor(GetUniqueUsersWorkStationsPerVendorRequest request);

        [OperationContract]
        BaseResponse AnonymizeUser(AnonymizeUserRequest request);

        /// <summary>
        /// TokenFlex operations take request types from the TokenFlex data-contract namespace.
        /// GetTokenFlexVendors needs only a BaseRequest.
        /// </summary>
        [OperationContract]
        TokenFlexVendorsResponse GetTokenFlexVendors(BaseRequest request);

        [OperationContract]
        TokenFlexStructureResponse GetTokenFlexStructure(TokenFlexStructureRequest request);

        [OperationContract]
        BaseResponse ResetTokenFlexTree(ResetTokenFlexTreeRequest request);

        [OperationContract]
        BaseResponse UpdateTokenFlexStructure(UpdateTokenFlexStructureRequest request);

        /// <summary>
        /// Adding and updating a TokenFlex product family share both
        /// UpdateTokenFlexProductFamilyRequest and UpdateTokenFlexProductFamilyResponse. Deleting
        /// one uses its own request type.
        /// </summary>
        [OperationContract]
        UpdateTokenFlexProductFamilyResponse AddTokenFlexProductFamily(UpdateTokenFlexProductFamilyRequest request);

        [OperationContract]
        UpdateTokenFlexProductFamilyResponse UpdateTokenFlexProductFamily(UpdateTokenFlexProductFamilyRequest request);

        [OperationContract]
        BaseResponse DeleteTokenFlexProductFamily(DeleteTokenFlexProductFamilyRequest request);

        [OperationContract]
        BaseResponse UpdateTokenFlexTokensSettings(UpdateTokenFlexTokensSettingsRequest request);

        [OperationContract]
        UpdateTokenRatesResponse UpdateTokenRates(UpdateTokenRatesRequest request);

        [OperationContract]
        BaseResponse ExportTokenFlexProductsFamilies(ExportTokenFlexProductsFamiliesRequest request);

        [OperationContract]
        BaseResponse UpdateTokenFlexProductsDefaultFamilies(UpdateTokenFlexProductsDefaultFamiliesRequest request);

        [OperationContract]
        TokenFlexLicenseServersResponse GetTokenFlexLicenseServers(TokenFlexLicenseServersRequest request);

        [OperationContract]
        TokenFlexUsageResponse GetTokenFlexUsage(TokenFlexUsageRequest request);

        [OperationContract]
        TokenFlexDoubleConsumptionResponse GetTokenFlexDoubleConsumption(TokenFlexDoubleConsumptionRequest request);

        /// <summary>
        /// This is the only task-based operation in the contract. WCF still exposes it as
        /// RunTokenFlexComputation, and the caller receives the BaseResponse once the Task
        /// completes. The implementation may await inside it without blocking a service thread for
        /// the whole computation.
        /// </summary>
        [OperationContract]
        Task<BaseResponse> RunTokenFlexComputation(TokenFlexComputationRequest request);

        [OperationContract]
        VendorDistinctFamiliesResponse GetVendorDistinctFamilies(GetVendorDistinctFamiliesRequest request);

        [OperationContract]
        CTASettingsResponse GetCTASettings(BaseRequest request);

        [Description("Fetch BravaTia License file")]
        [OperationContract]
        BravaTiaLicenseFileResponse GetBravaTiaLicense(BaseRequest request);

        /// <summary>
        /// Upgrading and downgrading the license file each take only a BaseRequest and return
        /// BaseResponse. The request therefore carries no file content or target for either
        /// operation.
        /// </summary>
        [OperationContract]
        BaseResponse UpgradeLicenseFile(BaseRequest request);

        [OperationContract]
        BaseResponse DowngradeLicenseFile(BaseRequest request);

        /// <summary>
        /// NNU operations use request and response types from the NNU data-contract namespace,
        /// except GetNNULicenseTypes.
        /// </summary>
        [OperationContract]
        GetNNUVendorsResponse GetNNUVendors(BaseRequest request);

        [OperationContract]
        GetNNULicenseServersResponse GetNNULicenseServers(GetNNULicenseServersRequest request);

        /// <summary>
        /// GetNNULicenseTypes returns LicenseTypesResponse, the same type GetLicenseTypes returns,
        /// and likewise takes only a BaseRequest.
        /// </summary>
        [OperationContract]
        LicenseTypesResponse GetNNULicenseTypes(BaseRequest request);

        [OperationContract]
        GetNNUAssetInfoListResponse GetNNUAssetInfoList(GetNNUAssetInfoListRequest request);

        [OperationContract]
        GetNNUAllocationResponse GetNNUAllocation(GetNNUAllocationRequest request);

        [OperationContract]
        GetNNUUsageResponse GetNNUUsage(GetNNUUsageRequest request);

        /// <summary>
        /// GetNNUNotUsed shares both GetNNUUsageRequest and GetNNUUsageResponse with GetNNUUsage.
        /// Changing either type changes both operations.
        /// </summary>
        [OperationContract]
        GetNNUUsageResponse GetNNUNotUsed(GetNNUUsageRequest request);
    }
}
