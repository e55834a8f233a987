/*
 * Carries contracts, products and users together, so that they are serialized as one JSON document
 * and read back as one.
 */
using BravaTia.LicenseManager.Plugin.AdobeCloud.JSON;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.Models
{
    public class MergedOutputData
    {
        public List<BravaTia.LicenseManager.Plugin.AdobeCloud.JSON.ContractJSON> Contracts { get; set; }
        public List<BravaTia.LicenseManager.Plugin.AdobeCloud.JSON.ProductJSON> Products { get; set; }
        public List<BravaTia.LicenseManager.Plugin.AdobeCloud.JSON.UserJSON> Users { get; set; }
    }
}
