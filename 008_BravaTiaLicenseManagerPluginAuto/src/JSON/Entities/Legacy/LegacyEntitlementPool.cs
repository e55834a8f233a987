/*
 * Describes one entry of the legacy primary-entitlements search as a flat record. Dates are
 * strings and quantities are ints. Several lists are List<object>, so their elements keep whatever
 * untyped form the deserialiser gives them.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy
{
    public class LegacyEntitlementPool
    {
        public string displayName { get; set; }

        public string id { get; set; }

        public string businessModel { get; set; }

        /// <summary>
        /// This is untyped like the other List&lt;object&gt; members here, so reading it needs
        /// casts or a check of the runtime type.
        /// </summary>
        public List<object> groupedBusinessModels { get; set; }

        public string productServiceCode { get; set; }

        public string version { get; set; }

        public string applicationType { get; set; }

        public string applicationSubType { get; set; }

        public string contractNumber { get; set; }

        public string subscriptionId { get; set; }

        public List<object> groupedSerialNumbers { get; set; }

        public List<object> groupedIcContractNumbers { get; set; }

        public string contractStartDate { get; set; }

        public string contractEndDate { get; set; }

        public string contractEndDateWithGrace { get; set; }

        public string contractStatus { get; set; }

        public string contractTerm { get; set; }

        public string billingBehavior { get; set; }

        public string deploymentType { get; set; }

        public string licenseModel { get; set; }

        public string accessType { get; set; }

        public string usageType { get; set; }

        /// <summary>
        /// totalQuantity and switchQuantity are plain ints, so a quantity that is not set reads as
        /// 0.
        /// </summary>
        public int totalQuantity { get; set; }

        public string orderSource { get; set; }

        public string entitlementSource { get; set; }

        public string licenseType { get; set; }

        public bool dataComplete { get; set; }

        public List<object> privileges { get; set; }

        public List<object> previousVersions { get; set; }

        public List<object> roles { get; set; }

        public List<object> entitlements { get; set; }

        public List<object> status { get; set; }

        public int switchQuantity { get; set; }

        public bool hasBicIndirect { get; set; }

        /// <summary>
        /// Unlike the other grouped lists, the contract numbers are typed as strings.
        /// </summary>
        public List<string> groupedContractNumbers { get; set; }

        public string packagingType { get; set; }

        /// <summary>
        /// These are nullable, so a total that is not set stays null and can be told apart from a
        /// real 0.
        /// </summary>
        public int? totalProducts { get; set; }

        public int? totalServices { get; set; }
    }
}
