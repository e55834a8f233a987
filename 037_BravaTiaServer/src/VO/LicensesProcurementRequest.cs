/*
 * Filters the license procurement listing by server, vendor, features, license types, an expiry
 * cut-off and an obsolete flag. It extends BaseRequest.
 */
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// This is the request to retrieve LicensesProcurement page
    /// </summary>
    public class LicensesProcurementRequest : BaseRequest
    {
        #pragma warning disable 169
        public string AssetInfo;
        #pragma warning restore 169

        public bool                        IncludeObsolete { get; set; }

        public string                      ServerName      { get; set; }
        public string                      VendorName      { get; set; }
               
        public List<FeatureVendorServer>   Features        { get; set; }
        public SlimDateTime                ExpiresBefore   { get; set; }
        public List<LicenseTypes>          LicenseTypes    { get; set; }
        /// <summary>
        /// The expiry cut-off as a UTC DateTime, kept out of data contract serialization.
        /// ExpiresBefore holds the SlimDateTime form, and nothing here links the two.
        /// </summary>
        [IgnoreDataMember]
        public DateTime?                   ExpiresBeforeUTC { get; set; }
        
    }
}
