/*
 * Describes a licensed feature as known from the server's feature information. Its procurements
 * carry the quantity and the expiry date that the analyzer treats as UTC and matches against usage
 * lines to find the date culture.
 */
using System;
using System.Collections.Generic;
using SeltaNo.Shared;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DslsFeature
    {

        /// <summary>
        /// A new instance starts with one procurement whose dates are DateTime.MinValue and whose
        /// quantity is 0, so Procurements is never null unless it is replaced.
        /// </summary>
        public DslsFeature()
        {
            FeatureName = "";
            Vendor = "";
            Total = 0;
            inuse = 0;
            VersionIsFixed = false;
            Procurements = new List<DslsFeatureProcurements> { new DslsFeatureProcurements
            {

            }};
        }

        public string FeatureName { get; set; }
        public bool VersionIsFixed { get; set; }
        public String Vendor { get; set; }
        public int Total { get; set; }
        public int inuse { get; set; }

        private string _version;
        public String Version
        {
            get
            {
                return _version;
            }
            set
            {
                // Values longer than 100 characters are cut to their first 100; null passes
                // through unchanged.
                _version = value != null && value.Length > 100 ? value.Substring(0, 100) : value;
            }
        }
        public String license_type { get; set; }
        public String license_model { get; set; }
        public String max_usage_period { get; set; }
        public string CustomerCountry { get; set; }

        public String CustomerID { get; set; }

        public string Status { get; set; }

        public List<DslsFeatureProcurements> Procurements { get; set; }
    }

    public class DslsFeatureProcurements
    {
        public DateTime StartDate { get; set; }

        public int Quantity { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}
