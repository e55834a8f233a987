/*
 * Describes one legacy contract, which is reached from LegacyContractsResponse through
 * listOfContract.value.contract. LegacyLicenseService.GetLegacyContactRefNo reads
 * endUserContactRef.guid.value from the first contract to build the legacy users request. Contract
 * items, and through them the assets, hang off listOfContractItem.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy
{
    public class LegacyContract
    {
        public SimpleValueObject contractNumber { get; set; }

        /// <summary>
        /// The three contract dates are typed object, so their runtime type depends on what the
        /// reply held, and a caller must check it before using them.
        /// </summary>
        public object contractActualEndDate { get; set; }

        public object contractEndDate { get; set; }

        public object contractStartDate { get; set; }

        public string contractStatus { get; set; }

        public string contractSubType { get; set; }

        public string contractTerm { get; set; }

        public string contractType { get; set; }

        public string contractOrderType { get; set; }

        public string contractUsageType { get; set; }

        public EndUserContactRef endUserContactRef { get; set; }

        public string contractTermUOM { get; set; }

        public BillingBehavior billingBehavior { get; set; }

        public ContractItem.ListOfContractItem listOfContractItem { get; set; }

        public class EndUserContactRef
        {
            public string contactCSN { get; set; }

            public SimpleValueObject guid { get; set; }
        }

        public class BillingBehavior
        {
            public string code { get; set; }

            public string value { get; set; }
        }

        public class ContractsList
        {
            public List<LegacyContract> contract { get; set; }
        }
    }
}
