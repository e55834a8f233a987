using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The LICENSE_NOT_IN_USE report filter: licenses with no usage in [StartTimeUTC, EndTimeUTC];
    /// null or empty filters do not restrict.
    /// </summary>
    public class LicenseNotInUseRequest
    {
        public string ServerName { get; set; }
        public string Vendor { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public PagingData Paging { get; set; }
        public List<LicenseTypes> LicenseTypes { get; set; }
        public List<string> AdditionalKey { get; set; }
    }
}
