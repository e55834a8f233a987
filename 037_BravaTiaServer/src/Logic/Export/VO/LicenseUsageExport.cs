/*
 * Holds the flat rows for license-usage exports: aggregate figures per time and change-point
 * levels per date, each tied to a FeatureUserGroup.
 */
using BravaTia.Server.VO;
using System;

namespace BravaTia.Server.Logic.Export.VO
{
    class LicenseUsageAggregateExport
    {
        public int Max { get; set; }
        public int Min { get; set; }
        public double Avg { get; set; }
        public int Total { get; set; }
        public FeatureUserGroup FeatureUserGroup { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// This field is not among the columns that LicenseUsageAggregateMap writes.
        /// </summary>
        public string AddtionalKey { get; set; }
    }

    class LicenseUsageChangePointsExport
    {
        public FeatureUserGroup FeatureUserGroup { get; set; }
        public DateTime Date { get; set; }
        public int Level { get; set; }
        public int Total { get; set; }
    }
}
