/*
 * Holds the deserialized form of one user in the per-product user listing, returned by
 * LicenseService.GetUsersForProduct. Property names match the JSON keys.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.JSON
{
    public class ProductUsersJSON
    {
        /// <summary>
        /// A license group the user holds within that product, given by id and name.
        /// </summary>
        public class LicenseGroup
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        public string id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string type { get; set; }
        public string email { get; set; }
        public string userName { get; set; }
        public bool editable { get; set; }
        public List<LicenseGroup> licenseGroups { get; set; }
        public string paymentStatus { get; set; }
        public int licenseEndDate { get; set; }
        public string storageReclamationAction { get; set; }
    }
}
