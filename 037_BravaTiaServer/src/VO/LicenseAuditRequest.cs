/*
 * Carries the server, vendor, feature and UTC time range filters of the license audit reports,
 * plus optional paging.
 */
using System;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The LICENSE_AUDIT / LICENSE_SUMMARY_AUDIT report filter over [StartTimeUTC, EndTimeUTC].
    /// </summary>
    public class LicenseAuditRequest
    {
        public LicenseAuditRequest()
        {
        }

        /// <summary>
        /// Sets every filter except Paging, which stays null unless assigned afterwards.
        /// </summary>
        public LicenseAuditRequest(string serverName, DateTime startTimeUTC, DateTime endTimeUTC, string vendor, string featureName)
        {
            ServerName = serverName;
            StartTimeUTC = startTimeUTC;
            EndTimeUTC = endTimeUTC;
            Vendor = vendor;
            FeatureName = featureName;
        }

        public string ServerName { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public string Vendor { get; set; }
        public string FeatureName { get; set; }
        public PagingData Paging { get; set; }
    }
}
