/*
 * Describes one entitlement pool as the licenses reply delivers it, with plain settable properties
 * that JSONHelper.Deserialise can fill. Nested classes hold the pool's entitlements, its seat
 * totals, its subscription model and the subscriptions linked to it. LicensesResponse carries a
 * list of these pools, and MergedOutputData holds that list so it is serialised again into the
 * plugin output.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities
{
    public class EntitlementPool
    {
        public string poolId { get; set; }

        public string category { get; set; }

        public List<Entitlement> entitlements { get; set; }

        public string poolCode { get; set; }

        /// <summary>
        /// The seat counts are plain ints, so any count that is not set reads as 0 rather than
        /// null.
        /// </summary>
        public Seats seats { get; set; }

        public SubscriptionModel subscriptionModel { get; set; }

        /// <summary>
        /// Inside EntitlementPool, the name Subscription resolves to the nested class below and not
        /// to Entities.Subscription. Its seats value is a count for each subscription, separate
        /// from the pool-level Seats totals.
        /// </summary>
        public List<Subscription> subscriptions { get; set; }

        public class Entitlement
        {
            public string id { get; set; }

            public string type { get; set; }

            public bool isManageable { get; set; }

            public bool assignable { get; set; }
        }

        public class Seats
        {
            public int purchased { get; set; }

            public int policyLimit { get; set; }

            public int enforcedLimit { get; set; }

            public int assigned { get; set; }

            public string rule { get; set; }
        }

        public class Subscription
        {
            public string id { get; set; }

            public string source { get; set; }

            public int seats { get; set; }
        }

        public class SubscriptionModel
        {
            public string id { get; set; }

            public string name { get; set; }

            public string licenseModel { get; set; }

            public string deployment { get; set; }

            public string category { get; set; }
        }
    }
}
