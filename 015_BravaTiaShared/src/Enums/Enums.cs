/*
 * Defines numeric codes for error results, LDAP server and entity kinds, logging levels, license
 * release methods, script run targets, configuration categories and ArcGis level locations. Most
 * of these enums give one value several names, so text in any listed spelling parses to the same
 * number. Unnumbered members count up by one from the member before them, so their numbers depend
 * on declaration order. Aliases may name members declared later, since C# resolves enum constants
 * regardless of position.
 */
namespace BravaTia.Shared.Enums
{
    /// <summary>
    /// The implicit run gives Unknown 0 through GeneralLicensingError 34, so the explicit server
    /// codes at 35 continue it without overlap. Adding an unnumbered member here would push
    /// GeneralLicensingError onto 35, sharing ACLCantViewFeaturesConfig's number.
    /// </summary>
    public enum MessageErrorCodes
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        ERROR_USER_IS_NOT_ACTIVE = UserDisabled,
        /// <summary>
        /// LicensingExpiredError counts to 28 from Unknown = 0, so LicenseExpired and
        /// LICENSE_EXPIRED both equal 28 and compare equal to it.
        /// </summary>
        LicenseExpired = LicensingExpiredError,
        ERR_LICENSE_NUM_PORTS_EXCEED = MaxNumberOfLicensedPortsExceeded,
        GeneralError = GeneralServerError,
        EMPTY_EMAIL = MissingEmail,
        LICENSE_ERROR = LicensingError,
        Unknown = 0,
        LicensingError,
        GeneralServerError,
        SessionDoesNotExistOrExpired,
        LoginFailed,
        MaxNumberOfLicensedPortsExceeded,
        InvalidUsernameOrPasswordOrUserDisabled,
        FeatureIsAvailableOnlyInFullVersion,
        NoPermissionsToPerformTask,
        FailedToGetLMFiles,
        NameAlreadyExists,
        LicenseUsageParametersInsufficiency, 
        ObjectCanNotBeDeletd,
        UnknownCustomer,
        EmailSMSSettingsNotConfigured,
        LicenseUsageMaxValuesNumberExceeded,
        InternetConnectionIsNotAvailable,
        IncorrectUsername,
        UserBlocked,
        PasswordExpired,
        PasswordCreated,
        UserTemporaryBlocked,
        LoginFailedLastTry,
        MissingEmail,
        EmailSettingsNotConfiguredWeb,
        EmailSettingsNotConfiguredClient,
        ChangeEmail,
        InvalidVerificationCode,
        LicensingExpiredError,
        LicensingUsersOveruseError,
        OnlineLicenseGeneratorIsNotAvailable,
        FreeLicenseAlreadyRedeemed,
        PasswordError,
        UserDisabled,
        GeneralLicensingError,

