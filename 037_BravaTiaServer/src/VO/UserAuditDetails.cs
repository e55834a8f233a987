/*
 * Gives a user's name details with the feature, vendor and server of one session and its UTC
 * start. The end time and an end-time candidate are both nullable.
 */
using System;

namespace BravaTia.Server.VO
{
    public class UserAuditDetails
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public string FeatureName { get; set; }
        public string VendorName { get; set; }
        public string ServerName { get; set; }

        public DateTime StartTimeUTC { get; set; }
        public DateTime? EndTimeUTC { get; set; }
        public DateTime? EndTimeCandidateUTC { get; set; }
    }
}
