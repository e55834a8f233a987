/*
 * Defines the message kinds as integer codes: a run of canonical names numbered from 1, followed
 * by alias names that each reuse a canonical value. Any spelling parses to the same number.
 * Converting a number back to a name may return the canonical name or any of its aliases.
 */
namespace QuadeVex.BravaTia.Shared.Enums
{
    public enum MessageTypes
    {
        /// <summary>
        /// Numbering starts at 1 and each later canonical member takes the previous value plus one,
        /// so CycleInfo is 2 and ProbeAlivePackage is 29. Inserting or reordering a member here
        /// renumbers every member after it.
        /// </summary>
        Startup = 1,
        
        CycleInfo,
        
        AgentAlive,
        
        Policy,
        
        ShuttingDown,
        
        ShutDown,
        
        LicenseServerInfo,

        GetLicenseServerInfo,
        
        /// <summary>
        /// None is 9, not 0, so a default-initialized MessageTypes holds 0, which has no name in
        /// this enum.
        /// </summary>
        None,

        GetActiveProducts,
        
        ActiveProductsList,

        GetLicenseUsage,

        LicenseUsageInfo,

        RemoveLicense,

        RemoveLicenseReport,

        AgentPolicy,

        GetUnManagedWorkstations,
        
        UnManagedWorkstations,

        GetStatistics,

        Statistics,

        GetUsers,

        UsersList,

        GetUserUsage,

        UserUsage,

        GetActiveUsers,

        ActiveUsersList,

        Error,

        Success,

        ProbeAlivePackage,

        // Other spellings used by the servers (037 src/QuadeVex), agents (048) and extension (050).
        CycleInfoRequest = CycleInfo, MT_CHECKOUT = CycleInfo, LICENSE = CycleInfo,
        /// <summary>
        /// Each alias is only another name for an existing value. For example, MT_ALIVE and
        /// Extension both equal AgentAlive (3), so a switch cannot give them separate cases.
        /// </summary>
        AliveRequest = AgentAlive, MT_ALIVE = AgentAlive, Extension = AgentAlive,
        MT_CHECKOUTRESPONSE = Policy, CONFIRM = Policy, GET_CONFIGURATION = Policy,
        ShuttingDownRequest = ShuttingDown, MT_CHECKIN = ShuttingDown, Shutting = ShuttingDown, CLOSE_VIA_EXTENSION = ShuttingDown,
        ServerShutdown = ShutDown, SHUTDOWN = ShutDown, REJECT = ShutDown, SELFSHUTDOWN = ShutDown,
        LicensesData = LicenseServerInfo, LICENSESERVERINFO = LicenseServerInfo, LicensesInfoMsg = LicenseServerInfo, MT_STATUSRESPONSE = LicenseServerInfo,
        ServerStatusRequest = GetLicenseServerInfo, UI_LICENSE_INFO_REQUEST = GetLicenseServerInfo, LicenseSettings = GetLicenseServerInfo,
        MT_XMLDOC = None, NOP = None, UNKNOWN = None,
        ActiveProductsRequest = GetActiveProducts, UI_ACTIVE_PRODUCTS_REQUEST = GetActiveProducts, ProductsSettings = GetActiveProducts,
        ActiveProductsInfo = ActiveProductsList, ACTIVEPRODUCTS = ActiveProductsList, ProductsInUseInfoMsg = ActiveProductsList,
        UI_LICENSE_USAGE_REQUEST = GetLicenseUsage, MT_LICUSAGE = GetLicenseUsage,
        LicencesUsageData = LicenseUsageInfo,
        UI_REMOVE_LICENSE_USAGE_REQUEST = RemoveLicense, MT_KILLMANAGED = RemoveLicense,
        KillLicenseInfo = RemoveLicenseReport,
        GETAGENTPOLICY = AgentPolicy,
        UI_UNMANAGED_WORKSTATIONS_REQUEST = GetUnManagedWorkstations,
        UnmanagedWorkstations = UnManagedWorkstations, UnmanagedWorkstationsMsg = UnManagedWorkstations,
        UI_STATISTICS_REQUEST = GetStatistics, MT_STATISTICS = GetStatistics,
        StatisticsResponse = Statistics, StatisticsMsg = Statistics,
        UI_USERS_LIST_REQ = GetUsers,
        Users = UsersList, UsersListMsg = UsersList,
        UI_USER_USAGE_REQUEST = GetUserUsage, MT_USAGE = GetUserUsage,
        Usage = UserUsage, UserUsageMsg = UserUsage,
        UI_ACTIVE_PROCESSES_REQ = GetActiveUsers, MT_ACTIVE_USERS = GetActiveUsers,
        ActiveUsers = ActiveUsersList, ActiveUsersListMsg = ActiveUsersList,
        /// <summary>
        /// ERROR and Error differ only in case and are both 27.
        /// </summary>
        ERROR = Error,
    }
}
