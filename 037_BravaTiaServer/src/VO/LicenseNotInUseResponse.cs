namespace BravaTia.Server.VO
{
    /// <summary>
    /// One row of the LICENSE_NOT_IN_USE report; filled by name from the query's scalar aliases,
    /// all of them strings.
    /// </summary>
    public class LicenseNotInUseResponse
    {
        public string FeatureName { get; set; }
        public string Total { get; set; }
        public string Version { get; set; }
        public string VendorName { get; set; }
        public string ServerName { get; set; }
        public string LicenseType { get; set; }
        public string AdditionalKey { get; set; }
    }
}
