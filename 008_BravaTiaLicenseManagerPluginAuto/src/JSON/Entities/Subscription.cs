/*
 * Describes one subscription from the subscriptions reply, which is passed into
 * MergedOutputData.Subscriptions. Seat counts appear for each offering and for each feature in the
 * nested SubscriptionOffering and Feature classes. Prices, amounts and dates are kept as strings,
 * so nothing is parsed on read. EntitlementPool has its own nested Subscription class with the
 * same short name, and the two are different types.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities
{
    public class Subscription
    {
        public string orderOrigin { get; set; }

        public string subscriptionType { get; set; }

        public List<string> subscriptionGroup { get; set; }

        public string offeringType { get; set; }

        public string subscriptionId { get; set; }

        public string subscriptionStatus { get; set; }

        public string billingBehavior { get; set; }

        public string billingPeriod { get; set; }

        public string startDate { get; set; }

        /// <summary>
        /// subscriptionOfferingPlcs and subscriptionOfferings are separate members, and nothing
        /// here keeps them in step.
        /// </summary>
        public List<string> subscriptionOfferingPlcs { get; set; }

        public List<SubscriptionOffering> subscriptionOfferings { get; set; }

        public class SubscriptionOffering
        {
            public string offeringPlc { get; set; }

            public int seats { get; set; }

            public string deploymentType { get; set; }
        }

        /// <summary>
        /// Plain int, so it reads as 0 when it is not set.
        /// </summary>
        public int seatsToReduce { get; set; }

        public List<string> roles { get; set; }

        public List<Feature> features { get; set; }

        public class Feature
        {
            public string featureOfferPlc { get; set; }

            public string featureId { get; set; }

            public string featureType { get; set; }

            public string licensingModel { get; set; }

            public string deploymentType { get; set; }

            public int seats { get; set; }

            public string featureSubType { get; set; }

            public bool assignable { get; set; }
        }

        public bool autoRenewEnabled { get; set; }

        public string nextBillingTermDate { get; set; }

        /// <summary>
        /// The amount and unitPrice are strings, so they must be parsed with the currency in mind
        /// before any arithmetic.
        /// </summary>
        public string nextBillingPriceAmount { get; set; }

        public string currency { get; set; }

        public string paymentProfileId { get; set; }

        public string priceListId { get; set; }

        public string unitPrice { get; set; }

        public List<string> supportLevels { get; set; }

        public string storeName { get; set; }

        public List<string> sources { get; set; }

        public string usageType { get; set; }

        public string ecStatus { get; set; }

        /// <summary>
        /// skipFlag and skipMsg travel together, but nothing here enforces that a message is
        /// present when the flag is set.
        /// </summary>
        public bool skipFlag { get; set; }

        public string skipMsg { get; set; }

        public bool hasBicIndirect { get; set; }
    }
}
