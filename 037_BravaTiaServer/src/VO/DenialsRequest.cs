using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Filters of a denials list. StartTimeUTC and EndTimeUTC are not serialized: SOAP clients
    /// send StartTime and EndTime in their own time zone, the XML parser fills the UTC bounds
    /// directly. A null bound or list means no filter on it.
    /// </summary>
    [DataContract]
    public class DenialsRequest : BaseRequest
    {
        [IgnoreDataMember]
        public virtual DateTime? StartTimeUTC { get; set; }

        [DataMember]
        public virtual SlimDateTime StartTime { get; set; }

        [IgnoreDataMember]
        public virtual DateTime? EndTimeUTC { get; set; }

        [DataMember]
        public virtual SlimDateTime EndTime { get; set; }

        [DataMember]
        public virtual string ServerName { get; set; }

        [DataMember]
        public virtual string Vendor { get; set; }

        [DataMember]
        public virtual List<string> UserNames { get; set; }

        [DataMember]
        public virtual List<string> Workstations { get; set; }

        [DataMember]
        public virtual List<FeatureVendorServer> Features { get; set; }

        [DataMember]
        public virtual List<int> GroupIDS { get; set; }

        [DataMember]
        public virtual bool GetTrueDenialsOnly { get; set; }

        [DataMember]
        public string SearchByError { get; set; }

        [DataMember]
        public List<DenialCategory> DenialCategories { get; set; }

        [DataMember]
        public List<LicenseTypes> LicenseTypes { get; set; }

        [DataMember]
        public List<string> AdditionalKey { get; set; }
    }
}
