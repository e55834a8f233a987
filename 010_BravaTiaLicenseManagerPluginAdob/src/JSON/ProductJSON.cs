/*
 * Holds the deserialized form of one Adobe product entry, with property names matching the JSON
 * keys. Each product becomes one license feature.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.JSON
{
    public class ProductJSON
    {
        /// <summary>
        /// One quantity record for a product. Its quantity is a string, and the converter parses it
        /// as an int and sums it across the list. endDate and tags are left untyped as object.
        /// </summary>
        public class LicenseQuantity
        {
            public string quantity { get; set; }
            public object endDate { get; set; }
            public string status { get; set; }
            public object tags { get; set; }
        }

        public class OfferQuantity
        {
            public string quantity { get; set; }
            public string language { get; set; }
        }

        /// <summary>
        /// Users are matched to the product by this id, and the contract is found through
        /// contractId.
        /// </summary>
        public string id { get; set; }
        public string offerId { get; set; }
        public string code { get; set; }
        public string contractId { get; set; }
        public string shortName { get; set; }
        public string longName { get; set; }
        public string shortDescription { get; set; }
        public string longDescription { get; set; }
        public string family { get; set; }
        public string pricePoint { get; set; }
        public string productArrangementCode { get; set; }
        /// <summary>
        /// Becomes the feature's licenses-in-use count as is.
        /// </summary>
        public int assignedQuantity { get; set; }
        public int delegatedQuantity { get; set; }
        public int provisionedQuantity { get; set; }
        public bool administerable { get; set; }
        public bool licenseConfigurable { get; set; }
        public bool supportsFeatureRestrictedLicensing { get; set; }
        public string buyingProgram { get; set; }
        public string cloud { get; set; }
        public string customerSegment { get; set; }
        public string salesChannel { get; set; }
        /// <summary>
        /// Source of the feature's total quantity; null entries in it are skipped during summing.
        /// </summary>
        public List<LicenseQuantity> licenseQuantities { get; set; }
        public List<string> customerUI { get; set; }
        public string licenseType { get; set; }
        public List<OfferQuantity> offerQuantities { get; set; }
        public string organizationId { get; set; }
    }
}