        // Codes named by the server (037). Sent as numbers: these values are fixed from here on.
        ACLCantViewFeaturesConfig = 35,
        AgentProcedureIsNotEmpty = 36,
        CompanyNameDiff = 37,
        DbError = 38,
        DbException = 39,
        ERROR_EMAIL_NOT_CONFIGURED = 40,
        ERROR_EMAIL_SETTINGS_MISSING = 41,
        ERROR_GETTING_ALL_SECURITY_SETTINGS = 42,
        ERROR_INVALID_DEFAULT_TIMEZONE_SETTINGS = 43,
        ERROR_MISSING_EMAIL_FOR_LOGIN = 44,
        ERROR_MUST_CHANGE_PBD = 45,
        ERROR_NO_PASSWORD = 46,
        ERROR_USER_NOT_AUTHENTICATED = 47,
        ERROR_USER_NOT_EXIST = 48,
        ERR_UI_NOT_LICENSED = 49,
        EmailAlertError = 50,
        FAILED_TO_CHANGE_PASSWORD = 51,
        FAILED_TO_RESET_PASSWORD = 52,
        FAMILY_ALREADY_EXISTS = 53,
        FailedToUpgradeDowgradeFile = 54,
        Generic_Message = 55,
        INVALID_REQ = 56,
        /// <summary>
        /// Unlike the aliases, InternalError and Internal_Error are two separate codes, 57 and 58,
        /// so comparing one against the other gives false.
        /// </summary>
        InternalError = 57,
        Internal_Error = 58,
        InvalidOperation = 59,
        InvalidStartTime = 60,
        InvalidUser = 61,
        LICENSE_REQUIRED = 62,
        Licence = 63,
        LicenseIsInvalid = 64,
        LicenseNotFound = 65,
        LicenseServerWithSameNameExist = 66,
        MaintenanceExpired = 67,
        MaximumLoginFailuresUsed = 68,
        MustAddEmailToServerConfig = 69,
        NotAllowedInEMSAccount = 70,
        NotLiceanced = 71,
        OTHER_EXCEPTION = 72,
        ObjectNotFound = 73,
        OperationFailed = 74,
        RequestBusinessLogicError = 75,
        SerialNumberDiff = 76,
        SmtpServerIsMissing = 77,
        SmtpTestMailFailed = 78,
        TECHNICAL_ERROR = 79,
        TemporaryPasswordSent = 80,
        USERNAME_NOT_EXIST = 81,
        Unlicensed = 82,
        UserAlreadyExists = 83,
        UserEmailIsInvalid = 84,
        UserIdDiff = 85,
        UserIsNotValid = 86,
        UserNotExists = 87,
        ValidationOperationFailed = 88,
        Warning = 89,
        XML_ERROR = 90,

