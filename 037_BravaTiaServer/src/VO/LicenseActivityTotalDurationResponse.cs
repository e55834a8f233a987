/*
 * Totals plain and filtered usage time, each with a token variant, as doubles.
 */
namespace BravaTia.Server.VO
{
    public class LicenseActivityTotalDurationResponse
    {        
        public double  UsageTime { get; set; }        
        public double  FilterUsageTime { get; set; }
        public double  TokenUsageTime { get; set; }
        public double  TokenFilterUsageTime { get; set; }
    }
}
