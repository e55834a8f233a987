namespace BravaTia.Shared.Enums
{
    /// <summary>
    /// Values are implicit from position, so inserting or reordering members changes the numbers of
    /// every later code.
    /// </summary>
    public enum MessageErrorCodes
    {
        Unknown,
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
        GeneralLicensingError


    }


    /// <summary>
    /// Numbering follows declaration order; stored or transmitted values depend on it.
    /// </summary>
    public enum LDAPServers
    {
        ActiveDirectory,
        eDirectory,
        ApacheDS
    }

    /// <summary>
    /// Levels run from most to least verbose, so a numeric comparison against a threshold selects
    /// what gets logged.
    /// </summary>
    public enum LoggingLevel
    {
        ALL,
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL,
        OFF    
    }

    /// <summary>
    /// Members are numbered by position, so new methods belong at the end to keep stored values
    /// valid.
    /// </summary>
    public enum LicenseReleaseMethod
    {
        Extension,
        Suspension,
        None,
        Procedure,
        WMExtension
    }

    public enum AgentScriptRunAt
    {
        Application,
        Service
    }

    public enum LdapEntityType
    {
        SecurityGroup,
        OrganizationalUnit,
        DistributionGroup,
        User,
        Computer,
        /// <summary>
        /// This member keeps its lowercase spelling, so its name as text differs in case from the
        /// others.
        /// </summary>
        domainDNS,
        VirtualGroup
    }


    public enum ConfigurationCategory
    {
        General,
        Projects,
        ActiveAgent,
        AgentPolicy,
        EmailSMS,
        Plugin,
        FetchFile,
        Logs,
        CTA
    }


    public enum ArcGisLevelLocationType
    {
        Registry,
        SystemEnvironmentVariable,
        UserEnvironmentVariable
    }


}
