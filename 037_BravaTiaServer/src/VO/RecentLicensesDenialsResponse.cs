namespace BravaTia.Server.VO
{
    /// <summary>
    /// Denials of one feature: in the period before the recent window (NumberOfDenials) and in the
    /// recent window (NumberOfRecentDenials); pending while any of them is not yet classified.
    /// </summary>
    public class RecentLicensesDenialsResponse
    {
        public string FeatureName { get; set; }
        public int NumberOfDenials { get; set; }
        public int NumberOfRecentDenials { get; set; }
        public bool IsPending { get; set; }
    }
}
