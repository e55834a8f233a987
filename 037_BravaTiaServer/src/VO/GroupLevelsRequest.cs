using System;
using System.Collections.Generic;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the usage of each group (GroupIDS, or the top-level groups when empty) in
    /// [StartTimeUTC, EndTimeUTC]. Features, when given, replace the ServerName, Vendor,
    /// LicenseTypes and AdditionalKey filters.
    /// </summary>
    public class GroupLevelsRequest
    {
        public List<FeatureVendorServer> Features { get; set; }
        public string ServerName { get; set; }
        public string Vendor { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public List<int> GroupIDS { get; set; }
        public List<LicenseTypes> LicenseTypes { get; set; }
        public List<string> AdditionalKey { get; set; }
        public bool ConsiderNestedGroups { get; set; }
    }
}
