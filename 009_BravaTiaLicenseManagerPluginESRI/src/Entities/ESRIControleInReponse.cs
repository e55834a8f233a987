/*
 * Data contracts for the JSON replies of the ArcGIS Online portal, bound through DataMember names
 * so property names can differ from the JSON keys. ESRILicensesUsages reads the LicensesUsages
 * wrapper that the commander builds around the user entitlement pages. The other types describe
 * the terminate reply and a purchase's provision with its organisation entitlements.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.LicenseManager.Plugin.ESRI.Entities
{
    #region Licenses Usage Response

    [DataContract]
    public class ESRILicensesUsages
    {
        [DataMember(Name = "LicensesUsages")]
        public IList<ESRIUsageResponse> LicensesUsages { get; set; }
    }

    #endregion Licenses Usage Response

    [DataContract]
    public class ESRIRemoveLicenseResponse
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    [DataContract]
    public class OrgEntitlements
    {
        [DataMember(Name = "maxUsers")]
        public int MaxUsers { get; set; }

        [DataMember(Name = "entitlementsModified")]
        public long EntitlementsModified { get; set; }

        /// <summary>
        /// Maps each entitlement name to a count dictionary; ESRIConverter reads its "num" entry as
        /// the feature quantity.
        /// </summary>
        [DataMember(Name = "entitlements")]
        public Dictionary<string, Dictionary<string, int>> Entitlements { get; set; }
    }

    [DataContract]
    public class Provision
    {
        /// <summary>
        /// The item id becomes the feature's additional key and serial number, and ESRIAnalyzer
        /// matches usages and sessions against it.
        /// </summary>
        [DataMember(Name = "itemId")]
        public string ItemId { get; set; }

        [DataMember(Name = "provisionedItemId")]
        public string ProvisionedItemId { get; set; }

        [DataMember(Name = "accountId")]
        public string AccountId { get; set; }

        [DataMember(Name = "purchaserOrgId")]
        public string PurchaserOrgId { get; set; }

        [DataMember(Name = "purchaserUsername")]
        public string PurchaserUsername { get; set; }

        [DataMember(Name = "purchaserFullName")]
        public object PurchaserFullName { get; set; }

        [DataMember(Name = "purchaserEmail")]
        public object PurchaserEmail { get; set; }

        [DataMember(Name = "purchaserPhone")]
        public object PurchaserPhone { get; set; }

        /// <summary>
        /// Start and end dates are millisecond epoch values; ESRIConverter.ParseDate turns them
        /// into the issue and expiration dates.
        /// </summary>
        [DataMember(Name = "startDate")]
        public long StartDate { get; set; }

        [DataMember(Name = "endDate")]
        public long EndDate { get; set; }

        [DataMember(Name = "purchased")]
        public bool Purchased { get; set; }

        [DataMember(Name = "trial")]
        public bool Trial { get; set; }

        [DataMember(Name = "interested")]
        public bool Interested { get; set; }

        [DataMember(Name = "created")]
        public long Created { get; set; }

        [DataMember(Name = "modified")]
        public long Modified { get; set; }

        [DataMember(Name = "orgEntitlements")]
        public OrgEntitlements OrgEntitlements { get; set; }
    }
}
