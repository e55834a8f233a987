/*
 * Selects licenses for a details query by server, vendor, feature and product triples, license
 * types, additional keys, IDs to exclude and an obsolete flag. It extends BaseRequest and is a
 * data contract, so every property marked DataMember here is serialized.
 */
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// This is the request to retrieve license details
    /// </summary>
    [DataContract]
    public class LicenseInfoRequest : BaseRequest
    {
        [DataMember]
        public string ServerName {                        get; set; }
        [DataMember]
        public string VendorName {                        get; set; }
        [DataMember]
        public List<FeatureVendorServer> Features       { get; set; }
        [DataMember]
        public List<FeatureVendorServer> Products       { get; set; }
        [DataMember]
        public bool IncludeObsolete                       { get; set; }
        [DataMember]
        public List<LicenseTypes> LicenseTypes           { get; set; }
        [DataMember]
        public List<int> ExcludeLicenseIds               { get; set; }
        [DataMember]
        public List<string> AdditionalKey                { get; set; }
    }
}
