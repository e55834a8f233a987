/*
 * Gives each message kind a fixed int code and lets many other spellings evaluate to an existing
 * member, so one message named differently by two programs still yields one number. An alias takes
 * its target's value, so renumbering a target moves every alias that refers to it. Aliases may
 * point at members declared further down, which C# accepts as long as no chain of references
 * loops. Enum.Parse on any name returns the shared value, while turning a value back into text
 * yields only one of its names. The smaller enums below reuse the alias pattern, and
 * ShutdownReasons adds display text through DescriptionAttribute.
 */
namespace BravaTia.Shared.Enums
{
    /// <summary>
    /// Summary description for MessageType.
    /// </summary>
    public enum MessageTypes : int
    {
        // Other spellings of messages below, placed here only so that ToString() keeps writing the first name (Mono).
        GetAlertSystemMessages = GET_SYS_MESSAGES_REQUEST, // the UI's GET_SYS_MESSAGES_REQUEST under XmlAnalyzer.GetAlertSystemMessagesRequest's name
        /// <summary>
        /// Through PROJECT_LEVELS_REQUEST this resolves to 1215, far from ProjectLevels at 76, so
        /// this request and its similarly named reply are not neighbouring codes the way pairs such
        /// as GetActiveProducts (10) and ActiveProductsList (11) are.
        /// </summary>
        GetProjectLevels = PROJECT_LEVELS_REQUEST, // the UI's PROJECT_LEVELS_REQUEST under XmlAnalyzer.GetProjectLevelsRequest's name
        /// <summary>
        /// This line and the next both resolve to GetLoginFormSettings, 296, as does LoginSettings
        /// near the end, giving 296 four names. A switch over MessageTypes can hold only one case
        /// label for 296, because C# rejects two labels with the same constant value.
        /// </summary>
        LOGIN_FORM_SETTINGS_GET_REQUEST = GetLoginFormSettings,
        GET_LOGIN_FORM_SETTINGS_REQUEST = GetLoginFormSettings,
        
        /// <summary>
        /// No member of MessageTypes is declared with 0, so default(MessageTypes), a field never
        /// assigned or a cast of 0 has no name. ToString gives "0" and Enum.IsDefined reports
        /// false, which keeps that value apart from None.
        /// </summary>
        Startup = 1,
        CycleInfo = 2,
        /// <summary>
        /// AgentAlive (3) is also HEARTBEAT near the end, so an agent heartbeat parsed under either
        /// name is the same code; PROCESS_HEARTBEAT (1209), PING (1204), ClientAlive (822) and
        /// BrokerKeepAlive (382) are each separate codes.
        /// </summary>
        AgentAlive = 3,
        Policy = 4,
        ShuttingDown = 5,
        ShutDown = 6,

        LicenseServerInfo = 7,
        GetLicenseServerInfo = 8,
        /// <summary>
        /// None is an ordinary code, 9, and NONE near the end is the same 9. It is unrelated to the
        /// unnamed default of 0, and BAD_TYPE (710), MSG_NULL (1183), Undefined (1428) and Unknown
        /// (1429) are each separate codes, so a test for one of these names matches none of the
        /// others.
        /// </summary>
        None = 9,
        GetActiveProducts = 10,
        ActiveProductsList = 11,
        LicenseUsageInfoSeparateChartLines = 12,
        LicenseUsageInfo = 13,
        RemoveLicense = 14,

        /// <summary>
        /// Number 15 is skipped, so casting 15 to MessageTypes gives a value without a name,
        /// printed as "15" and rejected by Enum.IsDefined. The first run has several such gaps, for
        /// example 19, 23, 24 and 29.
        /// </summary>
        AgentPolicy = 16,


        GetUnManagedWorkstations = 17,
        UnManagedWorkstations = 18,

        /// <summary>
        /// Statistics (20) is also STATISTICS near the end, while STATISTICS2_REQUEST (1308) with
        /// its alias STATISTICS_2, GetStatistics2 (177) and GetSelectedStatistics (318) are each
        /// other codes, so the statistics spellings do not all compare equal.
        /// </summary>
        Statistics = 20,
        GetUsers = 21,
        UsersList = 22,

        GetActiveUsers = 25,
        ActiveUsersList = 26,

        Error = 27,
        /// <summary>
        /// Exception, ErrorEncountered, ErrorResponse and ErrorMessage all resolve to Error's 27,
        /// so five names compare equal and parse to the same value, and only one of them can appear
        /// as a case label in a switch.
        /// </summary>
        Exception = Error,
        /// <summary>
        /// Success (28) has two more names, SuccessResponse and SuccessMessage, declared near the
        /// end of the enum.
        /// </summary>
        Success = 28,
        GetADUserDetails = 30,
        ADUserDetails = 31,

        GetProductsList = 32,
        ProductsList = 33,

        GetManagedWorkstations = 34,
        ManagedWorkstations = 35,

        GetServersStatistics = 36,
        ServersStatistics = 37,

        GetClosedProcesses = 40,
        ClosedProcesses = 41,

        GetWorkstationList = 42,
        WorkstationList = 43,

        GetWarningList = 44,
        WarningList = 45,

        GetAgentManifest = 46,
        AgentManifest = 47,

        GetGeneralInfo = 48,
        GeneralInfo = 49,

        GetDenials = 50,
        Denials = 51,

        GetWorkstationsStatus = 52,
        WorkstationsStatus = 53,
        FreeLicenseAvailable = 54,

        GetPackageLicenses = 55,
        PackageLicenses = 56,


        GetLicensesShowList = 57,
        LicensesShowList = 58,

        UpdateLicensesShowList = 59,

        GetServersList = 60,
        ServersList = 61,

        GetVendorsList = 62,
        VendorsList = 63,

        AlertResponse = 65,

        AlertSystemMessages = 68,
        LicenseReleased = 69,

        /// <summary>
        /// GroupsList (72) on the next line is also GROUPSLIST, but GROUPS_LIST_REQUEST (1031) and
        /// GROUP_LIST_REQUEST (1034) are separate codes; REQ_FULL_GROUPLIST follows 1031.
        /// </summary>
        GetGroupsList = 71,
        GroupsList = 72,

        GetProjectsList = 73,
        ProjectsList = 74,

        ProjectLevels = 76,

        /// <summary>
        /// GetGroupLevels resolves forward to GROUP_LEVELS_REQUEST, 1033, while GroupLevels below
        /// stays 78, so this request and reply sit in different numbering runs, and changing
        /// GROUP_LEVELS_REQUEST moves this name with it.
        /// </summary>
        GetGroupLevels = GROUP_LEVELS_REQUEST,
        GroupLevels = 78,

        ShowProjectUI = 79,

        GetProjectsListPerUser = 80,
        ProjectsListPerUser = 81,

        GetFullUsersList = 82,

        /// <summary>
        /// GetUserDetails takes GET_USER_DETAILS_REQUEST's 1020, and GetUserDetails2 further down
        /// takes GET_USER_DETAILS2_REQUEST's 1019, so the 2 variant ends up one lower. The replies
        /// UserDetails (84) and UserDetails2 (292) keep numbers of their own.
        /// </summary>
        GetUserDetails = GET_USER_DETAILS_REQUEST,
        UserDetails = 84,


        /// <summary>
        /// AddUser (86) also answers to ADDUSER, but ADD_USER is 902, ADD_USER_REQUEST is 666 and
        /// AddUser2 is 294. Names that differ only in case or underscores can be different codes,
        /// so check the value before reusing one.
        /// </summary>
        AddUser = 86,
        UserAdded = 87,

        UpdateGroup = 89,

        GroupAdded = 91,

        GetGroupUsers = 92,
        GroupUsers = 93,

        UpdateProject = 95,
        AddProject = 96,

        ProjectAdded = 97,

        GetProjectUsers = 98,

        UpdateUsersPerProject = 99,

        LogReader = 100,

        ExternalCommand = 101,

        VendorCycler = 102,

        OptionFileReader = 103,

        GetFullPermissionsList = 104,
        FullPermissionsList = 105,


        GetOptFilesList = 106,
        OptFilesList = 107,

        GetHostsPerPage = 108,
        FullHostsList = 109,


        GetFullHostGroupsList = 110,
        FullHostGroupsList = 111,


        GetFullIPsList = 112,
        FullIPsList = 113,


        RemoveOptFile = 114,
        OptFileRemoved = 115,

        RemoveUser = 118,
        UserRemoved = 119,

        GetFullFeaturesList = 122,
        FullFeaturesList = 123,


        UpdateOptFileDetails = 127,
        GroupRemoved = 128,


        RemoveHost = 132,
        HostRemoved = 133,

        /// <summary>
        /// HostAdded (135) is also HOSTADDED, while HOSTGROUP_ADDED (1082) is not HostGroupAdded
        /// (144). ADD_HOST_REQUEST (639), with its alias REQ_ADD_HOST, is a different code from
        /// AddHost.
        /// </summary>
        AddHost = 134,
        HostAdded = 135,
        RemoveHostGroups = 139,
        HostGroupRemoved = 140,

        AddHostGroup = 143,
        HostGroupAdded = 144,
        
        GetPerFeatureData = 149,
        PerFeatureData = 150,

        GetPerUserPermissionsData = 151,
        PerUserPermissionsData = 152,

        GetPerGroupPermissionsData = 153,
        PerGroupPermissionsData = 154,

        GetPerHostPermissionsData = 155,
        PerHostPermissionsData = 156,

        GetPerHostGroupPermissionsData = 157,
        PerHostGroupPermissionsData = 158,

        GetPerIPPermissionsData = 159,
        PerIPPermissionsData = 160,

        UpdateFeatureDetails = 161,

        GetFullPolicyList = 162,
        FullPolicyList = 163,

        UpdatePolicyDetails = 164,


        GetPreview = 165,

        WriteToServer = 166,

        GetFeaturesList = 168,

        
        LicenseUsageAdded = 172,

        GroupDeleted = 174,
        
        DeleteProject = 175,
        ProjectDeleted = 176,

        GetStatistics2 = 177,
        GetProductsList2 = 178,

        GetWorkingHours = 179,
        WorkingHours = 180,

        SetWorkingHours = 181,

        GetConfiguredServers = 182,
        ConfiguredServers = 183,

        GetGeneralInfo2 = 185,
        GetAlertSystemMessages2 = 186,
        /// <summary>
        /// GetConfig (187) is also GET_CONFIG and GET_EXPORT_CONFIGURATION_REQUEST; GetConfigEx is
        /// not among them, since it resolves to GET_BASIC_CONFIG_REQUEST, 906.
        /// </summary>
        GetConfig = 187,
        ConfigList = 188,

        /// <summary>
        /// Six names resolve to 189: this one, UPDATE_BRAVATIA_CONFIG_REQUEST,
        /// SET_CONFIG_UPDATE_RESPONSE, ImportConfig, SET_CONFIG_RESPONSE and SaveConfig.
        /// CONFIG_CHANGED is not among them, since it resolves to UPDATE_ADVANCED_CONFIG_REQUEST,
        /// 1374, and ConfigUpdated is 329.
        /// </summary>
        UpdateConfig = 189,

        /// <summary>
        /// ConfigList's 188 carries five names in all: ConfigList, this one, ConfigurationResponse,
        /// MonitoredProcessesConfiguration and GetConfigMessages. All of them parse to 188 and
        /// compare equal.
        /// </summary>
        GetConfigResponse = ConfigList,
        GetFeaturesDescriptionList = 190,

        DeleteFeatureDescription = 191,


        AddFeatureDescription = 192,


        UpdateFeatureDescription = 193,


        GetPackagesList = 194,


        GetFeaturesPerPackage = 195,


        UpdateFeaturesPerPackage = 196,


        FeaturesDescriptionList = 197,


        FeatureDescriptionAdded = 198,


        PackagesList = 199,

        FeaturesPerPackage = 200,

        GetQueryData = 201,

        DeleteQuery = 202,

        AddQuery = 203,

        GetQueryNames = 204,
        
        QueryDataDetails = 205,

        QueryAdded = 206,

        FillComboBoxQueries = 207,

        GetDenialsChart = 209,

        DenialsChart = 210,

        CloseApplication = 211,
        CloseApplicationReport = 212,
        UpdateFeaturesDescriptionList = 213,

        GetUserDescription = 214, 
        UserDescription = 215,

        DeleteWorkstations = 216,

        ClearEasyAdminAlerts = 217,

        GetUsersForPage = 218,

        CountGetUsersForPage = 219,
        TotalCountUsersForPage = 220,

