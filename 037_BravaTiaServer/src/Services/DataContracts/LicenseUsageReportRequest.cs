/*
 * Parameters for a license usage report: the features, time span, resolution, chart splitting,
 * filters by user, group, project and workstation, and several flags.
 */
using BravaTia.Server.VO;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
    public class LicenseUsageReportRequest: BaseRequest
    {
        public List<FeatureVendorServer> Features { get; set; }

        /// <summary>
        /// The DateTime UTC bounds are kept out of serialization by IgnoreDataMember, so only the
        /// SlimDateTime StartTime and EndTime travel. Code must fill the UTC values on the
        /// receiving side.
        /// </summary>
        [IgnoreDataMember]
        public DateTime StartTimeUTC { get; set; }
        
        [IgnoreDataMember]
        public DateTime EndTimeUTC { get; set; }
        
        public SlimDateTime StartTime { get; set; }
        
        public SlimDateTime EndTime { get; set; }

        /// <summary>
        /// Resolution is a free string, and this class does not check its value.
        /// </summary>
        public string Resolution { get; set; }
        
        public bool SeparateCharts { get; set; }
        
        public bool SeparateChartsForGroups { get; set; }
        
        public bool IgnoreWeekends { get; set; }
        
        public bool ConsiderOnlyWorkingHours { get; set; }
        
        public List<int> UserIDs { get; set; }
        
        public List<int> GroupIDs { get; set; }
        
        public List<int> ProjectIDs { get; set; }

        public bool IncludeCurrentUsage { get; set; }
        public List<string> Workstations { get; set; }
        public List<string> ExcludedWorkstations { get; set; }
        public bool ExcludeUnconsumedReservations { get; set; }
    }
}
