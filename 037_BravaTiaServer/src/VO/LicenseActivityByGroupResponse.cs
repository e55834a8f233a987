/*
 * Gives usage totals for one value of the grouping field: plain and filtered usage time, each also
 * in a token variant.
 */
namespace BravaTia.Server.VO
{
    public class LicenseActivityByGroupResponse
    {
        public string GroupByField { get; set; }
        public double UsageTime { get; set; }
        public double FilterUsageTime { get; set; }
        public double TokenUsageTime { get; set; }
        public double TokenFilterUsageTime { get; set; }
    }
}