        GetChildGroups = 221,

        AddUsersToGroup = 222,
        DeleteUsersFromGroup = 223,

        AddRolesToUser = 225,
        AddRoleToUsers = 226,
        
        AddRoleToParentRoles = 227,
        AddRolesToParentRole = 228,
        AddRole = 229,
        AddResource = 230,
        AddResourceToEntities = 231,
        AddEntityToResources = 232,

        EditAdminLogin = 233,
        EditRegularUserLogin = 234,
        EditRole = 235,

        UserLogout = 236,

        /// <summary>
        /// UserAuthentication (237) has four other names declared later: UserLogin,
        /// USER_AUTHENTICATION_REQUEST, USER_AUTHENTICATE_REQUEST and UIAuthenticationRequest.
        /// Authentication is not one of them, since it resolves to UserAuthenticationCheckResponse,
        /// 1435, while UserAuthenticationResult (1436) is also UserAuthenticationResponse and
        /// SessionId.
        /// </summary>
        UserAuthentication = 237,

        SessionAuthenticationID = 238,

        AddGroup2 = 239,
        GetUserRoles = 240,
        UserRoles = 241,
        GetRoleParents = 242,
        RoleParents = 243,
        UpdateEntityToResources = 244,
        UpdateRoleToRoles = 245,

        UpdateUserToRoles = 246,
        GetInfoRolesWithUser = 247,
        InfoRolesWithUser = 248,
        GetInfoResourceWithUser = 249,
        InfoResourceWithUser = 250,
        DuplicateRole = 251,
        GetInitialPermissions = 252,
        InitialPermissions = 253,
        DuplicateUserPermission = 254,

        AddRolesToGroup = 255,
        AddRoleToGroups = 256,
        GetGroupRoles = 257,
        GroupRoles = 258,
        UpdateGroupToRoles = 259,
        GetInfoRolesWithGroup = 260,
        InfoRolesWithGroup = 261,
        GetInfoResourceWithGroup = 262,
        InfoResourceWithGroup = 263,
        DuplicateGroupPermission = 264,
        GetLicensePanelPermissions = 265,
        LicensePanelPermissions = 266,
        GetActiveProductsPanelPermissions = 267,
        ActiveProductsPanelPermissions = 268,
        GetAllRoles = 269,
        RolesList = 270,
        DeleteRole = 271,
        DeleteUsersFromRole = 272,
        GetPermissionType = 273,
        PermissionType = 274,
        GetRoleResources = 275,
        RoleResources = 276,
        GetRoleDetails = 277,
        RoleDetails = 278,
        GetResourcesForPage = 279,
        ResourceListForPage = 280,
        DeleteRoleParents = 281,
        UpdateRoleResources = 282,
        AddIP = 283,
        IPAdded = 284,
        DeleteIPs = 285,
        HostsPerPage = 286,
        AddHostsToHostGroup = 287,
        DeleteHostsFromHostGroup = 288,
        GetRoleGroups = 289,
        RoleGroups = 290,
        DeleteGroupsFromRole = 291,
        UserDetails2 = 292,
        GetUserDetails2 = GET_USER_DETAILS2_REQUEST,
        AddUser2 = 294,
        ResetADSyncDate = 295,
        /// <summary>
        /// The three alias lines at the top of the enum and LoginSettings all take their value from
        /// here, so they follow whatever number is written on this line. The separate
        /// MSG_LOGIN_FORM_SETTINGS (1181) and LOGIN_FORM_TEST_SETTINGS_GET_RESULT_REQUEST (1140) do
        /// not.
        /// </summary>
        GetLoginFormSettings = 296,
        /// <summary>
        /// SkipLoginForm (297) is also LogInNotRequiredResponse and LoginSessionResponse, and
        /// ShowLoginForm (298) on the next line is also AuthenticationRequired and
        /// LogInFormSettingsResponse.
        /// </summary>
        SkipLoginForm = 297,
        ShowLoginForm = 298,
        RoleAdded = 299, 
        DeleteGroup2 = 300,
        PortStatus = 301,
        UpdateUserDetails2 = 302,
        BrokerCommandsList = 303,

        GetControlPanelPermissions = 304,
        ControlPanelPermissions = 305,

        GetAgentVersions = 306,
        AgentVersions = 307,

        DeleteProjects = 308,
        AddUsersToProject = 309,
        DeleteUsersFromProject = 310,

        BrokerCommandExecutionResult = 311,

        UpdateUserRoles = 312,

        /// <summary>
        /// Besides UPD_FEATURES, UPDATE_PRODUCTS_FEATURES and UPDATE_PRODUCTS_FEATURES_REQUEST
        /// resolve to this 313. UpdateProductsFeatures2 (315) likewise has UPD_ACTIVE_PRODUCTS,
        /// UPDATE_PRODUCTS_FEATURES2_REQUEST and UPDATE_PRODUCTS_FEATURES_2.
        /// </summary>
        UpdateProductsFeatures = 313,

        /// <summary>
        /// NoPermission (314) is also PermissionDeniedResponse, AccessDenied and MSG_NO_PERMISSION.
        /// It sits between UpdateProductsFeatures (313) and UpdateProductsFeatures2 (315), so those
        /// two are not adjacent codes.
        /// </summary>
        NoPermission = 314,

        UpdateProductsFeatures2 = 315,
        GetLicenseActivityPanelPermissions = 316,
        LicenseActivityPanelPermissions = 317,
        GetSelectedStatistics = 318,
        SelectedStatistics = 319,
        
        GetLicensesInformation = 320,
        LicensesInformation = 321,

        SET_ADMIN = SetAdmin, // placed here so that ToString() writes SetAdmin (Mono); moving alias lines changes the names written
        /// <summary>
        /// SetAdmin (322) is also SET_ADMIN just above and SET_ADMIN_REQUEST near the end, so three
        /// names share 322.
        /// </summary>
        SetAdmin = 322,
        GetWorkstationsStatus3 = 323,
        WorkstationsStatus3 = 324,

        GetLicenseServerInfo2 = 325,
        LicenseServerInfo2 = 326,

        /// <summary>
        /// GetActiveProducts2 (327) is also ACTIVE_PRODUCTS2_REQUEST. ACTIVE_PRODUCTS_2_REQUEST is
        /// 629, GET_ACTIVE_PRODUCTS2 is 900 and ACTIVE_PRODUCTS_REQUEST is 630, so these
        /// near-identical names are separate codes.
        /// </summary>
        GetActiveProducts2 = 327,
        ActiveProducts2 = 328,

        ConfigUpdated = 329,

        ProcessesSuspended = 332,

        GetServersStatistics2 = 333,
        ServersStatistics2 = 334,

        AdministerHost = 335,

        GetUserUsage2 = 336,
        UserUsage2 = 337,

        GetTotalLicenseUsage =338,
        TotalLicenseUsage = 339,

        GetAgentSettings = 340,
        AgentSettings = 341,
        SetAgentSettings = 342,
        
        GetActiveAgentSettings = 343,
        ActiveAgentSettings= 344,

        SaveActiveAgentSettings = 345,

        GetMonitoredProcesses = 346,
        MonitoredProcessesList = 347,

        AddMonitoredProcess = 348,
        UpdateMonitoredProcess = 349,
        DeleteMonitoredProcess = 350,
        
        GetProcessFeatures = 351,
        ProcessFeatures = 352,
        AddFeatureToProcess = 353,
        AddVendorFeaturesToProcess = 354,
        RemoveProcessFeature = 355,

        GetAllPermissions = 356,
        AllPermissions = 357,
        SaveAllPermissions = 358,

        ActiveDirectoryGroupUsage = 359,

        ShowAgentConsole = 360,

        LicenseFiles = 361,

        GetLicenseProcurement = 362,
        LicenseProcurement = 363,

        AddSelectedStatistics = 370,

        GetUserSettings = 371,
        UserSettings = 372,
        SaveUserSettings = 373,
        UserSettingsSave = 374,
        DeleteSelectedStatistics = 375,
        ResetDisactivatedTime = 376,

        GetLicenseNotInUse = 377,
        AssetInfoList = 379,

        DisableProjects = 380,
        EnableProjects = 381,
        BrokerKeepAlive = 382,

        GetProjectDetails = 383,
        ProjectDetails = 384,
        LicenseUsageChart = 386,

        GetPriorityType = 387,
        PriorityType = 388,

        GetCreatedIn = 389,
        CreatedIn = 390,

        GetProjectSettingConfiguration = 391,
        ProjectSettingConfiguration = 392,
        UpdateProjectSettingConfiguration = 393,

        RemoveBroker = 394,

        GetHostAvailability = 395,
        HostAvailability = 396,

        MonitoredProcessList = 397,

        GetAuditSummaryReport = 398,
        ProcessCycleInfo = 399,

        GetExtensionInfo = 400,
        ExtensionInfo = 401,

        GetAuditUserDetailsReport = 402,

        ReleaseProcess = 403,


        AuditSummaryReport = 404,

        GetLmHostNames = 405,
        LmHostNames = 406,

        HostAvailabilityChart =407,

        Warning = 408,

        ImportConfigurationSettings = 409,
        ExportConfigurationSettings = 410,

        /// <summary>
        /// UpdateFeaturesPackages (416) is also PKG_UPD, UPDATE_PACKAGE_FEATURES2_REQUEST and
        /// UPDATE_FEATURES_PACKAGES. The numbers 411 to 415 just before it have no name.
        /// </summary>
        UpdateFeaturesPackages = 416,

        EnableDisableUsers = 417,

        CleanupData = 418,

        GetDataCleanupProgressUpdate = 419,

        GetFeatureUsageStatistics = 420,

        CleanupDataProgressUpdate = 421,

        GetLicenseReleaseMethods = 422,

        LicenseReleaseMethods = 423,

        GetDefaultProcessSettings = 424,

        DefaultProcessSettings = 425,

        /// <summary>
        /// GetLdapPreview (426) is also LdapPreviewRequest and LDAP_GET_PREVIEW_MESSAGE_TYPE, while
        /// LdapPreview (427) is also GetLdapGroupRulesPreviewReturn and LMA_GET_LDAP_PREVIEW, so
        /// the LDAP_GET_ and LMA_GET_ preview spellings land on different numbers.
        /// </summary>
        GetLdapPreview = 426,

        LdapPreview = 427,

        GetLdapSyncs = 428,

        LdapSyncs = 429,

        RunLdapSyncDef = 430,

        GetLdapSyncEntities = 431,

        LdapSyncEntities = 432,

        EnableDisableLdapSyncDef = 433,

        GetLdapEntities = 434,

        LdapEntities = 435,

        SyncEntityNow = 436,
        
        UpdateLdapEntities = 437,

        UpdateLdapSyncEntity = 438,

        UpdateLdapSyncEntities = 439,

        GetLdapSyncNames = 440,

        LdapSyncNames = 441,

        GetRecentLicensesDenials = 442,

        GetLicenseUtilization = 443,

        /// <summary>
        /// Resolves to GET_GROUP_DATA_REQUEST, 930, so 444, the slot between GetLicenseUtilization
        /// (443) and GroupDetails (445), has no name of its own.
        /// </summary>
        GetGroupDetails = GET_GROUP_DATA_REQUEST,

        GroupDetails = 445,

        GetSessionIdleTimes = 446,

        SessionIdleTimes = 447,

        SessionIdleTimesChart = 448,

        GetMatchedArcGisLicenseManagers = 451,

        MatchedArcGisLicenseManagers = 452,

        GetArcGisLevelUsage = 453,

        ArcGisLevelUsage = 454,

        RecentLicensesDenials = 455,

        GetDenialMessageTypeList = 456,

        DenialMessageTypeList = 457,

        GetDenialSeries = 458,

        DenialSeries = 459,

        GetLicenseActivityByGroup = 460,

        LicenseActivityByGroup = 461,

        GetLicenseActivityGroupColumns = 462,

        LicenseActivityGroupColumns = 463,

        GetAlertsRules = 464,

        AddAlertRule = 465,

        UpdateAlertRule = 466,

        DeleteAlertRule = 467,

        GetAlertRuleComponents = 468,

        UpdateAlertRuleComponents = 469,

        GetAlertRuleConditionDefinitions = 470,

        GetEmailSMSSettings = 471,

        UpdateEmailSMSSettings = 472,

        TestEmailSettings = 473,

        TestSMSSettings = 474,

        GetAlertDescription = 475,

        GetBravaTiaLicenseOverview = 476,

        GetAdministrationPermissions = 477,

        AdministrationPermissions = 478,

