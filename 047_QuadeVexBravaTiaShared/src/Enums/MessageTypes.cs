namespace QuadeVex.BravaTia.Shared.Enums
{
    public enum MessageTypes
    {
        /// <summary>
        /// Values start at 1 and increase by one in declaration order, so new members must go at
        /// the end to keep existing codes.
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
        /// None is 9, not 0, because numbering starts at 1.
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

        Success
    }
}
