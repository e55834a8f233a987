namespace BravaTia.Shared.Enums
{
    /// <summary>
    /// Summary description for MessageType.
    /// </summary>
    public enum MessageTypes : int
    {
        
        /// <summary>
        /// Values are sent as integers between agents, servers and the admin console, so an
        /// existing number must never be changed or reused; add new codes with fresh numbers.
        /// </summary>
        Startup = 1,
        CycleInfo = 2,
        AgentAlive = 3,
        Policy = 4,
        ShuttingDown = 5,
        ShutDown = 6,

        /// <summary>
        /// Most requests come as a pair, a Get code and the reply code right after it, for example
        /// GetLicenseServerInfo 8 answered by LicenseServerInfo 7 or GetActiveProducts 10 by
        /// ActiveProductsList 11.
        /// </summary>
        LicenseServerInfo = 7,
        GetLicenseServerInfo = 8,
        /// <summary>
        /// None is 9 here, not 0, so a default(MessageTypes) value of 0 matches no named member.
        /// </summary>
        None = 9,
        GetActiveProducts = 10,
        ActiveProductsList = 11,
        LicenseUsageInfoSeparateChartLines = 12,
        LicenseUsageInfo = 13,
        RemoveLicense = 14,

        /// <summary>
        /// Numbering has gaps, for example 15 and 19 are absent; a gap is not a free slot unless no
        /// peer still sends that number.
        /// </summary>
        AgentPolicy = 16,


        GetUnManagedWorkstations = 17,
        UnManagedWorkstations = 18,

        Statistics = 20,
        GetUsers = 21,
        UsersList = 22,

        GetActiveUsers = 25,
        ActiveUsersList = 26,

        Error = 27,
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

        GetAlertSystemMessages = 67,
        AlertSystemMessages = 68,
        LicenseReleased = 69,

        GetGroupsList = 71,
        GroupsList = 72,

        GetProjectsList = 73,
        ProjectsList = 74,

        GetProjectLevels = 75,
        ProjectLevels = 76,

        GetGroupLevels = 77,
        GroupLevels = 78,

        ShowProjectUI = 79,

        GetProjectsListPerUser = 80,
        ProjectsListPerUser = 81,

        GetFullUsersList = 82,

        GetUserDetails = 83,
        UserDetails = 84,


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

        /// <summary>
        /// Codes ending in 2 or 3, such as GetStatistics2 or GetWorkstationsStatus3, sit beside the
        /// older codes rather than replacing them, so both numbers stay valid on the wire.
        /// </summary>
        GetStatistics2 = 177,
        GetProductsList2 = 178,

        GetWorkingHours = 179,
        WorkingHours = 180,

        SetWorkingHours = 181,

        GetConfiguredServers = 182,
        ConfiguredServers = 183,

        GetGeneralInfo2 = 185,
        GetAlertSystemMessages2 = 186,
        GetConfig = 187,
        ConfigList = 188,

        UpdateConfig = 189,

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
        GetUserDetails2 = 293,
        AddUser2 = 294,
        ResetADSyncDate = 295,
        GetLoginFormSettings = 296,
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

        UpdateProductsFeatures = 313,

        NoPermission = 314,

        UpdateProductsFeatures2 = 315,
        GetLicenseActivityPanelPermissions = 316,
        LicenseActivityPanelPermissions = 317,
        GetSelectedStatistics = 318,
        SelectedStatistics = 319,
        
        GetLicensesInformation = 320,
        LicensesInformation = 321,

        SetAdmin = 322,
        GetWorkstationsStatus3 = 323,
        WorkstationsStatus3 = 324,

        GetLicenseServerInfo2 = 325,
        LicenseServerInfo2 = 326,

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

        GetGroupDetails = 444,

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

        /// <summary>
        /// DefaultUnmanagedProcessSettings and BrokerPortDenials share the value 494, so a received
        /// 494 cannot tell them apart and ToString or Enum.GetName may return either name.
        /// </summary>
        DefaultUnmanagedProcessSettings = 494,

        GetDefaultUnmanagedProcessSettings = 495,

        GetLicenseUsageReport = 496,

        LicenseUsageReport = 497,

        /// <summary>
        /// Same number as DefaultUnmanagedProcessSettings above; a switch on MessageTypes cannot
        /// have case labels for both.
        /// </summary>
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

        /// <summary>
        /// AsyncResultToken, GetAsyncResult and AsyncRequestProcessingState together form the
        /// exchange for requests whose results come back later rather than in the direct reply.
        /// </summary>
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
        /// Last value defined; the next new code would take 625 or higher.
        /// </summary>
        SetLDAPLoggingLevel = 624
    }


    /// <summary>
    /// Reason a monitored application was closed; each text comes from a DescriptionAttribute read
    /// through System.ComponentModel, so changing it changes what users see, not the stored number.
    /// </summary>
    public enum ShutdownReasons : int
    {
        /// <summary>
        /// Zero is the default, so an unset reason reads as a user closure.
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
        ServerTokenFlexOverChargePrevention = 5
    }

    /// <summary>
    /// Unit for an accompanying numeric interval; the same number means 1000 times longer when the
    /// unit is Seconds instead of MilliSeconds.
    /// </summary>
    public enum TimeUnit
    {
        MilliSeconds = 0,
        Seconds = 1,
        Minutes = 2
    }

    public enum NotificationFrequency
    {
        Once = 0,
        Twice = 1,
        Weekly = 2
    }

    /// <summary>
    /// Kind of directory object; the explicit values keep stored or sent numbers stable if members
    /// are reordered.
    /// </summary>
    public enum BravaTiaObjectTypes
    {
        User=0,
        Group=1,
        Computer=2
    }

    /// <summary>
    /// Whether a project was made from the admin console or by an agent.
    /// </summary>
    public enum ProjectSource
    {
        Admin=0,
        Agent=1
    }

    public enum ProjectPriority
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    /// <summary>
    /// Mirrors ProjectSource numbering, with Admin 0 and Agent 1, so the two stay consistent in
    /// persisted data.
    /// </summary>
    public enum SessionCreationSource
    {
        Admin = 0,
        Agent = 1
    }

}
