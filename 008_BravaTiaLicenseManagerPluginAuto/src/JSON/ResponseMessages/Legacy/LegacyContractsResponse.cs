/*
 * The top-level reply of the legacy contracts request. The contracts sit at
 * listOfContract.value.contract, and GetLegacyContactRefNo walks that chain with null-conditional
 * steps. listOfContractRole and listOfAsset stay untyped.
 */
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages.Legacy
{
    public class LegacyContractsResponse
    {
        public string status { get; set; }

        public Contact contact { get; set; }

        public ListOfContract listOfContract { get; set; }

        public class ListOfContract
        {
            public LegacyContract.ContractsList value { get; set; }
        }

        public class Contact
        {
            public SimpleValueObject contactCSN { get; set; }
        }

        public object listOfContractRole { get; set; }

        public object listOfAsset { get; set; }
    }
}
