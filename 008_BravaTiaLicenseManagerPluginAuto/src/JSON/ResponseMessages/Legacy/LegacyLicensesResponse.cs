/*
 * The top-level reply shape for the legacy entitlement search. It holds only search metadata, a
 * completeness flag and untyped aggregations, and it declares no property for the entries
 * themselves.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages.Legacy
{
    public class LegacyLicensesResponse
    {
        public SearchMetadata searchMetadata { get; set; }
        public bool isDataComplete { get; set; }
        public object aggregations { get; set; }

        public class SearchMetadata
        {
            public int totalDocCount { get; set; }
            public int noOfDocReturned { get; set; }
            /// <summary>
            /// start and rows describe the page window that was requested. noOfDocReturned counts
            /// what came back, against totalDocCount.
            /// </summary>
            public int start { get; set; }
            public int rows { get; set; }
            public List<object> sort { get; set; }
            public List<object> filters { get; set; }
        }
    }
}