        GetGuestRoleSetting = 479,

        ShowGuestRoleSetting = 480,

        UpdateRoleSetting = 481,

        GetLmFiles = 482,

        DownloadLmFile = 483,

        FetchFileStatus = 484,
        BrokerConfiguration = 485,

        GetFileFetchConfig = 486,

        UpdateFileFetchConfig = 487,

        LdapResetSync = 488,

        GetServerObject = 489,

        ServerObject = 490,

        AddUnmanagedVendor = 491,

        GetUnmanagedVendor = 492,

        DeleteUnmanagedProcessVendor = 493,

        DefaultUnmanagedProcessSettings = 494,

        GetDefaultUnmanagedProcessSettings = 495,

        GetLicenseUsageReport = 496,

        LicenseUsageReport = 497,

        BrokerPortDenials = 494,

        SetServerObject = 498,

        GetSystemMessages = 499,

        WorkstationPermissions = 500,

        GetWorkstationPermissions = 501,

        GetDefaultTimeZoneSetting = 502,


        DefaultTimeZoneSetting = 503,

        UpdateDefaultTimeZoneSetting = 504,

        SetLicenseServer = 505,
        LicenseUtilization = 506,

        TestUnmanagedVendorName = 507,

        GetSaasCustomerList = 509,

        LicenseUsageHeatmap = 511,

        LogsUploaderLogReader = 512,

        SetDefaultProject = 513,

        GetOptionFileFeatureValidKeywords = 514,
        GetOptFileContent = 515,

        GetLicenseTypes = 516,

        SetFullLogging = 517,

        BrokerQueueIsFull = 518,

        DataCompletionStatus = 519,

        AuditUserDetailsReport=520,

        SetProjectToUsageSessionByFeature=521,
        SetProjectToUsageSessionByProcess=522,

        AgentIsLicenseAvailable = 523,
        AgentLicenseAvailablility = 524,

        GetRouterGroups = 525,
        UpdateRouterGroupsAndComponents = 526,
        GetRouterMonitoring = 527,

        AgentStepRequest = 528,
        AgentStepResponse =529,

        AgentProcedureTmplGetList = 530,
        AgentProcedureTmplCreate = 531,
        AgentProcedureTmplDelete = 532,
        AgentProcedureTmplUpdate = 533,

        ExportRouteInstructions = 534,

        ImportRouteInstructions = 535,

        MonitoredProcessGetNames = 536,

        CompositeLogLicenseDataReaderMessage = 537,

        ClearCleanupProcesses = 538,

        GetProjectsUsage = 539,

        SetLMServerFullLogging = 540,

        UpdateCheckoutPolicy = 541,
        UploadLicenseFile = 542,

        GetTrustedAuthenticationConfiguration = 544,
        UpdateTrustedAuthenticationConfiguration = 545,
        
        AddLicenseInfo = 546,
        AddLicenseUsage = 547,
        GetFeatureUsagePerUser = 548,
        FeatureUsagePerUser = 549,

        GetFeatureUsagePerGroup = 550,
        FeatureUsagePerGroup = 551,

        GetSupportSummaryReport = 552,
        SupportSummaryReport =553,

        GetPortsSettings = 554,

        StartLogsUploading = 555,

        EndLogsUploading = 556,

        LogsUploaderKeepAlive = 557,

        GetGroupTotalUsers = 558,
        AgentNeedToCheckProjectState = 559,

        ApproveLicenseServer = 560,
        IgnoreLicenseServer = 561,

        GetUniqueUsersWorkStationsPerVendor = 562,

        SubscriptionLicenseChanged = 563,
        GetSubscriptionUtilization = 564,

        GetDenialsSettings =565,
        UpdateDenialsSettings = 566,
        GetExcludedDenials = 567,
        UpdateExcludedDenials = 568,

        GetBrokerCommands = 569,
        BrokerCommands = 570,

        AnonymizeUser = 571,

        AsyncResultToken = 572,
        GetAsyncResult = 573,

        AsyncRequestProcessingState = 574,
        ProcessCycleInfoAsync = 575,

        AgentApplicationRestart = 576,

        RecalculateLicenseFile = 577,        
        GetFullLoggingSettings = 578,

        GetTokenFlexVendors = 579,
        GetTokenFlexStructure = 580,
        ResetTokenFlexTree = 581,
        UpdateTokenFlexStructure = 582,
        AddTokenFlexProductFamily = 583,
        UpdateTokenFlexProductFamily = 584,
        DeleteTokenFlexProductFamily = 585,
        UpdateTokenFlexTokensSettings = 586,
        UpdateTokenRates = 587,
        ExportTokenFlexProductsFamilies = 588,
        UpdateTokenFlexProductsDefaultFamilies = 589,

        UserCheck = 590,

        GetTokenFlexLicenseServers = 591,
        GetTokenFlexUsage = 592,

        ChangePassword = 593,
        TokenFlexClosedProcessesSummary = 594,

        ResetPassword = 595,

        EmailSettingsTestResult = 596,
        GetTokenFlexDoubleConsumption = 597,

        GetEmailNotificationsSettings = 598,
        UpdateEmailNotificationsSettings = 599,

        ImportUsers = 600,

        RunTokenFlexDailyComputation = 601,

        GetVendorDistinctFamilies = 602,

        CheckVerificationCode = 603,

        AddUserEmail = 604,
        CheckStrongPasswordOn = 605,
        CheckUser = 606,

        GetCTASettings = 607,

        GetLicenseServersList = 608,

        GetAllSecuritySettings = 609,
        UpdateSecuritySettings = 610,

        GetBravaTiaLicenseFile = 611,
        SendSupportSummaryReport = 612,

	    SetLoggerConfigFile = 613,

        UpgradeLicenseFile = 614,
        DowngradeLicenseFile = 615,

        GetNNUVendors = 616,
        GetNNULicenseServers =617,
        GetNNUAssetInfoList =618,
        GetNNUAllocation = 619,
        GetNNUUsage = 620,
        GetNNULicenseTypes = 621,
        IsUserInAdminRole = 622,
        GetNNUNotUsed = 623,
        /// <summary>
        /// This is the last member of the first run, at 624. The run below begins at 625, so
        /// appending a member here with 625 would give it the same code as
        /// ACTIVE_AND_DIRECTORY_GROUPS_REQUEST.
        /// </summary>
        SetLDAPLoggingLevel = 624,

