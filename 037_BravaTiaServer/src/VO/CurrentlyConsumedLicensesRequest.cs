using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// WCF request filter. Collections left empty or null match everything.
    /// </summary>
    [DataContract()]
    public class CurrentlyConsumedLicensesRequest : BaseRequest
    {
        /// <summary>
        /// if user send ALL ,it actually means null
        /// </summary>
        [DataMember()]
        public string ServerName { get; set; }

        /// <summary>
        /// if user send ALL ,it actually means null
        /// </summary>
        [DataMember()]
        public string VendorName { get; set; }

        /// <summary>
        /// feature name, if not value is sent this will match all features
        /// </summary>
        [DataMember()]
        public List<FeatureVendorServer> Features { get; set; }

        /// <summary>
        /// product name, if not value is sent this will match all products
        /// </summary>
        [DataMember()]
        public List<FeatureVendorServer> Products { get; set; }

        /// <summary>
        /// user IDs, if not value is sent this will match all users
        /// </summary>
        [DataMember()]
        public List<Int32> UserIDs { get; set; }

        /// <summary>
        /// group IDs, if not value is sent this will match all groups
        /// </summary>
        [DataMember()]
        public List<Int32> GroupIDS { get; set; }

        /// <summary>
        /// The license types to match.
        /// </summary>
        [DataMember()]
        public List<LicenseTypes> LicenseTypes { get; set; }

        /// <summary>
        /// Used key
        /// </summary>
        [DataMember()]
        public List<string> AdditionalKey { get; set; }

        /// <summary>
        /// The workstations to match.
        /// </summary>
        [DataMember()]
        public List<string> Workstations { get; set; }

    }
}
