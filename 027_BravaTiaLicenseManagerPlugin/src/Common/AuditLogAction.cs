/*
 * Records one audited license action: when it happened and when it expires, the acting user and
 * workstation, and the feature name, version and vendor involved.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class AuditLogAction : IAuditLogAction
    {
        public DateTime ActionDateUTC { get; set; }
        public DateTime ExpirationDateUTC { get; set; }
        public string AuditActionType { get; set; }
        public string ActingUserName { get; set; }
        public string Workstation { get; set; }
        public string FeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public string Vendor { get; set; }

        /// <summary>
        /// Values that AuditActionType takes for a borrow and for its return.
        /// </summary>
        public static string BORROW = "BORROW";
        public static string BORROW_RETURN = "BORROW_RETURN";
    }
}
