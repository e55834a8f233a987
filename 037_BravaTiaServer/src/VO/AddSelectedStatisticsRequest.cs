/*
 * Data-contract request carrying a user ID and a feature list; ID lacks DataMember, so contract
 * serialization skips it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    [DataContract]
    public class AddSelectedStatisticsRequest
    {
        [DataMember]
        public IList<FeatureVendorServer> Features { get; set; }

        [DataMember]
        public int UserID { get; set; }
      

        public int ID { get; set; }
    }
}
