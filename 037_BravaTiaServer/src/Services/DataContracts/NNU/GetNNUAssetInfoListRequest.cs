using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// Asks for the asset infos (additional keys) of node-locked licenses, narrowed by vendors and
    /// licence server IDs (no narrowing when empty).
    /// </summary>
    [DataContract]
    public class GetNNUAssetInfoListRequest : BaseRequest
    {
        [DataMember]
        public IList<string> Vendors { get; set; }

        [DataMember]
        public IList<int> LicenseServers { get; set; }
    }
}