        // Names used by the server (037) and the configuration tool (026); numbers fixed from here on.
        ACTIVE_AND_DIRECTORY_GROUPS_REQUEST = 625,
        /// <summary>
        /// ACTIVE_DIRECTORY_GROUP_USAGE_LIST (626) is unrelated to ActiveDirectoryGroupUsage (359)
        /// in the first run; each is a separate code.
        /// </summary>
        ACTIVE_DIRECTORY_GROUP_USAGE_LIST = 626,
        ACTIVE_LM_SETTINGS_REPLY = 627,
        /// <summary>
        /// From 625 on, each member with its own number takes the next number in line order, and an
        /// alias line uses up its slot without filling it. This line stands where 628 would fall
        /// and resolves to 327 instead, so 628 has no name and ACTIVE_PRODUCTS_2_REQUEST carries on
        /// at 629.
        /// </summary>
        ACTIVE_PRODUCTS2_REQUEST = GetActiveProducts2, // the agents' GetActiveProducts2 under the UI's name (one request, one handler)
        ACTIVE_PRODUCTS_2_REQUEST = 629,
        ACTIVE_PRODUCTS_REQUEST = 630,
        ADDUSERGROUP = 631,
        ADD_FEATURE_DESCRIPTION_REQUEST = 632,
        ADD_FEATURE_MESSAGE = 633,
        ADD_FEATURE_TO_PROCESS_REQUEST = 634,
        ADD_GROUP2_REQUEST = 635,
        /// <summary>
        /// This refers two lines ahead to ADD_HOST_TO_HOSTGROUP_REQUEST, 640, and ADD_HOST_GROUP on
        /// the next line refers ahead to 638. Forward references build as long as no two names
        /// refer to each other in a loop, and their slots, 636 and 637, stay without a name.
        /// </summary>
        ADD_HOSTS_TO_HOST_GRP = ADD_HOST_TO_HOSTGROUP_REQUEST,
        ADD_HOST_GROUP = ADD_HOST_GROUP_REQUEST,
        ADD_HOST_GROUP_REQUEST = 638,
        ADD_HOST_REQUEST = 639,
        ADD_HOST_TO_HOSTGROUP_REQUEST = 640,
        ADD_IP_REQUEST = 641,
        ADD_LICENSE_INFO_REQUEST = 642,
        ADD_LICENSE_USAGE_REQUEST = 643,
        ADD_MONITORED_PROCESS_REQUEST = 644,
        ADD_PROJECT = ADD_PROJECT_REQUEST,
        ADD_PROJECT_REQUEST = 646,
        ADD_QUERY_REQUEST = 647,
        ADD_RESOURCES_TO_ENTITY_REQUEST = 648,
        ADD_RESOURCE_TO_ENTITIES_REQUEST = 649,
        ADD_ROLES_TO_GROUP_REQUEST = 650,
        ADD_ROLES_TO_PARENT_ROLE_REQUEST = 651,
        ADD_ROLES_TO_USER_REQUEST = 652,
        ADD_ROLE_REQUEST = 653,
        ADD_ROLE_TO_GROUPS_REQUEST = 654,
        ADD_ROLE_TO_PARENT_ROLES_REQUEST = 655,
        ADD_ROLE_TO_USERS_REQUEST = 656,
        ADD_SECURITY_ROLE = 657,
        ADD_SELECTED = ADD_SELECTED_STATISTICS_REQUEST,
        ADD_SELECTED_STATISTICS_REQUEST = 659,
        ADD_UNMANAGED_VENDOR_REQUEST = 660,
        /// <summary>
        /// ADD_USER and AddUserDetails2 both resolve to GET_ADD_PAGE_INFORMATION_REQUEST, 902, not
        /// to ADD_USER_REQUEST (666), which AddUserDetails follows instead.
        /// </summary>
        ADD_USER = GET_ADD_PAGE_INFORMATION_REQUEST,
        ADD_USERS_CSV = 662,
        ADD_USERS_TO_GROUP_REQUEST = 663,
        ADD_USERS_TO_PROJECT_REQUEST = 664,
        ADD_USER_EMAIL_REQUEST = 665,
        ADD_USER_REQUEST = 666,
        ADD_VENDORFEATURES_TO_PROCESS_REQUEST = 667,
        ADMINISTER_HOST_REQUEST = 668,
        ADUserDetailsResponse = 669,
        AGENT = 670,
        AGENTRESPONSE = 671,
        AGENT_USERS_STATUS_2 = 672,
        AGENT_VERSIONS_REQUEST = 673,
        AGR_PROC_TMPL_CREATE_REQUEST = 674,
        AGR_PROC_TMPL_DELETE_REQUEST = 675,
        AGR_PROC_TMPL_GET_REQUEST = 676,
        AGR_PROC_TMPL_MONITORED_NAME_GET_REQUEST = 677,
        AGR_PROC_TMPL_UPDATE_REQUEST = 678,
        ALERT_DESCRIPTION_GET_REQUEST = 679,
        ALERT_RULES_GET_REQUEST = 680,
        ALERT_RULE_ADD_REQUEST = 681,
        ALERT_RULE_COMPONENTS_GET_REQUEST = 682,
        ALERT_RULE_COMPONENTS_UPDATE_REQUEST = 683,
        ALERT_RULE_CONDITION_DEFINITIONS_GET_REQUEST = 684,
        ALERT_RULE_DELETE_REQUEST = 685,
        ALERT_RULE_UDPATE_REQUEST = 686,
        ANONYMIZE_USER_REQUEST = 687,
        APPLICATIONSTARTUP = 688,
        APPLICATION_CYCLE = 689,
        APPROVE_LICENSE_SERVER = 690,
        ActiveProductsInfo = 691,
        ActiveProductsInfoResponse2 = 692,
        /// <summary>
        /// AddGroupDetails follows ADD_GROUP2_REQUEST (635); AddGroup2 in the first run is 239, a
        /// different code.
        /// </summary>
        AddGroupDetails = ADD_GROUP2_REQUEST,
        AddQueryName = 694,
        AddUserDetails = ADD_USER_REQUEST,
        AddUserDetails2 = GET_ADD_PAGE_INFORMATION_REQUEST,
        AgentChecksProjectlicense = 697,
        AgentLicenseReleased = 698,
        AgentManagerCmd = 699,
        AgentScript = 700,
        AgentShuttingDown = 701,
        AlertSystemMessages2Response = 702,
        AllPermissionsMessage = 703,
        AllPermissionsResponse = 704,
        AllProjectsResponse = 705,
        ArcGisProductUsage = 706,
        AsyncGetResult = 707,
        AsyncProcessCycleInfo = 708,
        Availability = 709,
        BAD_TYPE = 710,
        BRAVATIA_LICENSE_FILE_GET_REQUEST = 711,
        BRAVATIA_LICENSE_GET_OVERVIEW_REQUEST = 712,
        BROKER_MESSAGE_REQUEST = 713,
        BravaTia_InUse = 714,
        BravaTia_InUse_Hosts = 715,
        BrokerCommandResultMessage = 716,
        BrokerConfigurationMessage = 717,
        BrokerKeepAliveMessage = 718,
        CHANGE_PASSWORD_REQUEST = 719,
        CHANGE_REGULARUSER_PASSWORD_REQUEST = 720,
        CHECKIN = 721,
        CHECKOUT = 722,
        CHECK_AD_CREDENTIALS = 723,
        CHECK_STRONG_PASSWORD_REQUEST = 724,
        CHECK_USER_REQUEST = 725,
        CHECK_VERIFICATION_CODE_REQUEST = 726,
        CLEANUP_LM_DATA_REQUEST = 727,
        CLEAR_CLEANUP_PROCESSES_REQUEST = 728,
        CLEAR_EASYADMIN_ALERTS_REQUEST = 729,
        CLEAR_LDAP_SYNC_MESSAGES_REQUEST = 730,
        CLOSED_PROCESS = 731,
        CLOSED_PROCESSES_RESPONSE = 732,
        CLOSE_APP = 733,
        CLOSE_APPLICATION_REQUEST = 734,
        CONFIGURATION_IMPORTED_DOT_XLSX_RESPONSE = 735,
        /// <summary>
        /// CONFIG_CHANGED follows UPDATE_ADVANCED_CONFIG_REQUEST, 1374, so it matches neither
        /// UpdateConfig (189) nor ConfigUpdated (329).
        /// </summary>
        CONFIG_CHANGED = UPDATE_ADVANCED_CONFIG_REQUEST,
        CONFIG_SETTINGS_REPLY = 737,
        COUNT_USERS_FOR_PAGE_REQUEST = 738,
        CSDom_GetLicenseUsageInfo = 739,
        CSDom_RetrieveOptionsFile = 740,
        CSMenu_AddAdministratorEmail = 741,
        CSMenu_AddHoliday = 742,
        CSMenu_Backup = 743,
        CSMenu_CleanBackup = 744,
        CSMenu_ClearServedData = 745,
        CSMenu_DeleteHoliday = 746,
        CSMenu_GetAdministratorEmails = 747,
        CSMenu_GetAdvancedServerSettings = 748,
        CSMenu_GetAllHolidays = 749,
        CSMenu_GetDBPath = 750,
        CSMenu_GetDownloadOptions = 751,
        CSMenu_GetEmailTemplate = 752,
        CSMenu_GetFiltersFromServer = 753,
        CSMenu_GetGlobalSettings = 754,
        CSMenu_GetGraphSettings = 755,
        CSMenu_GetHoliday = 756,
        CSMenu_GetIsWindowsLogin = 757,
        CSMenu_GetLicenseFileFormatting = 758,
        CSMenu_GetLicenseKeepAliveSettings = 759,
        CSMenu_GetNotifierData = 760,
        CSMenu_GetNotifierDataPaths = 761,
        CSMenu_GetOptionFileFormatting = 762,
        CSMenu_GetPanelsChange = 763,
        CSMenu_GetServerHost = 764,
        CSMenu_GetServersDownload = 765,
        CSMenu_GetSuperLogSettings = 766,
        CSMenu_GetTimeZoneConfiguration = 767,
        CSMenu_Login = 768,
        CSMenu_LoginAuto = 769,
        CSMenu_MakeAdministratorEmailPrimary = 770,
        CSMenu_RefreshServedData = 771,
        CSMenu_RemvoeAdministratorEmail = 772,
        CSMenu_ResetStatistics = 773,
        CSMenu_RestartServer = 774,
        CSMenu_RestoreBackup = 775,
        CSMenu_RetrieveBackupUtilSettings = 776,
        CSMenu_RetrieveLicenseFile = 777,
        CSMenu_RetrieveLicenseFileActiveHeaders = 778,
        CSMenu_RetrieveLicenseFileChangedHeaders = 779,
        CSMenu_RetrieveLicenseFileHeaders = 780,
        CSMenu_RetrieveSMTPSettings = 781,
        CSMenu_RetrieveServedInformation = 782,
        CSMenu_SaveAdvancedServerSettings = 783,
        CSMenu_SaveBackupUtilSettings = 784,
        CSMenu_SaveFilterVisuals = 785,
        CSMenu_SaveGlobalSettings = 786,
        CSMenu_SaveLicenseFileHeader = 787,
        CSMenu_SaveNotifierData = 788,
        CSMenu_SaveSMTPSettings = 789,
        CSMenu_SendDummyMessgeToAdministrator = 790,
        CSMenu_SetLicenseKeepAliveSettings = 791,
        CSMenu_SetSuperLogSettings = 792,
        CSMenu_UpdateHoliday = 793,
        CSMenu_UpdatedAdvancedSettingsEventLogFlags = 794,
        CSMessagePanelRequestMessageSettings = 795,
        CSMessagePanel_SaveMessageSettings = 796,
        CSProduct_ProductClicked = 797,
        CSdom_AddGroups = 798,
        CSdom_FeatureHours = 799,
        CSdom_FeatureName = 800,
        CSdom_GetCapacityInfo = 801,
        CSdom_GetLicenceStackTraceDate = 802,
        CSdom_GetProjectTree = 803,
        CSdom_GetUsersGroups = 804,
        CSdom_LicenseHour = 805,
        CSdom_LicenseUsageByDepartmentOrUser = 806,
        CSdom_MachineUsageDetailed = 807,
        CSdom_ModuleWithTotalLicences = 808,
        CSdom_PermissionConflict = 809,
        CSdom_ProductInfo2 = 810,
        CSdom_ProductUtilizationGraph = 811,
        CSdom_ProjectInfo = 812,
        CSdom_RequestDataForGantt = 813,
        CSdom_RequestRepeats = 814,
        CSdom_RetrieveLastGlobalSettingsUpdate = 815,
        CSdom_RetrieveLicenseFileCollection = 816,
        CSdom_TodayAverageDataGC = 817,
        CSdom_UpdateServer = 818,
        CSdom_UsageSummaryGraph = 819,
        CSdom_UserForUserId = 820,
        CTA_SETTINGS_GET_REQUEST = 821,
        ClientAlive = 822,
        ClosedProcessesResponse = 823,
        CountUsersResult = 824,
        CreatedInListMessage = 825,
        DELETE_DEMO_RECORD = 826,
        DELETE_FEATURE_DESCRIPTION_REQUEST = 827,
        /// <summary>
        /// DELETE_GROUP follows DELETE_GROUP2_REQUEST (829); DeleteGroup2 (300) and GroupDeleted
        /// (174) are separate codes.
        /// </summary>
        DELETE_GROUP = DELETE_GROUP2_REQUEST,
        DELETE_GROUP2_REQUEST = 829,
        DELETE_GROUP_FROM_ROLE_REQUEST = 830,
        DELETE_HOSTS_FROM_HOSTGROUP_REQUEST = 831,
        DELETE_HOSTS_FROM_HOST_GRP = DELETE_HOSTS_FROM_HOSTGROUP_REQUEST,
        DELETE_IPS_REQUEST = 833,
        DELETE_MONITORED_PROCESS_REQUEST = 834,
        DELETE_PROJECT = DELETE_PROJECTS_REQUEST,
        DELETE_PROJECTS_REQUEST = 836,
        DELETE_QUERY_REQUEST = 837,
        DELETE_ROLE_PARENTS_REQUEST = 838,
        DELETE_ROLE_REQUEST = 839,
        DELETE_SELECTED_STATISTICS_REQUEST = 840,
        DELETE_UNMANAGED_VENDOR_REQUEST = 841,
        DELETE_USERS_FROM_GROUP_REQUEST = 842,
        DELETE_USERS_FROM_ROLE_REQUEST = 843,
        DELETE_USER_FROM_PROJECT_REQUEST = 844,
        DELETE_WORKSTATIONS_REQUEST = 845,
        /// <summary>
        /// DEL_PROJECT resolves to DELETE_USER_FROM_PROJECT_REQUEST, 844, while DELETE_PROJECT
        /// above resolves to DELETE_PROJECTS_REQUEST, 836, so go by the value, not the spelling,
        /// when matching these.
        /// </summary>
        DEL_PROJECT = DELETE_USER_FROM_PROJECT_REQUEST,
        DENIALS_2_REQUEST = 847,
        DENIALS_REQUEST = 848,
        DENIALS_SETTINGS_GET_REQUEST = 849,
        DENIALS_SETTINGS_UPDATE_REQUEST = 850,
        DENIAL_CHART_GET_REQUEST = 851,
        DENIAL_SERIES_REQUEST = 852,
        /// <summary>
        /// DisableProjectRequest and DISABLE_PROJECTS both follow DISABLE_PROJECT_REQUEST (854),
        /// and EnableProjectRequest and ENABLE_PROJECTS follow ENABLE_PROJECT_REQUEST (869).
        /// DisableProjects (380) and EnableProjects (381) in the first run stay separate codes.
        /// </summary>
        DisableProjectRequest = DISABLE_PROJECT_REQUEST,
        DISABLE_PROJECT_REQUEST = 854,
        DOWNGRADE_LICENSE_FILE_REQUEST = 855,
        DUPLICATE_GROUP_PERMISSION_REQUEST = 856,
        DUPLICATE_ROLE_REQUEST = 857,
        DUPLICATE_USER_PERMISSION_REQUEST = 858,
        DISABLE_PROJECTS = DISABLE_PROJECT_REQUEST,
        EDITUSER = 860,
        EDITUSERGROUP = 861,
        EDIT_ADMIN_LOGIN_REQUEST = 862,
        EMAIL_SMS_SETTINGS_GET_REQUEST = 863,
        EMAIL_SMS_SETTINGS_UPDATE_REQUEST = 864,
        EMAIL_TEST_SETTINGS_REQUEST = 865,
        ENABLE_DISABLE_USERS_REQUEST = 866,
        ENABLE_OR_DISABLE_USERS = ENABLE_DISABLE_USERS_REQUEST,
        EnableProjectRequest = ENABLE_PROJECT_REQUEST,
        ENABLE_PROJECT_REQUEST = 869,
        EXCLUDED_DNIALS_GET_REQUEST = 870,
        EXCLUDED_DNIALS_UPDATE_REQUEST = 871,
        ENABLE_PROJECTS = ENABLE_PROJECT_REQUEST,
        ExternalCommandMessage = 873,
        FEATURE_LIST_REQUEST = 874,
        FEATURE_MESSAGE = 875,
        FEATURE_USAGE_GET_REQUEST = 876,
        FILE_FETCH_CONFIG_GET_REQUEST = 877,
        FILE_FETCH_CONFIG_UPDATE_REQUEST = 878,
        FILE_FETCH_DOWNLOAD_LM_FILE_REQUEST = 879,
        FILE_FETCH_FETCH_LM_FILES_REQUEST_REQUEST = 880,
        FULL_FEATURES_LIST_REQUEST = 881,
        FULL_FEATURES_REQUEST = 882,
        FULL_HOSTGROUPS_REQUEST = 883,
        FULL_HOSTS_REQUEST = 884,
        FULL_HOST_GROUPS_LIST = 885,
        FULL_HOST_GROUPS_LIST_REQUEST = 886,
        FULL_IPS_LIST_REQUEST = 887,
        FULL_IPS_REQUEST = 888,
        FULL_IPs_LIST = 889,
        FULL_OPTFILES_REQUEST = 890,
        FULL_PERMISIONS_LIST = 891,
        FULL_PERMISSIONS_LIST_REQUEST = 892,
        FULL_POLICIES_LIST = 893,
        FULL_POLICIES_REQUEST = 894,
        FULL_POLICY_LIST_REQUEST = 895,
        FULL_USERS_LIST_REQUEST = 896,
        ForgotPasswordRequest = 897,
        GENERAL_INFO2_REQUEST = 898,
        GET_ACTIVE_AGENT_SETTINGS_REQUEST = 899,
        GET_ACTIVE_PRODUCTS2 = 900,
        GET_ACTIVE_PRODUCT_PANEL_PERMISSIONS_REQUEST = 901,
        GET_ADD_PAGE_INFORMATION_REQUEST = 902,
        GET_AGENT_SETTINGS_REQUEST = 903,
        GET_AGGREGATE_USER_USAGE = 904,
        GET_ALL_PERMISSIONS_REQUEST = 905,
        GET_BASIC_CONFIG_REQUEST = 906,
        GET_CHILD_GROUPS_REQUEST = 907,
        /// <summary>
        /// GET_CLOSED_PROCESSES follows PROCESSES_CLOSED_REQUEST, 1207. GetClosedProcesses (40),
        /// CLOSED_PROCESSES_RESPONSE (732) and ClosedProcessesResponse (823) are each their own
        /// code.
        /// </summary>
        GET_CLOSED_PROCESSES = PROCESSES_CLOSED_REQUEST,
        GET_CONFIGURED_SERVERS_REQUEST = 909,
        GET_CONTROLPANEL_PERMISSIONS_REQUEST = 910,
        GET_CREATED_BY_REQUEST = 911,
        GET_DATA_CLEANUP_PROGRESS_STATUS_REQUEST = 912,
        GET_DEFAULT_PROCESS_SETTINGS_REQUEST = 913,
        GET_DEFAULT_TIMEZONE_SETTINGS_REQUEST = 914,
        GET_DEFAULT_TIME_ZONE_SETTINGS_REQUEST = 915,
        /// <summary>
        /// GET_DENIALS_REQUEST follows DENIALS_REQUEST (848); GetDenials (50) and DENIALS_2_REQUEST
        /// (847) are different codes.
        /// </summary>
        GET_DENIALS_REQUEST = DENIALS_REQUEST,
        GET_DENIAL_MESSAGE_TYPE_LIST_REQUEST = 917,
        GET_DENIAL_SERIES_REQUEST = 918,
        GET_EDIT_ROLE_PAGE_REQUEST = 919,
        GET_EMAIL_NOTIFICATIONS_SETTINGS_REQUEST = 920,
        GET_FEATURES_PER_PACKAGES = 921,
        GET_FEATURES_PER_PACKAGE_REQUEST = 922,
        GET_FEATURE_DESCRIPTION_LIST_REQUEST = 923,
        GET_FEATURE_DURATIONS_REQUEST = 924,
        GET_FEATURE_STATISTICS = GET_FEATURE_USAGE_STATISTICS,
        GET_FEATURE_USAGE_STATISTICS = 926,
        GET_FILE_FETCHING_STATUS_REQUEST = 927,
        GET_FULL_LOGGING_SETTINGS_REQUEST = 928,
        GET_GROUP_COUNT_REQUEST = 929,
        GET_GROUP_DATA_REQUEST = 930,
        GET_GROUP_ROLES_REQUEST = 931,
        GET_GROUP_USERS_REQUEST = 932,
        GET_HOSTS_AVAILABLE_REQUEST = 933,
        GET_HOSTS_PER_PAGE_REQUEST = 934,
        GET_INFO_RESOURCE_WITH_GROUP_REQUEST = 935,
        GET_INFO_RESOURCE_WITH_USER_REQUEST = 936,
        GET_INFO_ROLES_WITH_GROUP_REQUEST = 937,
        GET_INFO_ROLES_WITH_USER_REQUEST = 938,
        GET_LDAP_SETTINGS_REQUEST = 939,
        GET_LDAP_SYNC_MESSAGES_REQUEST = 940,
        GET_LDIF_FILE_LIST_REQUEST = 941,
        GET_LICENSEPANEL_PERMISSIONS_REQUEST = 942,
        GET_LICENSES_ACTIVITY_GROUP_COLUMNS_REQUEST = 943,
        GET_LICENSES_INFO = GET_LICENSES_INFORMATION_REQUEST,
        GET_LICENSES_INFORMATION_REQUEST = 945,
        GET_LICENSE_ACTIVITY_BY_GROUP_REQUEST = 946,
        GET_LICENSE_ACTIVITY_GROUP_COLUMNS_REQUEST = 947,
        GET_LICENSE_ACTIVITY_PANEL_PERMISSIONS_REQUEST = 948,
        GET_LICENSE_INFO = 949,
        GET_LICENSE_INFO2 = LICENSE_INFO2_REQUEST,
        GET_LICENSE_PROCUREMENT_REQUEST = 951,
        GET_LICENSE_RELEASE_METHOD_REQUEST = 952,
        GET_LICENSE_SERVERS = 953,
        GET_LICENSE_SERVERS_LIST_REQUEST = 954,
        GET_LICENSE_SHOW_LIST_REQUEST = 955,
        GET_LICENSE_STATUS = 956,
        GET_LICENSE_TYPES_REQUEST = 957,
        /// <summary>
        /// With AgentManifest at 47, GET_MANIFEST is one above GetAgentManifest (46), and
        /// GetAgentManifestResponse (1036) is yet another code.
        /// </summary>
        GET_MANIFEST = AgentManifest, // alias: XmlAnalyzer.GetManifestRequest answers GET_MANIFEST, AgentsListener dispatches AgentManifest
        GET_MONITORED_PROCESSES_REQUEST = 959,
        GET_NNU_ALLOCATION_REQUEST = 960,
        GET_NNU_ASSET_INFO_LIST_REQUEST = 961,
        GET_NNU_LICENSE_SERVERS_REQUEST = 962,
        GET_NNU_LICENSE_TYPES_REQUEST = 963,
        GET_NNU_NOT_USED_REQUEST = 964,
        GET_NNU_USAGE_REQUEST = 965,
        GET_NNU_VENDORS_REQUEST = 966,
        GET_OPT_FILE_CONTENT_REQUEST = 967,
        GET_OPT_FILE_FEATURE_VALID_KEYWORDS_REQUEST = 968,
        GET_PACKAGES_LIST = 969,
        GET_PACKAGES_LIST_REQUEST = 970,
        GET_PACKAGE_LICENSES = PACKAGE_LICENSES_REQUEST,
        GET_PERMISSIONS_PROBLEM_REQUEST = 972,
        GET_PERMISSION_TYPE = 973,
        GET_PER_DOMAINS_DATA_REQUEST = 974,
        GET_PER_FEATURES_DATA_REQUEST = 975,
        GET_PER_GROUPS_DATA_REQUEST = 976,
        GET_PER_HOSTS_DATA_REQUEST = 977,
        GET_PER_HOST_GROUPS_DATA_REQUEST = 978,
        GET_PER_USERS_DATA_REQUEST = 979,
        GET_PNG_REPORT_REQUEST = 980,
        GET_PRIORITYTYPE_REQUEST = 981,
        GET_PROCESS_DEFAULT_SETTINGS_REQUEST = 982,
        GET_PROCESS_FEATURES_REQUEST = 983,
        GET_PROJECTS_USAGE_REQUEST = 984,
        GET_PROJECT_DETAILS_REQUEST = 985,
        GET_PROJECT_SETTINGS_REQUEST = 986,
        GET_PROJECT_USERS_REQUEST = 987,
        GET_QUERY_DATA_REQUEST = 988,
        GET_QUERY_NAMES_REQUEST = 989,
        GET_RECENT_LICENSES_AND_DENIALS_REQUEST = GET_RECENT_LICENSE_DENIALS_REQUEST, // alias: XmlAnalyzer.GetRecentLicensesDenialsRequest reads this name, UIListener dispatches GET_RECENT_LICENSE_DENIALS_REQUEST
        GET_RECENT_LICENSE_DENIALS_REQUEST = 991,
        GET_RESOURCES_FOR_PAGE_REQUEST = 992,
        GET_ROLES_LIST_REQUEST = 993,
        GET_ROLE_DETAILS_REQUEST = 994,
        GET_ROLE_GROUPS_REQUEST = 995,
        GET_ROLE_PARENTS_REQUEST = 996,
        GET_ROLE_SETTING_REQUEST = 997,
        GET_SAAS_CUSTOMER_LIST = 998,
        GET_SECURITY_SETTINGS_REQUEST = 999,
        GET_SELECTED_STATISTICS_REQUEST = 1000,
        /// <summary>
        /// GET_SERVER_LIST follows SERVERS_LIST_REQUEST (1287), and GET_VENDORS_LIST further down
        /// follows VENDORS_LIST_REQUEST (1441). GetServersList (60) and GetVendorsList (62) are
        /// separate codes.
        /// </summary>
        GET_SERVER_LIST = SERVERS_LIST_REQUEST,
        GET_SERVER_OBJECT = 1002,
        GET_SESSION_IDLE_TIMES_REQUEST = 1003,
        GET_SYNC_SCHEDULE_SETTINGS_REQUEST = 1004,
        GET_SYS_MESSAGES2_REQUEST = 1005,
        GET_SYS_MESSAGES_REQUEST = 1006,
        GET_UNIQUE_USERS_WORKSTATIONS_PER_VENDOR_REQUEST = 1007,
        GET_UNMANAGED_VENDOR_REQUEST = 1008,
        GET_UPDATE_ENTITY_RESOURCE_PAGE_REQUEST = 1009,
        GET_UPDATE_ROLE_TO_ROLES_PAGE_REQUEST = 1010,
        GET_USERS_FOR_PAGE_REQUEST = 1011,
        /// <summary>
        /// These are three aliases in a row: GET_USERS_PER_GROUP is 932, GET_USERS_PER_PROJECT is
        /// 987 and GET_USERS_STAT3 is 1450, each the value of its target. Their slots, 1012 to
        /// 1014, have no name.
        /// </summary>
        GET_USERS_PER_GROUP = GET_GROUP_USERS_REQUEST,
        GET_USERS_PER_PROJECT = GET_PROJECT_USERS_REQUEST,
        GET_USERS_STAT3 = WORKSTATIONS_STATUS3_REQUEST,
        GET_USERS_USAGE_STATS = 1015,
        GET_USERS_USAGE_SUMMARY = 1016,
        GET_USER_DENIALS_CHART_REQUEST = 1017,
        GET_USER_DESCRIPTION_REQUEST = 1018,
        GET_USER_DETAILS2_REQUEST = 1019,
        GET_USER_DETAILS_REQUEST = 1020,
        GET_USER_GROUPS_REQUEST = 1021,
        GET_USER_ROLES_REQUEST = 1022,
        GET_USER_SETTINGS_REQUEST = 1023,
        GET_USER_USAGE = 1024,
        GET_USER_USAGE_LIMITED = 1025,
        GET_USER_WORKSTATIONS_REQUEST = 1026,
        GET_VENDORS_LIST = VENDORS_LIST_REQUEST,
        GET_WORKING_HOURS_REQUEST = 1028,
        GET_WORKSTATIONS_PERMISSIONS_REQUEST = 1029,
        GET_WORKSTATION_DURATIONS_REQUEST = 1030,
        GROUPS_LIST_REQUEST = 1031,
        GROUP_DETAILS_2_REQUEST = 1032,
        GROUP_LEVELS_REQUEST = 1033,
        GROUP_LIST_REQUEST = 1034,
        GetActiveProductPanelPermissionsResult = 1035,
        GetAgentManifestResponse = 1036,
        GetAlertResponse = 1037,
        GetAllRolesResponse = 1038,
        GetBrokerCommandsMessage = 1039,
        GetControlPanelPermissionsResult = 1040,
        GetFeatureDescriptionList = 1041,
        GetFeaturesByPackageId = 1042,
        GetFeaturesListResponse = 1043,
        GetGeneralInfoResponse = 1044,
        GetGroupRolesResult = 1045,
        GetInfoResourcesWithGroupResult = 1046,
        GetInfoResourcesWithUserResult = 1047,
        GetInfoRolesWithGroupResult = 1048,
        GetInfoRolesWithUserResult = 1049,
        GetLicensePanelPermissionsResult = 1050,
        GetLicensesShowListResponse = 1051,
        GetPerFeatureDataResponse = 1052,
        GetPermissionTypeResult = 1053,
        GetProjectStatisticsResponse = 1054,
        GetResourcesForPageResult = 1055,
        GetRoleDetailsResult = 1056,
        GetRoleGroupsResult = 1057,
        GetRoleResourcesResult = 1058,
        GetRolesParentsResult = 1059,
        GetRolesResult = 1060,
        GetSaveQueryData = 1061,
        GetServersListResponse = 1062,
        GetServersStatistics2Response = 1063,
        GetSystemMessagesResponse = 1064,
        GetUserResult = 1065,
        GetUserRolesResult = 1066,
        GetUsersResult = 1067,
        GetValue = 1068,
        GetVendorsListResponse = 1069,
        GetWarningListResponse = 1070,
        GetWorkstationList2Response = 1071,
        GetWorkstationListResponse = 1072,
        GroupAddedMessage = 1073,
        GroupDetailsMessage = 1074,
        GroupLevelsResponse = 1075,
        GroupsLevelsMessage = 1076,
        GroupsListResponse = 1077,
        HEARTBEAT = AgentAlive, // the agent heartbeat the agents listener dispatches as AgentAlive and XmlAnalyzer.GetAgent reads as HEARTBEAT
        HEATMAP_LICENSE_USAGE_MESSAGE = 1079,
        HIGHEST_USERS_USAGE2_REQUEST = 1080,
        HIGHEST_USERS_USAGE_BY_FEATURE_REQUEST = 1081,
        HOSTGROUP_ADDED = 1082,
        HOST_STATUS_REQUEST = 1083,
        IF_USER_IN_ADMIN_ROLE_REQUEST = 1084,
        IGNORE_LICENSE_SERVER = 1085,
        IMPORT_USERS_REQUEST = 1086,
        INTEGRATION_REPORT_VENDORS = 1087,
        JOB = 1088,
        /// <summary>
        /// KILL_LICENSE follows REMOVE_LICENSE_REQUEST, 1232, while RemoveLicense in the first run
        /// is 14.
        /// </summary>
        KILL_LICENSE = REMOVE_LICENSE_REQUEST,
        KitStatusResult = 1090,
        LDAP_ENABLE_DISABLE_MESSAGE_TYPE = 1091,
        LDAP_GET_ENTITIES_MESSAGE_TYPE = 1092,
        LDAP_GET_LDAPSYNCS_NAMES_MESSAGE_TYPE = 1093,
        LDAP_GET_SYNCS_MESSAGE_TYPE = 1094,
        LDAP_GET_SYNC_ENTITIES_MESSAGE_TYPE = 1095,
        LDAP_SYNC_NOW_MESSAGE_TYPE = 1096,
        LDAP_SYNC_REQUEST = 1097,
        LDAP_SYNC_SINGLE_ENTITY_MESSAGE_TYPE = 1098,
        LDAP_UPDATE_ENTITIES_MESSAGE_TYPE = 1099,
        LDAP_UPDATE_SYNC_ENTITIES_MESSAGE_TYPE = 1100,
        LDIF_SYNC_REQUEST = 1101,
        LICENSES_ACTIVITY_BY_GROUP = 1102,
        LICENSES_ACTIVITY_BY_GROUP_RESPONSE = 1103,
        LICENSES_PROCUREMENT_GET_REQUEST = 1104,
        LICENSES_UTILIZATION = 1105,
        LICENSE_ACTIVE_PRODUCTS_GRID_MESSAGE = 1106,
        LICENSE_ACTIVITY_GROUP_REQUEST = 1107,
        LICENSE_AUDIT = 1108,
        LICENSE_FILE_RECALCULATE_COMPUTATION_TIME_REQUEST = 1109,
        LICENSE_INFO2_REQUEST = 1110,
        LICENSE_INFO_2_REQUEST = 1111,
        LICENSE_INFO_REQUEST = 1112,
        LICENSE_LICENSE_USAGE_GRAPH_MESSAGE = 1113,
        LICENSE_LICENSE_USAGE_INFO_MESSAGE = 1114,
        LICENSE_NOT_IN_USE = LICENSE_NOT_IN_USE_REQUEST,
        LICENSE_NOT_IN_USE_REQUEST = 1116,
        LICENSE_SERVERS_STATISTICS_2_REQUEST = 1117,
        LICENSE_SUMMARY_AUDIT = 1118,
        LICENSE_USAGE_REPORT_REQUEST = 1119,
        LICENSE_UTIL = LICENSE_UTILIZATION_REQUEST,
        LICENSE_UTILIZATION_REQUEST = 1121,
        LMA_CUSTOM_ASSET_INFO_SETTING = 1122,
        LMA_GET_CLEANUP_PROGRESS = 1123,
        LMA_GET_DOWN_TIME = 1124,
        LMA_GET_DOWN_TIME_CHART = 1125,
        LMA_GET_HOSTNAMES = 1126,
        LMA_GET_LDAP_ENTITIES = 1127,
        LMA_GET_LDAP_SYNCS = 1128,
        LMA_GET_LDAP_SYNCS_NAME = 1129,
        LMA_GET_LDAP_SYNC_ENTITIES = 1130,
        LMA_GET_SESSION_IDLE_TIME = 1131,
        LMA_GET_SESSION_IDLE_TIME_CHART = 1132,
        LMA_GET_USER = 1133,
        LMA_GET_USER_SETTINGS = 1134,
        LMA_USERS_DETAILS_REPORT = 1135,
        LMA_UTILIZATION_BY_AD_Usage = 1136,
        LMCONFIGS_REPLY = 1137,
        LMHOSTNAME_LIST_REQUEST = 1138,
        LM_SETTINGS_REPLY = 1139,
        LOGIN_FORM_TEST_SETTINGS_GET_RESULT_REQUEST = 1140,
        LOGOUT_REQUEST = 1141,
        LOGS_UPLOADER_KEEP_ALIVE_REQUEST = 1142,
        LOGS_UPLOADING_END_REQUEST = 1143,
        LOGS_UPLOADING_START_REQUEST = 1144,
        LicenseActivityGroupColumnsResponse = 1145,
        LicenseFilesUpdateMessage = 1146,
        LicenseInfo2 = 1147,
        LicenseInfoResponse = 1148,
        LicenseNotInUse = 1149,
        LicenseNotInUseResponse = 1150,
        LicensePolicy = 1151,
        LicensePolicyAgent = 1152,
        LicenseProcurementResponse = 1153,
        LicenseServersListMessage = 1154,
        LicenseTotalUsageTimeResponse = 1155,
        LicenseUsageResponse2 = 1156,
        LicenseUtilizationResponse = 1157,
        License_activity_by_group2 = 1158,
        License_activity_by_group3 = 1159,
        License_activity_by_group4 = 1160,
        License_activity_by_group5 = 1161,
        LogReaderMessage = 1162,
        LogsUploaderLogReaderMessage = 1163,
        MSG_ADD_IP = 1164,
        MSG_ADD_ROLE = 1165,
        MSG_AGENT_VERSIONS = 1166,
        MSG_BROKER_GET_LM_COMMANDS = 1167,
        MSG_BROKER_QUEUE_FULL = 1168,
        MSG_BROKER_REPORT_STATUS = 1169,
        /// <summary>
        /// MSG_ENABLE_GUEST_LOGIN_BY_LICENSE is UPDATE_ROLE_SETTING_REQUEST's 1405, and
        /// MSG_GET_LICENSE_QUOTA_FOR_FILE is UPDATE_OPTION_FILES_DETAILS_REQUEST's 1392. Both of
        /// their slots, 1170 and 1174, stay without a name.
        /// </summary>
        MSG_ENABLE_GUEST_LOGIN_BY_LICENSE = UPDATE_ROLE_SETTING_REQUEST,
        MSG_GET_DEFAULT_PROCESS_SETTINGS = 1171,
        MSG_GET_HOSTS_PER_PAGE = 1172,
        MSG_GET_LICENSE_ACTIVITY_PANEL_PERMISSIONS = 1173,
        MSG_GET_LICENSE_QUOTA_FOR_FILE = UPDATE_OPTION_FILES_DETAILS_REQUEST,
        MSG_GET_LICENSE_RELEASE_METHODS = 1175,
        MSG_GET_MONITORED_PROCESSES = 1176,
        MSG_GET_PROCESS_FEATURES = 1177,
        MSG_GET_SELECTED_LICENSES_INFORMATION = 1178,
        MSG_GET_SELECTED_LICENSES_PROCUREMENT = 1179,
        MSG_GET_SELECTED_STATISTICS = 1180,
        MSG_LOGIN_FORM_SETTINGS = 1181,
        MSG_LOGIN_INFO = 1182,
        MSG_NULL = 1183,
        MSG_REPORT_BORROW_TOKENS_USAGE = 1184,
        MSG_REQUEST_STATUS = 1185,
        MSG_REQUEST_STATUS_CLIENT_GET_PORT_DATA_COMPLETION = 1186,
        MSG_RESPONSE_LICENSE_CHECK_EX = 1187,
        M_GetSessionIdleTimesResponse = 1188,
        M_getLMAvailabilityResponse = 1189,
        ManagerAddUserRequest = 1190,
        MonitoredProcessesResponse = 1191,
        NamedUsersUpdateNamedUserSettings = 1192,
        OPTION_FILES_LIST_REQUEST = 1193,
        OPT_FILES_LIST = 1194,
        OptionFileReaderMessage = 1195,
        PACKAGE_LICENSES_GET_REQUEST = 1196,
        PACKAGE_LICENSES_REQUEST = 1197,
        PERFEATURE = 1198,
        PERGROUP = 1199,
        PERHOST = 1200,
        PERHOSTGROUP = 1201,
        PERIP = 1202,
        PERUSER = 1203,
        PING = 1204,
        PKG_UPD = UpdateFeaturesPackages,
        PORTS_SETTINGS_GET_REQUEST = 1206,
        PROCESSES_CLOSED_REQUEST = 1207,
        PROCESSES_SUSPENDED = 1208,
        PROCESS_HEARTBEAT = 1209,
        PRODUCTLIST = 1210,
        PRODUCTS_LIST2_REQUEST = 1211,
        PRODUCTS_STATUS2 = 1212,
        PRODUCT_LICENSES_REQUEST = 1213,
        PROJECTS_LIST_REQUEST = 1214,
        PROJECT_LEVELS_REQUEST = 1215,
        PackageLicensesListMessage = 1216,
        PackageLicensesResponse = 1217,
        PopulateProductsFeatures = 1218,
        PortStatusMessage = 1219,
        PriorityTypeList = 1220,
        ProductsResponse = 1221,
        ProjectAddedMessage = 1222,
        ProjectDeletedMessage = 1223,
        ProjectDetailResponse = 1224,
        ProjectLevelsResponse = 1225,
        ProjectsListResponse = 1226,
        REMOVE_FROM_CHECKOUT_DATA = 1227,
        REMOVE_HOST = 1228,
        REMOVE_HOST_GROUP_REQUEST = 1229,
        REMOVE_HOST_REQUEST = 1230,
        REMOVE_LICENSE_HOST_REQUEST = 1231,
        REMOVE_LICENSE_REQUEST = 1232,
        REMOVE_OPTFILE = 1233,
        REMOVE_OPTION_FILE_REQUEST = 1234,
        REMOVE_OPT_FILE = 1235,
        REMOVE_PROCESS_FEATURE_REQUEST = 1236,
        REMOVE_USER = 1237,
        REMOVE_USER_REQUEST = 1238,
        /// <summary>
        /// Most REQ_ names in this run are aliases of *_REQUEST members, for example
        /// REQ_GET_PERIP_PERMISSIONS = GET_PER_DOMAINS_DATA_REQUEST = 974. REQ_FLEXNPROD_DATA
        /// (1244) and REQ_PRODUCT_ADDITIONAL_DATA (1255) are the only ones with numbers of their
        /// own.
        /// </summary>
        REQ_ADD_HOST = ADD_HOST_REQUEST,
        REQ_DELETE_HOST = REMOVE_HOST_REQUEST,
        REQ_DELETE_OPTFILE = REMOVE_OPTION_FILE_REQUEST,
        REQ_DELETE_USER = REMOVE_USER_REQUEST,
        REQ_FEATURES_DETAILS = FULL_FEATURES_LIST_REQUEST,
        REQ_FLEXNPROD_DATA = 1244,
        REQ_FULL_GROUPLIST = GROUPS_LIST_REQUEST,
        REQ_FULL_OPTFILES_LIST = OPTION_FILES_LIST_REQUEST,
        REQ_FULL_POLICY_LIST = FULL_POLICY_LIST_REQUEST,
        REQ_GET_PEREUSER_PERMISSIONS = GET_PER_USERS_DATA_REQUEST,
        REQ_GET_PERGROUP_PERMISSIONS = GET_PER_GROUPS_DATA_REQUEST,
        REQ_GET_PERHOSTGROUP_PERMISSIONS = GET_PER_HOST_GROUPS_DATA_REQUEST,
        REQ_GET_PERHOST_PERMISSIONS = GET_PER_HOSTS_DATA_REQUEST,
        REQ_GET_PERIP_PERMISSIONS = GET_PER_DOMAINS_DATA_REQUEST,
        REQ_PERFEATURE_DATA = GET_PER_FEATURES_DATA_REQUEST,
        REQ_PRODUCTS_LIST = PRODUCTS_LIST2_REQUEST,
        REQ_PRODUCT_ADDITIONAL_DATA = 1255,
        REQ_UPDATE_FEATURE_DETAILS = UPDATE_FEATURE_DETAILS_REQUEST,
        REQ_UPDATE_POLICY_DETAILS = UPDATE_POLICY_DETAILS_REQUEST,
        RESET_TOKEN_FLEX_TREE_REQUEST = 1258,
        ROUTER_EXPORT_INSTRUCTIONS_REQUEST = 1259,
        ROUTER_GROUPS_REQUEST = 1260,
        ROUTER_GROUPS_UPDATE_REQUEST = 1261,
        ROUTER_HANDSHAKE = 1262,
        ROUTER_IMPORT_INSTRUCTIONS_REQUEST = 1263,
        ROUTER_KEEPALIVE = 1264,
        ROUTER_MONITORING_GET_DATA_REQUEST = 1265,
        RecentLicensenDenialsMessage = 1266,
        RecentLicensesDenialMessage = 1267,
        ReqArcGisLevelUsage = 1268,
        ReqAvailableLicense = 1269,
        ReqMatchedArcGisLicenseManagers = 1270,
        ReqSetDefaultProject = 1271,
        RequestFeatureList = 1272,
        RequestFeatureList2 = 1273,
        RequestGetLdapGroupSyncs = 1274,
        RequestProjectsArray = 1275,
        RequestStat = 1276,
        ResponseGetLdapGroupSyncs = 1277,
        ResponseReclaimLicense = 1278,
        SAVE_ACTIVE_AGENT_SETTINGS_REQUEST = 1279,
        SAVE_ALL_PERMISSIONS_REQUEST = 1280,
        SAVE_LDAP_SETTINGS_REQUEST = 1281,
        SAVE_USER_SETTINGS_REQUEST = 1282,
        SECURITY_SETTINGS_UPDATE = 1283,
        SEND_SUPPORT_SUMMARY_REPORT_REQUEST = 1284,
        SEND_TEST_EMAIL = 1285,
        SERVERSESSIONDATA = 1286,
        SERVERS_LIST_REQUEST = 1287,
        SERVERS_STATISTICS2_REQUEST = 1288,
        SERVER_OBJECT = 1289,
        /// <summary>
        /// SETTINGS resolves to GET_PROJECT_DETAILS_REQUEST, 985, so comparing against SETTINGS
        /// matches that request code and none of the SET_ members around it.
        /// </summary>
        SETTINGS = GET_PROJECT_DETAILS_REQUEST,
        SET_AGENT_SETTINGS_REQUEST = 1291,
        SET_CONFIGURATION_XLSX = 1292,
        /// <summary>
        /// Numbers 1293 and 1294 have no name; the run resumes at 1295 rather than shifting the
        /// members after it. SetLDAPLoggingLevel in the first run is the separate 624.
        /// </summary>
        SET_LDAP_LOGGING_LEVEL_REQUEST = 1295,
        SET_LICENSE_SERVER = 1296,
        SET_LM_SERVER_FULL_LOGGING_REQUEST = 1297,
        SET_LOGGER_CONFIG_FILE_REQUEST = 1298,
        SET_PROJECT_TO_USAGE_SESSION_BY_FEATURE_REQUEST = 1299,
        SET_PROJECT_TO_USAGE_SESSION_BY_PROCESS_REQUEST = 1300,
        SET_SETTING = 1301,
        SET_WORKING_HOURS_REQUEST = 1302,
        SMS_TEST_SETTINGS_REQUEST = 1303,
        SOFTWARE_LEVEL_JOB = 1304,
        SRV_UDM_ADD_PROCESS_ACK = 1305,
        SRV_UDM_GET_PROCESS_ACK = 1306,
        SRV_UDM_PROCESS_STATE_RESPONSE = 1307,
        STATISTICS2_REQUEST = 1308,
        STATISTICS_2 = STATISTICS2_REQUEST,
        SUBSCRIPTION_GET_UTILIZATION = 1310,
        SUBSCRIPTION_LICENSE_CHANGED = 1311,
        SUPPORT_SUMMARY_REPORT_GET_REPORT_REQUEST = 1312,
        SUSPEND_PROCESSES = 1313,
        SYSTEM_MESSAGES_GET_REQUEST = 1314,
        SelectedStatisticsResponse = 1315,
        SeriesFailedCheckoutsReport = 1316,
        ServerStatisticsResponse2 = 1317,
        StepResponse = 1318,
        SupportReport = 1319,
        TEST_LDAP_SETTINGS_REQUEST = 1320,
        TOGGLE_GET_STARTED_OPTION_REQUEST = 1321,
        TOKEN_FLEX_ADD_PRODUCT_FAMILY_REQUEST = 1322,
        TOKEN_FLEX_COMPARE_REFERENCES_REQUEST = 1323,
        TOKEN_FLEX_COMPUTATION_RUN_REQUEST = 1324,
        TOKEN_FLEX_DELETE_PRODUCT_FAMILY_REQUEST = 1325,
        TOKEN_FLEX_DOUBLE_CONSUMPTION_REQUEST = 1326,
        TOKEN_FLEX_EXPORT_PRODUCTS_FAMILIES = 1327,
        TOKEN_FLEX_GET_LICENSE_SERVERS_REQUEST = 1328,
        TOKEN_FLEX_GET_USAGE_REQUEST = 1329,
        TOKEN_FLEX_GET_VENDORS_REQUEST = 1330,
        TOKEN_FLEX_UPDATE_PRODUCTS_DEFAULT_FAMILIES = 1331,
        TOKEN_FLEX_UPDATE_PRODUCT_FAMILY_REQUEST = 1332,
        TOKEN_FLEX_UPDATE_RATES_REQUEST = 1333,
        TOKEN_FLEX_UPDATE_STRUCTURE_REQUEST = 1334,
        TOKEN_FLEX_UPDATE_TOKENS_SETTINGS = 1335,
        TRUSTED_AUTHENTICATION_CONFIGURATION_GET_REQUEST = 1336,
        TRUSTED_AUTHENTICATION_CONFIGURATION_UPDATE_REQUEST = 1337,
        TimeLoginFormRequest = 1338,
        TokenFlexClosedProcessesSummaryResponse = 1339,
        /// <summary>
        /// The UI* names mostly follow request members in this run, for example UIAddIpMessage is
        /// ADD_IP_REQUEST's 641. UIDeleteEntityMessage (1344), UIDeleteResourceMessage (1347),
        /// UIGetRolePermissionsMessage (1355) and UIRoleResourcesMessage (1367) are the only UI*
        /// members here with numbers of their own.
        /// </summary>
        UIAddIpMessage = ADD_IP_REQUEST,
        UIAddRoleToGroupsMessage = ADD_ROLE_TO_GROUPS_REQUEST,
        UIAddRolesToGroupMessage = ADD_ROLES_TO_GROUP_REQUEST,
        // The server's request readers name USER_AUTHENTICATE_REQUEST (UserAuthentication) so.
        UserLogin = UserAuthentication,
        /// <summary>
        /// This resumes at 1344, because the three UI aliases above and UserLogin used slots 1340
        /// to 1343 without numbers of their own.
        /// </summary>
        UIDeleteEntityMessage = 1344,
        UIDeleteGroupsFromRoleMessage = DELETE_GROUP_FROM_ROLE_REQUEST,
        UIDeleteIpMessage = DELETE_IPS_REQUEST,
        UIDeleteResourceMessage = 1347,
        UIDeleteRoleMessage = DELETE_ROLE_REQUEST,
        UIDeleteRoleParentsMessage = DELETE_ROLE_PARENTS_REQUEST,
        UIDeleteUsersFromRoleMessage = DELETE_USERS_FROM_ROLE_REQUEST,
        UIDuplicateGroupPermissionMessage = DUPLICATE_GROUP_PERMISSION_REQUEST,
        UIDuplicateRoleMessage = DUPLICATE_ROLE_REQUEST,
        UIDuplicateUserPermissionMessage = DUPLICATE_USER_PERMISSION_REQUEST,
        UIGetResourcesForPageInformationMessage = GET_RESOURCES_FOR_PAGE_REQUEST,
        UIGetRolePermissionsMessage = 1355,
        UIGroupRolesMessage = GET_GROUP_ROLES_REQUEST,
        UIHostsPerPageRequest = GET_HOSTS_PER_PAGE_REQUEST,
        UIInfoGroupsOfResourcesMessage = GET_INFO_RESOURCE_WITH_GROUP_REQUEST,
        UIInfoRolesWithGroupMessage = GET_INFO_ROLES_WITH_GROUP_REQUEST,
        UIInfoRolesWithUserMessage = GET_INFO_ROLES_WITH_USER_REQUEST,
        UIInfoUsersOfResourcesMessage = GET_INFO_RESOURCE_WITH_USER_REQUEST,
        UIInsertRoleParentMessage = ADD_ROLE_TO_PARENT_ROLES_REQUEST,
        UIInsertRoleRoleMessage = ADD_ROLES_TO_PARENT_ROLE_REQUEST,
        UINewUpdateRoleResourcesMessage = UPDATE_ROLE_RESOURCES_REQUEST,
        UIRoleDetailsMessage = GET_ROLE_DETAILS_REQUEST,
        UIRoleGroupsMessage = GET_ROLE_GROUPS_REQUEST,
        UIRoleResourcesMessage = 1367,
        UIUpdateGroupToRolesMessage = UPDATE_GROUP_TO_ROLES_REQUEST,
        /// <summary>
        /// These two follow GET_UPDATE_ROLE_TO_ROLES_PAGE_REQUEST (1010) and
        /// GET_UPDATE_ENTITY_RESOURCE_PAGE_REQUEST (1009), while UpdateRoleToRoles (245) and
        /// UpdateEntityToResources (244) in the first run are separate codes.
        /// </summary>
        UIUpdateRolesToRolesMessage = GET_UPDATE_ROLE_TO_ROLES_PAGE_REQUEST,
        UIUpdateToResourceMessage = GET_UPDATE_ENTITY_RESOURCE_PAGE_REQUEST,
        UIUpdateUserRolesMessage = UPDATE_USER_ROLES_REQUEST,
        UIUpdateUserToRolesMessage = UPDATE_USER_TO_ROLES_REQUEST,
        UIUserRolesRequest = GET_USER_ROLES_REQUEST,
        UPDATE_ADVANCED_CONFIG_REQUEST = 1374,
        UPDATE_CHECKOUT_POLICY_REQUEST = 1375,
        UPDATE_DEFAULT_TIMEZONE_SETTINGS_REQUEST = 1376,
        UPDATE_DEFAULT_TIME_ZONE_SETTINGS_REQUEST = 1377,
        UPDATE_EMAIL_NOTIFICATIONS_SETTINGS_REQUEST = 1378,
        UPDATE_EMAIL_SETTINGS = 1379,
        UPDATE_ENABLED = 1380,
        UPDATE_FEATURES_DESCRIPTION_LIST_REQUEST = 1381,
        UPDATE_FEATURES_PER_PACKAGE_REQUEST = 1382,
        UPDATE_FEATURE_DESCRIPTION_REQUEST = 1383,
        UPDATE_FEATURE_DETAILS_REQUEST = 1384,
        UPDATE_GROUP = UPDATE_GROUP_REQUEST,
        UPDATE_GROUP_REQUEST = 1386,
        UPDATE_GROUP_TO_ROLES_REQUEST = 1387,
        UPDATE_LDIF_FILE_LIST_REQUEST = 1388,
        UPDATE_LICENSES_SHOW_IN_STATISTICS = UPDATE_LICENSE_SHOW_LIST_REQUEST,
        UPDATE_LICENSE_SHOW_LIST_REQUEST = 1390,
        UPDATE_MONITORED_PROCESSES_REQUEST = 1391,
        UPDATE_OPTION_FILES_DETAILS_REQUEST = 1392,
        UPDATE_PER_DOMAINS_DATA_REQUEST = PERIP, // UIListener builds the per-entity replies under the update types, XMLBuilder under these names
        UPDATE_PER_GROUPS_DATA_REQUEST = PERGROUP,
        UPDATE_PER_HOSTS_DATA_REQUEST = PERHOST,
        UPDATE_PER_HOST_GROUPS_DATA_REQUEST = PERHOSTGROUP,
        UPDATE_PER_USERS_DATA_REQUEST = PERUSER,
        UPDATE_POLICY_DETAILS_REQUEST = 1398,
        /// <summary>
        /// UPDATE_POLICY_DETAIS (1399) and UPDATE_POLICY_DETAILS_REQUEST (1398) are two codes.
        /// REQ_UPDATE_POLICY_DETAILS follows 1398, and UpdatePolicyDetails in the first run is 164.
        /// </summary>
        UPDATE_POLICY_DETAIS = 1399,
        UPDATE_PROJECT = UPDATE_PROJECT_REQUEST,
        UPDATE_PROJECT_REQUEST = 1401,
        UPDATE_PROJECT_SETTINGS = 1402,
        UPDATE_PROJECT_SETTINGS_REQUEST = 1403,
        UPDATE_ROLE_RESOURCES_REQUEST = 1404,
        UPDATE_ROLE_SETTING_REQUEST = 1405,
        UPDATE_SECURITY_ROLE = 1406,
        UPDATE_SECURITY_SETTINGS_REQUEST = 1407,
        UPDATE_USER = 1408,
        UPDATE_USERS_PER_PROJECT = UPDATE_USERS_PER_PROJECT_REQUEST,
        UPDATE_USERS_PER_PROJECT_REQUEST = 1410,
        UPDATE_USER_DETAILS2_REQUEST = 1411,
        UPDATE_USER_ROLES_REQUEST = 1412,
        UPDATE_USER_TO_ROLES_REQUEST = 1413,
        // XmlAnalyzer reads UPD_ACTIVE_PRODUCTS/UPD_FEATURES/PKG_UPD as 315/313/416: the same messages.
        UPD_ACTIVE_PRODUCTS = UpdateProductsFeatures2,
        UPD_FEATURES = UpdateProductsFeatures,
        UPD_PROJECT = ADD_USERS_TO_PROJECT_REQUEST,
        UPGRADE_LICENSE_FILE_REQUEST = 1417,
        UPLOAD_LICENSE_FILE_REQUEST = 1418,
        USERS_FULL_LIST = FULL_USERS_LIST_REQUEST,
        USERS_GET_FOR_PAGE_REQUEST = 1420,
        USERS_LIST = 1421,
        USERS_LIST_REQUEST = USERS_LIST, // XmlAnalyzer.GetUsersListRequest reads USERS_LIST; placed so that ToString() writes USERS_LIST (Mono)
        /// <summary>
        /// USERS_LIST_REQUEST above uses slot 1422 without filling it, so 1422 has no name and this
        /// member continues at 1423.
        /// </summary>
        USER_DETAILS_2_REQUEST = 1423,
        USER_PASSWORD_RESET_REQUEST = 1424,
        USER_USAGE_2_REQUEST = 1425,
        USER_USAGE_TOTAL_USAGE_TIME_REQUEST = 1426,
        UTotalLicenseUsageResponse = 1427,
        Undefined = 1428,
        Unknown = 1429,
        UpdateFeatureDetailsResponse = 1430,
        UpdateLogicResponse = 1431,
        UpdateUserDetails = UPDATE_USER_DETAILS2_REQUEST,
        UpdateWorkingHours = SET_WORKING_HOURS_REQUEST,
        UserAddedMessage = 1434,
        UserAuthenticationCheckResponse = 1435,
        UserAuthenticationResult = 1436,
        UserDetailsMessage = 1437,
        UserUsage2Response = 1438,
        UsersForPageResponse = 1439,
        UsersList2Response = 1440,
        VENDORS_LIST_REQUEST = 1441,
        Vendor = 1442,
        Vendor_Daemons_Response = 1443,
        WANT_GRP_LIC_CP = REMOVE_HOST_GROUP_REQUEST,
        WARNINGS_LIST_REQUEST = 1445,
        WARNING_LIST_RESPONSE = 1446,
        WORKSTATIONS_LIST = WORKSTATIONS_LIST_REQUEST,
        WORKSTATIONS_LIST_REQUEST = 1448,
        WORKSTATIONS_LIST_RESPONSE = 1449,
        WORKSTATIONS_STATUS3_REQUEST = 1450,
        WRITE_SERVER = WRITE_TO_SERVER_REQUEST,
        WRITE_TO_SERVER_REQUEST = 1452,
        WarningMessage = 1453,
        WorkingHoursMessage = 1454,
        XMLAuditReport = 1455,
        XMLUserDetailsAudit = 1456,
        // Adds an ACL resource by name (XmlAnalyzer.GetACLResourceName); no UI handler answers it yet.
        CS_ADD_ACL_RESOURCE = 1457,

