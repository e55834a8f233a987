using BravaTia.Server.Utils;
using System;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// The use of one node-locked (NNU) license by one user in a period: Usage is the total
    /// session time in seconds (0 in the not-used list). Filled by name from the usage query's
    /// projection aliases.
    /// </summary>
    public class NNUUsage
    {
        public string UserName { get; set; }
        public string Vendor { get; set; }
        public string ServerName { get; set; }
        public string FeatureName { get; set; }
        public string Version { get; set; }
        public string AssetInfo { get; set; }
        public int Quantity { get; set; }
        public long Usage { get; set; }

        /// <summary>
        /// Usage (seconds) as a readable duration.
        /// </summary>
        public string UsageInDateFormat => ServerTools.GetTimeSpanDescription(TimeSpan.FromSeconds(Usage));
    }
}
