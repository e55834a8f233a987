/*
 * Holds the deserialized form of one organization user from the users listing. The analyzer
 * assigns a user to a product when an id in products equals the product's id.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.JSON
{
    public class UserJSON
    {
        /// <summary>
        /// Only the id is mapped, and it is compared with ProductJSON.id.
        /// </summary>
        public class Product
        {
            public string id { get; set; }
        }

        public string id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string type { get; set; }
        public string email { get; set; }
        public string userName { get; set; }
        public string countryCode { get; set; }
        public bool editable { get; set; }
        public List<Product> products { get; set; }
        public string storageReclamationAction { get; set; }
    }
}
