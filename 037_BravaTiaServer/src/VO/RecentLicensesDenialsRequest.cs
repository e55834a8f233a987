using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The GET_RECENT_LICENSES_AND_DENIALS request: denials from StartTimeUTC, split at
    /// RecentStartTimeUTC into older and recent ones; null bounds and lists do not restrict.
    /// </summary>
    public class RecentLicensesDenialsRequest
    {
        public List<string> Servers { get; set; }
        public DateTime? StartTimeUTC { get; set; }
        public DateTime? RecentStartTimeUTC { get; set; }
        public bool GetTrueDenialsOnly { get; set; } = true;
        public List<DenialCategory> DenialCategories { get; set; }

        /// <summary>
        /// The plug-in vendor whose session settings the query runs with; null for the default.
        /// </summary>
        public string ServerPlugInVendor { get; set; }
    }
}