        // Other spellings of the messages above (same number, so both sides parse them alike).
        Authentication = UserAuthenticationCheckResponse,
        /// <summary>
        /// Each line in this closing run only names an existing code, so adding one here changes no
        /// number. GetConfigEx, for example, is GET_BASIC_CONFIG_REQUEST's 906, not GetConfig's
        /// 187.
        /// </summary>
        GetConfigEx = GET_BASIC_CONFIG_REQUEST,
        UPDATE_PRODUCTS_FEATURES = UpdateProductsFeatures,
        ConfigurationResponse = ConfigList,
        ErrorEncountered = Error,
        MonitoredProcessesConfiguration = ConfigList,
        STATISTICS = Statistics,
        UPDATE_PRODUCTS_FEATURES_REQUEST = UpdateProductsFeatures,
        UPDATE_PRODUCTS_FEATURES2_REQUEST = UpdateProductsFeatures2,
        UPDATE_PACKAGE_FEATURES2_REQUEST = UpdateFeaturesPackages,
        GetConfigMessages = ConfigList,
        USER_AUTHENTICATION_REQUEST = UserAuthentication,
        SuccessResponse = Success,
        UserAuthenticationResponse = UserAuthenticationResult,
        ErrorResponse = Error,
        /// <summary>
        /// LoginSettings is GetLoginFormSettings' 296, the fourth name for that code.
        /// </summary>
        LoginSettings = GetLoginFormSettings,
        LdapPreviewRequest = GetLdapPreview,
        USER_AUTHENTICATE_REQUEST = UserAuthentication,
        UPDATE_PRODUCTS_FEATURES_2 = UpdateProductsFeatures2,
        PermissionDeniedResponse = NoPermission,
        AuthenticationRequired = ShowLoginForm,
        LogInFormSettingsResponse = ShowLoginForm,
        GET_CONFIG = GetConfig,
        GET_EXPORT_CONFIGURATION_REQUEST = GetConfig,
        ADDUSER = AddUser,
        SuccessMessage = Success,
        /// <summary>
        /// SessionId is a message code, UserAuthenticationResult's 1436, and holds no session value
        /// itself.
        /// </summary>
        SessionId = UserAuthenticationResult,
        GROUPSLIST = GroupsList,
        LogInNotRequiredResponse = SkipLoginForm,
        UPDATE_BRAVATIA_CONFIG_REQUEST = UpdateConfig,
        AccessDenied = NoPermission,
        MSG_NO_PERMISSION = NoPermission,
        UPDATE_FEATURES_PACKAGES = UpdateFeaturesPackages,
        GetLdapGroupRulesPreviewReturn = LdapPreview,
        SET_ADMIN_REQUEST = SetAdmin,
        LMA_GET_LDAP_PREVIEW = LdapPreview,
        /// <summary>
        /// NONE resolves to None, 9, not to 0.
        /// </summary>
        NONE = None,
        LoginSessionResponse = SkipLoginForm,
        ErrorMessage = Error,
        UIAuthenticationRequest = UserAuthentication,
        SET_CONFIG_UPDATE_RESPONSE = UpdateConfig,
        HOSTADDED = HostAdded,
        LDAP_GET_PREVIEW_MESSAGE_TYPE = GetLdapPreview,
        // 026 Apply (SaveConfig) and Import (ImportConfig) are the server's UPDATE_BRAVATIA_CONFIG_REQUEST (ProcessUpdateConfig,
        // import lists only when sent), whose XmlAnalyzer reads the parts under these names.
        ImportConfig = UpdateConfig,
        SET_CONFIG_RESPONSE = UpdateConfig,
        SaveConfig = UpdateConfig,
    }


