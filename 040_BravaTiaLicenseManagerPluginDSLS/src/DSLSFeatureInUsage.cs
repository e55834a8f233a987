/*
 * Holds one feature line read from license usage output, keeping dates as raw strings because
 * their culture is only worked out later by matching them against known expiry dates.
 */
namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DSLSFeatureInUsage
    {
        public string FeatureName { get; set; }
        public string Version { get; set; }
        public string FeatureType { get; set; }
        public int MaxReleaseNumber { get; set; }
        public string MaxReleaseDate { get; set; }
        public string ExpirationDate { get; set; }
        public int Count { get; set; }
        public int Inuse { get; set; }
        public string CustomerID { get; set; }

        /// <summary>
        /// Version is bracketed so an empty or null version still shows plainly in the log line.
        /// </summary>
        public override string ToString()
        {
            return
                $"FeatureName: {FeatureName} Version: [{Version}] FeatureType: {FeatureType} MaxReleaseNumber: {MaxReleaseNumber} MaxReleaseDate: {MaxReleaseDate} ExpirationDate: {ExpirationDate} Count: {Count} Inuse: {Inuse} CustomerID: {CustomerID}";
        }

    }
}
