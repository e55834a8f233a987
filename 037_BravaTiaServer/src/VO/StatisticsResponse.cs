/*
 * One statistics row: UTC start time, feature name and version, and LicLevel.
 */
using System;

namespace BravaTia.Server.VO
{
    public class StatisticsResponse
    {
        public DateTime StartTimeUTC { get; set; }
        public string FeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public int LicLevel { get; set; }        
    }
}