    /// <summary>
    /// Each primary member carries a DescriptionAttribute whose text can be read by reflection from
    /// that member's field. SHUTDOWN_REASON_NOT_USED and the four aliases at the end carry none, so
    /// a lookup that lands on one of those fields finds no text.
    /// </summary>
    public enum ShutdownReasons : int
    {
        /// <summary>
        /// Normal is 0, the default of ShutdownReasons, so an unset reason reads as Normal with
        /// "User Closure" rather than as SHUTDOWN_REASON_NOT_USED (7).
        /// </summary>
        [System.ComponentModel.Description("User Closure")]
        Normal = 0,

        [System.ComponentModel.Description("BravaTia Closure")]
        ServerShutdown = 1,

        [System.ComponentModel.Description("BravaTia License Release")]
        ServerReleaseExtension = 2,

        [System.ComponentModel.Description("Administrator's Request")]
        AdminShutdown = 3,

        [System.ComponentModel.Description("BravaTia Suspension")]
        ServerSuspend = 4,

        /// <summary>
        /// TokenFlex OverCharge Prevention : we close processes that we cannot continue monitoring
        /// </summary>
        [System.ComponentModel.Description("BravaTia TokenFlex OverCharge Prevention")]
        ServerTokenFlexOverChargePrevention = 5,

