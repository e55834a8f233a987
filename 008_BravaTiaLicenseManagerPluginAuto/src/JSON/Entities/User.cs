/*
 * Describes one tenant user from the paged users reply. LicenseService.GetSessions collects these
 * users across pages. assignedEntitlementPoolIds is untyped, so its elements must be checked
 * before they are matched against EntitlementPool.poolId.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities
{
    public class User
    {
        public string id { get; set; }

        public string guid { get; set; }

        public string firstName { get; set; }

        public string lastName { get; set; }

        public string email { get; set; }

        public List<string> roles { get; set; }

        public bool registrationStatus { get; set; }

        public List<object> assignedEntitlementPoolIds { get; set; }

        public string imageUrl { get; set; }
    }
}
