/*
 * Maps a product name to a feature, vendor and original feature, with the license type held as an
 * enum.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class ProductFeature
    {
        public ProductFeature()
        {
        }

        public ProductFeature(string product, string feature, string vendor, string origFeat, string licenseType)
        {
            Product = product;
            Feature = feature;
            Vendor = vendor;
            OrigFeature = origFeat;
            LicenseTypes type;
            // Enum.TryParse is case-sensitive and also accepts numeric text. Null or unrecognized
            // text gives default(LicenseTypes).
            LicenseType = Enum.TryParse(licenseType, out type) ? type : default(LicenseTypes);
        }

        public virtual int? ID { get; set; }
        public virtual string Product { get; set; }
        public virtual string Feature { get; set; }
        public virtual string Vendor { get; set; }
        public virtual string OrigFeature { get; set; }
        public virtual LicenseTypes LicenseType { get; set; }
    }
}