        [System.ComponentModel.Description("BravaTia License")]
        License = 6,

        /// <summary>
        /// Default of a removal that records no reason.
        /// </summary>
        SHUTDOWN_REASON_NOT_USED = 7,

        // Spellings used by the server (037)
        UsedBySender = Normal,
        /// <summary>
        /// IdleProcess shares 2 with ServerReleaseExtension, and WebRequest shares 3 with
        /// AdminShutdown. Only the primary fields hold the Description, so a lookup by name gets
        /// "BravaTia License Release" through ServerReleaseExtension but nothing through
        /// IdleProcess.
        /// </summary>
        IdleProcess = ServerReleaseExtension,
        WebRequest = AdminShutdown,
        /// <summary>
        /// TOKEN_FLEX_LIMIT_REACHED is 5, the same reason as ServerTokenFlexOverChargePrevention.
        /// </summary>
        TOKEN_FLEX_LIMIT_REACHED = ServerTokenFlexOverChargePrevention
    }

    /// <summary>
    /// MilliSeconds is 0 and therefore the default unit; Second on the last line is only another
    /// name for Seconds (1).
    /// </summary>
    public enum TimeUnit
    {
        MilliSeconds = 0,
        Seconds = 1,
        Minutes = 2,
        Second = Seconds
    }