        // Other spellings of the codes above.
        ERR_SERVER = GeneralServerError,
        UserIsDisabled = UserDisabled,
        NO_INTERNET_CONNECTION = InternetConnectionIsNotAvailable,
        ERROR_USER_IS_BLOCKED = UserBlocked,
        AccountIsBlocked = UserBlocked,
        LicenseUsersOveruse = LicensingUsersOveruseError,
        ERROR_EMAIL_MISSING = MissingEmail,
        Invalid_Session_ID = SessionDoesNotExistOrExpired,
        ERROR_USER_IS_ABOUT_TO_BE_BLOCKED = LoginFailedLastTry,
        ERROR_USER_IS_TEMPORARY_BLOCKED = UserTemporaryBlocked,
        LICENSE_EXPIRED = LicensingExpiredError,
        ERR_UNKNOWN_CUST = UnknownCustomer,
        InadequatePrivileges = NoPermissionsToPerformTask,
        FullVersionOnlyFeature = FeatureIsAvailableOnlyInFullVersion,
        DISPLAY_FEATURE_ONLY_ON_FULL_VERSION = FeatureIsAvailableOnlyInFullVersion,
        GENERAL_ERROR = GeneralServerError,
        PasswordLastAttemptBeforeBlocked = LoginFailedLastTry,
        InvalidPassword = PasswordError,
        UserEmailIsMissing = MissingEmail,
        /// <summary>
        /// None is 0, the value an unset MessageErrorCodes field holds by default.
        /// </summary>
        None = Unknown,
        COMMON_ERROR = GeneralServerError,
        NotAuthorized = NoPermissionsToPerformTask,
        VerificationCodeMismatch = InvalidVerificationCode,
        ALREADY_EXISTS = NameAlreadyExists,
        ERR_INVALID_SESSION = SessionDoesNotExistOrExpired,
        ERROR_INVALID_USERNAME = IncorrectUsername,
        LICENSE_USER_OVERUSE = LicensingUsersOveruseError,


    }


    /// <summary>
    /// AD, MicrosoftAD and ActiveDirectory are all 0; ED is eDirectory (1) and AL is ApacheDS (2).
    /// </summary>
    public enum LDAPServers
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        AD = ActiveDirectory,
        ActiveDirectory = 0,
        eDirectory,
        ApacheDS,
        OpenLDAP,

        // Other spellings (026, 018)
        MicrosoftAD = ActiveDirectory,
        AL = ApacheDS,
        ED = eDirectory,
    }

    /// <summary>
    /// Levels rise from ALL at 0 to OFF at 6, so numeric comparisons follow this order; All and
    /// Full both map to 0.
    /// </summary>
    public enum LoggingLevel
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        All = ALL,
        Full = ALL,
        ALL = 0,
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL,
        OFF,

        // Spellings used by the server (037); log4net reads the names above
        Off = OFF,
        Error = ERROR,
    }

    /// <summary>
    /// Extension through WMExtension take 0 to 4 from their order, which is why the server block
    /// starts explicitly at 5.
    /// </summary>
    public enum LicenseReleaseMethod
    {
        Extension,
        Suspension,
        None,
        Procedure,
        WMExtension,

        // Methods named by the server (037)
        TrackActivity = 5,
        BeatCountFromEvent = 6,
        HandleClosedOnly = 7,
        LegacyNoRelease = 8,
        KillOnActualUsage = 9,
        Default = 10,
        BeforeLicenseReservation = 11,
        UTIL_INACTIVE = 12,
        FEATURE_RESERVATION = 13,
        BRAVATIA_AGENT = 14,
        SYSTEM_INACTIVE = 15,
        Sequential = 16,

        // Other spellings
        AgentProcedure = Procedure,
        BySuspension = Suspension,
        VendorExtensionInWindowsMachines = WMExtension,
        dont_release = None
    }

    public enum AgentScriptRunAt
    {
        Application,
        Service
    }

    /// <summary>
    /// The first seven kinds are numbered 0 to 6 by order; Container and DomainComponent continue
    /// at 7 and 8.
    /// </summary>
    public enum LdapEntityType
    {
        SecurityGroup,
        OrganizationalUnit,
        DistributionGroup,
        User,
        Computer,
        domainDNS,
        VirtualGroup,

        // Kinds named by the server (037)
        Container = 7,
        DomainComponent = 8,
        /// <summary>
        /// Nothing here is 9 to 13, so such a number cast to this enum fails Enum.IsDefined and its
        /// ToString gives digits.
        /// </summary>
        PolicyGroup = 14,
        UserGroup = 15,
        Product = 16,
        License = 17,

        // Other spellings (018, 037)
        Group = SecurityGroup,
        OU = OrganizationalUnit,
        OrgUnit = OrganizationalUnit,
        DomainDns = domainDNS,
        BaseEntity = domainDNS,
        Domain = DomainComponent,
        // The server's (037 BravaTiaConnector) older names of the group-like kinds above (every kind but User and
        // Computer, in their order): as own values 9-13 no synced group or OU ever became a BravaTia group.
        SimpleGroup = SecurityGroup,
        LdapGroupOfNamesGroup = OrganizationalUnit,
        LdapGroupOfUniqueNamesGroup = DistributionGroup,
        InetOrgPersonGroupGroup = domainDNS,
        Other = VirtualGroup
    }


    /// <summary>
    /// General is 0 and the rest count up to Demo at 9; FileFetch and FetchFile are both 6.
    /// </summary>
    public enum ConfigurationCategory
    {
        // Other spellings set before the first member only so that ToString() (Mono) keeps writing the names below.
        FileFetch = FetchFile,
        General = 0,
        Projects,
        ActiveAgent,
        AgentPolicy,
        EmailSMS,
        Plugin,
        FetchFile,
        Logs,
        CTA,
        Demo,

        // Spellings used by the server (037)
        ActiveSettings = ActiveAgent,
        Project = Projects,
        AgentSettings = AgentPolicy,
        CTASettings = CTA,
        SMTP_Configuration = EmailSMS,
    }


    /// <summary>
    /// Registry is 0, the default of an unset field.
    /// </summary>
    public enum ArcGisLevelLocationType
    {
        Registry,
        SystemEnvironmentVariable,
        UserEnvironmentVariable
    }


}
