/*
 * Selects usage for one feature by name, version, additional key and vendor. The license server ID
 * and the license type may be left null.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    public class UsageRequest
    {
        public string AdditionalKey { get; set; }
        public string FeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public int RequestID { get; set; }
        public int? LicenseServerID { get; set; }
        public LicenseTypes? LicenseType { get; set; }
        public string Description { get; set; }
        public string VendorName { get; set; }
    }
}
