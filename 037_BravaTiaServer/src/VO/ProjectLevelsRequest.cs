using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the usage of each project (ProjectIDS, or all when empty) in
    /// [StartTimeUTC, EndTimeUTC]. Features, when given, replace the ServerName, Vendor,
    /// LicenseTypes and AdditionalKey filters.
    /// </summary>
    public class ProjectLevelsRequest
    {
        public List<FeatureVendorServer> Features { get; set; }
        public string ServerName { get; set; }
        public string Vendor { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public List<int> ProjectIDS { get; set; }
        public List<LicenseTypes> LicenseTypes { get; set; }
        public List<string> AdditionalKey { get; set; }
    }
}