    public enum NotificationFrequency
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        WeeklyReminder = Weekly,
        /// <summary>
        /// Once (0) is the default. OnlyOnce also resolves to 0 and WeeklyReminder to Weekly's 2,
        /// while MonthlyReminder (3) has no other name.
        /// </summary>
        Once = 0,
        Twice = 1,
        Weekly = 2,
        MonthlyReminder = 3,
        OnlyOnce = Once,
    }

    public enum BravaTiaObjectTypes
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        UsersGroup = Group,
        /// <summary>
        /// User (0) is the default. UsersGroup and UserGroup both resolve to Group, 1, so three
        /// names compare equal, and Computer (2) and ComputerGroup (3) have one name each.
        /// </summary>
        User=0,
        Group=1,
        Computer=2,
        ComputerGroup = 3,
        UserGroup = Group,
    }

    /// <summary>
    /// Admin is 0, so a ProjectSource that was never assigned reads as Admin.
    /// </summary>
    public enum ProjectSource
    {
        Admin=0,
        Agent=1,
        BravaTia = 2
    }

    public enum ProjectPriority
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        Normal = Medium,
        /// <summary>
        /// Low (0), not Normal, is the default, so a priority never assigned reads as Low. Normal
        /// resolves to Medium (1), and Unknown is the ordinary value 3 rather than the default.
        /// </summary>
        Low = 0,
        Medium = 1,
        High = 2,
        Unknown = 3,
    }

    /// <summary>
    /// Admin is 0, so an unset value reads as Admin; LoginViaEasyAdmin is 3.
    /// </summary>
    public enum SessionCreationSource
    {
        Admin = 0,
        Agent = 1,
        License = 2,
        LoginViaEasyAdmin = 3
    }

}
