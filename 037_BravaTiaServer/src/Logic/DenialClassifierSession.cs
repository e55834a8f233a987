/*
 * Holds one session's user, feature, vendor, workstation, numeric user ID and start time as
 * settable properties.
 */
using System;

namespace BravaTia.Server.Logic
{
    public class DenialClassifierSession
    {
        public string UserName { get; set; }
        public string FeatureName { get; set; }
        public string VendorName { get; set; }
        public DateTime StartUtc { get; set; }
        public string WorkstationName { get; set; }
        public int UserID { get; set; }

        /// <summary>
        /// Leaves every string property null, UserID zero and StartUtc at DateTime.MinValue until
        /// set.
        /// </summary>
        public DenialClassifierSession() { }
    }
}
