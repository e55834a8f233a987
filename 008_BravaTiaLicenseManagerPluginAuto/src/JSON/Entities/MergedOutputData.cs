/*
 * Bundles the five fetched lists into one object, which LicenseService.GetLicenseOutputData
 * serialises to JSON as the plugin output. Current and legacy data sit side by side here without
 * any cross-linking.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities
{
    public class MergedOutputData
    {
        public List<EntitlementPool> Licenses { get; set; }
        /// <summary>
        /// Sessions holds the users that GetSessions gathered across every page of the tenant users
        /// endpoint.
        /// </summary>
        public List<User> Sessions { get; set; }
        public List<Subscription> Subscriptions { get; set; }
        public List<LegacyContract> LegacyContracts { get; set; }
        public List<LegacyUser> LegacyUsers { get; set; }
    }
}
