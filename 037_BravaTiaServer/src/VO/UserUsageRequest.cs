/*
 * Defines the data contract for a license-activity query. It filters by time, server, vendor,
 * users, features, products, projects, groups, workstations and license types, and carries a
 * grouping key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.VO;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The contract name LicensesActivityRequest, not the class name, is what appears in serialized
    /// data.
    /// </summary>
    [DataContract(Name = "LicensesActivityRequest")]
    public class UserUsageRequest : BaseRequest
    {
        [DataMember(Order = 0)]
        public bool IncludeCurrentUsage { get; set; }

        /// <summary>
        /// StartTimeUTC, EndTimeUTC and ConsiderWorkHours are excluded from serialization, so after
        /// deserialization they hold defaults. Only the SlimDateTime StartTime and EndTime are
        /// serialized.
        /// </summary>
        [IgnoreDataMember]
        public System.DateTime StartTimeUTC { get; set; }

        [IgnoreDataMember]
        public System.DateTime EndTimeUTC { get; set; }

        [DataMember(Order = 1)]
        public SlimDateTime StartTime { get; set; }

        [DataMember(Order = 2)]
        public SlimDateTime EndTime { get; set; }

        [DataMember(Order = 3)]
        public string ServerName { get; set; }

        [DataMember(Order = 4)]
        public string Vendor { get; set; }

        /// <summary>
        /// Order numbers do not follow declaration order. Members are written by ascending Order,
        /// so Features (5) and Products (6) come before UserIDs (7).
        /// </summary>
        [DataMember(Order = 7)]
        public List<int> UserIDs { get; set; }

        [DataMember(Order = 5)]
        public List<FeatureVendorServer> Features { get; set; }

        [DataMember(Order = 8)]
        public List<int> ProjectIDs { get; set; }

        [DataMember(Order = 9)]
        public List<int> GroupIDs { get; set; }

        [DataMember(Order = 10)]
        public bool ConsiderNestedGroups { get; set; }

        [DataMember(Order = 6)]
        public List<FeatureVendorServer> Products { get; set; }

        [IgnoreDataMember]
        public bool ConsiderWorkHours { get; set; }

        [DataMember(Order = 11)]
        public List<string> Workstations { get; set; }

        [DataMember(Order = 12)]
        public List<LicenseTypes> LicenseTypes { get; set; }

        [DataMember(Order = 13)]
        public List<string> AdditionalKey { get; set; }

        [DataMember(Order = 14)]
        public string GroupBy { get; set; }

        [DataMember(Order = 15)]
        public List<string> ExcludedWorkstations { get; set; }
    }
}
