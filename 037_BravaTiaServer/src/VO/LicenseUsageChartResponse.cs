using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The usage graph of one feature (or of a merged feature list, with empty names): concurrent
    /// usage levels and owned totals as step series.
    /// </summary>
    public class LicenseUsageChartResponse
    {
        public string ServerName { get; set; }
        public string VendorName { get; set; }
        public string FeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public List<DateLevel> Levels { get; set; }
        public List<DateLevel> Totals { get; set; }
    }
}
