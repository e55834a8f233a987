using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// Asks for the allocation of node-locked licenses, narrowed by licence server IDs, vendors
    /// and asset infos (no narrowing when empty). A chart asks for the top rows with free seats.
    /// </summary>
    [DataContract]
    public class GetNNUAllocationRequest : BaseRequest
    {
        [DataMember]
        public IList<int> Servers { get; set; }

        [DataMember]
        public IList<string> Vendors { get; set; }

        [DataMember]
        public IList<string> AssetInfos { get; set; }

        [DataMember]
        public bool IsChart { get; set; }
    }
}
