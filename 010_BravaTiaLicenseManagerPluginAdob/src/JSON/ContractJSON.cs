/*
 * Holds the deserialized form of one Adobe organization contract, with property names matching the
 * JSON keys. AdobeCloudConverter reads only id, orgName, status, the owner's names and email, and
 * two renewal dates. Contracts reach the converter by matching a product's contractId against this
 * id.
 */
namespace BravaTia.LicenseManager.Plugin.AdobeCloud.JSON
{
    public class ContractJSON
    {
        /// <summary>
        /// Contract owner details. Only the names and email are used, inside the vendor info text.
        /// </summary>
        public class OwnerInfo
        {
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string email { get; set; }
            public string countryCode { get; set; }
            public string userType { get; set; }
            public string userId { get; set; }
        }

        /// <summary>
        /// Dates are kept as strings. AdobeCloudConverter parses anniversaryDate into the expiry,
        /// minus one second, and previousAnniversaryDate into the issue date.
        /// </summary>
        public class RenewalInfo
        {
            public bool inRenewalWindow { get; set; }
            public string anniversaryDate { get; set; }
            public string renewalWindowStartDate { get; set; }
            public string renewalWindowEndDate { get; set; }
            public string previousAnniversaryDate { get; set; }
            public string nextAnniversaryDate { get; set; }
            public int offsetFromAnniversaryDate { get; set; }
            public string offsetFromAnniversaryDateUnit { get; set; }
            public int contractTermLength { get; set; }
            public string contractTermLengthUnit { get; set; }
        }

        public class BillingInfo
        {
            public string billingFrequency { get; set; }
            public int offsetFromNextBillingDate { get; set; }
            public string paymentCategory { get; set; }
        }

        public string id { get; set; }
        public string orgName { get; set; }
        public string contractType { get; set; }
        public string status { get; set; }
        public string preferredLanguage { get; set; }
        public bool canCreatePA { get; set; }
        public bool canDelegate { get; set; }
        public string complianceStatus { get; set; }
        public bool isDrContract { get; set; }
        public OwnerInfo ownerInfo { get; set; }
        public RenewalInfo renewalInfo { get; set; }
        public BillingInfo billingInfo { get; set; }
    }
}
