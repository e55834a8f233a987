/*
 * Describes one asset in the legacy contract data: its identifiers, seat count, status,
 * subscription dates and product details. Most product attributes are SimpleValueObject wrappers
 * that hold one string value, while productLine carries both a code and a value. The dates are
 * kept as strings, so nothing is parsed here. ContractItem reaches its assets through the nested
 * ListOfAsset wrapper.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy
{
    public class Asset
    {
        public string assetNumber { get; set; }

        public string serialNumber { get; set; }

        public AssetProduct assetProduct { get; set; }

        /// <summary>
        /// Unlike the dates, seats is a number, and it defaults to 0 when it is not set.
        /// </summary>
        public int seats { get; set; }

        public string status { get; set; }

        public string subscriptionActualEndDate { get; set; }

        public string subscriptionEndDate { get; set; }

        public string subscriptionStartDate { get; set; }

        public string applicationType { get; set; }

        public string parentEntitlementNumber { get; set; }

        public class AssetProduct
        {
            public string sku { get; set; }

            public SimpleValueObject deployment { get; set; }

            public SimpleValueObject language { get; set; }

            public ProductLine productLine { get; set; }

            public SimpleValueObject productUsage { get; set; }

            public string productKey { get; set; }

            public SimpleValueObject release { get; set; }

            public SimpleValueObject behavior { get; set; }

            public SimpleValueObject licensingModel { get; set; }

            public class ProductLine
            {
                public string code { get; set; }

                public string value { get; set; }
            }
        }

        /// <summary>
        /// Adds the nesting level between ContractItem.listOfAsset and the actual array of assets.
        /// </summary>
        public class ListOfAsset
        {
            public List<Asset> asset { get; set; }
        }
    }
}
