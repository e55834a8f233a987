using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The LICENSES_UTILIZATION request: the features, the period and the working-time options.
    /// Features stays null when none is sent.
    /// </summary>
    public class LicenseUtilizationRequest
    {
        public List<FeatureVendorServer> Features { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public bool IgnoreWeekends { get; set; }
        public bool ConsiderWorkingHoursOnly { get; set; }
        public List<LicenseTypes> LicenseTypes { get; set; }
        public List<string> AdditionalKey { get; set; }
    }
}
