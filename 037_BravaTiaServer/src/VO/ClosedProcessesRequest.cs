/*
 * Filters closed processes by an optional UTC range, users, workstations and families, with paging
 * and the two flags IsTokenFlex and IsChart.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class ClosedProcessesRequest
    {
        public PagingData Paging { get; set; }
        public DateTime? StartTimeUTC { get; set; }
        public DateTime? EndTimeUTC { get; set; }
        public List<string> UserNames { get; set; }
        public List<string> Workstations { get; set; }
        public List<string> Families { get; set; }
        public bool IsTokenFlex { get; set; }
        public bool IsChart { get; set; }

    }
}
