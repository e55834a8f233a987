namespace BravaTia.Server.Services.DataContracts
{
    /// <summary>
    /// Specified usage distribution report type
    /// </summary>
    public enum LicenseUsageReportType
    {
        /// <summary>
        /// Usage is not distributed to any group by quantity and time
        /// </summary>
        Aggregate = 0,

        /// <summary>
        /// Usage is breakdown into quantity usage groups, for each point in time
        /// </summary>
        DateQuantities = 1
    }
}
