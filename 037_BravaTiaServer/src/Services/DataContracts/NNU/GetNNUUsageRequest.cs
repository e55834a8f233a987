using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// Asks for the use of node-locked licenses in a period (GetNNUUsage) or for the licenses not
    /// used in it (GetNNUNotUsed), narrowed by licence server IDs, vendors and asset infos (no
    /// narrowing when empty). Only the SlimDateTime bounds travel; the UTC bounds are filled on
    /// the server.
    /// </summary>
    [DataContract]
    public class GetNNUUsageRequest : BaseRequest
    {
        [DataMember]
        public SlimDateTime StartTime { get; set; }

        [DataMember]
        public SlimDateTime EndTime { get; set; }

        [IgnoreDataMember]
        public DateTime StartTimeUTC { get; set; }

        [IgnoreDataMember]
        public DateTime EndTimeUTC { get; set; }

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
