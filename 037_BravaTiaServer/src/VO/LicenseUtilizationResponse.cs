using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The LICENSES_UTILIZATION result: per number of licenses in use, the share of time spent at
    /// it; or, when the owned quantity changed during the period, only the Totals series.
    /// </summary>
    public class LicenseUtilizationResponse
    {
        public Dictionary<int, UtilizationLevels> Utilizations { get; set; } = new Dictionary<int, UtilizationLevels>();
        public List<DateLevel> Totals { get; set; }
        public int TotalNumberOfLicenses { get; set; }
    }
}
