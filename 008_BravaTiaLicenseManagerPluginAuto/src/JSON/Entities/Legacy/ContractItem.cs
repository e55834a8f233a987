/*
 * Describes a named contract item with its assets. ListOfContractItem wraps the item array so that
 * LegacyContract can reach it one level down.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy
{
    public class ContractItem
    {
        public string name { get; set; }

        public Asset.ListOfAsset listOfAsset { get; set; }

        public class ListOfContractItem
        {
            public List<ContractItem> contractItem { get; set; }
        }
    }
}
