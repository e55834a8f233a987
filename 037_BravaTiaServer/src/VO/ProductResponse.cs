namespace BravaTia.Server.VO
{
    /// <summary>
    /// One feature (product) row of the products/features lists; filled by name from the query's
    /// scalar aliases, all of them strings.
    /// </summary>
    public class ProductResponse
    {
        public string ServerName { get; set; }
        public string Vendor { get; set; }
        public string FeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public string ProductName { get; set; }
        public string LicenseType { get; set; }
        public string AdditionalKey { get; set; }
    }
}
