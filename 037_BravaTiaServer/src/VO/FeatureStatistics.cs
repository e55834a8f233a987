using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One license (feature) with its server and its current usage, as projected by
    /// LicenseRepository.GetFeaturesStatistics and kept in the FeaturesStatisticsCache.
    /// LicenseType holds the LicenseTypes name; the char flags keep the database values
    /// (ShowInStatistics 'T', LicenseServerEnabled '1' enabled, '2' removed).
    /// </summary>
    public class FeatureStatistics
    {
        public int LicenseId { get; set; }
        public string FeatureName { get; set; }
        public string Vendor { get; set; }
        public string VendorString { get; set; }
        public string Version { get; set; }
        public string AdditionalKey { get; set; }
        public string LicenseType { get; set; }
        public string HostIds { get; set; }
        public int? PackageID { get; set; }
        public string ProductName { get; set; }

        /// <summary>
        /// -99 stands for an unlimited quantity.
        /// </summary>
        public int TotalNumOfLicenses { get; set; }
        public int? NamedQuantity { get; set; }
        public int NumOfTokens { get; set; }
        public int NumOfLicensesInUse { get; set; }
        public int NumOfBorrowedLicenses { get; set; }

        public DateTime? DateToUTC { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? SortOrder { get; set; }
        public bool IsJALDERENLicensed { get; set; }
        public FLEXlmDupGroup? DupGroup { get; set; }
        public CheckoutPolicySource? CheckoutPolicySource { get; set; }
        public char ShowInStatistics { get; set; }

        public int LicenseServerId { get; set; }
        public string LicenseServerType { get; set; }
        public string Server { get; set; }
        public char LicenseServerEnabled { get; set; }
        public bool IsLicenseServerTokenEnabled { get; set; }

        public int AvailableLicenses => this.TotalNumOfLicenses - this.NumOfLicensesInUse;

        /// <summary>
        /// Fraction of the licenses in use (0.85 for 85%); 0 for an unlimited or empty quantity.
        /// </summary>
        public double UsagePercent => this.TotalNumOfLicenses <= 0 ? 0 : (double)this.NumOfLicensesInUse / this.TotalNumOfLicenses;

        /// <summary>
        /// A license is current while it has no end date and its server is enabled.
        /// </summary>
        public bool IsObsolete => !(this.DateToUTC == null && this.LicenseServerEnabled == '1');

        public CheckoutPolicy? CheckoutPolicy => this.DupGroup?.ToCheckoutPolicy();

        /// <summary>
        /// Same rule as LicenseRepository.UpdateCheckoutPolicy: stand-alone licenses and policies
        /// set by the vendor, or by the customer with a dup group, cannot be changed.
        /// </summary>
        public bool AllowCheckoutPolicyEditing()
        {
            if (Enum.TryParse(this.LicenseType, true, out LicenseTypes licenseType) && licenseType == LicenseTypes.StandAlone)
            {
                return false;
            }

            return this.CheckoutPolicySource == null
                || ((this.CheckoutPolicySource != global::BravaTia.Shared.Public.Enums.CheckoutPolicySource.Customer || this.DupGroup == null)
                    && this.CheckoutPolicySource != global::BravaTia.Shared.Public.Enums.CheckoutPolicySource.Vendor);
        }

        public override string ToString()
        {
            return $"[LicenseId: {this.LicenseId}, Server: {this.Server}, Feature: {this.FeatureName}, Version: {this.Version}, Vendor: {this.Vendor}, License Type: {this.LicenseType}, Total: {this.TotalNumOfLicenses}, In use: {this.NumOfLicensesInUse}, Borrowed: {this.NumOfBorrowedLicenses}]";
        }
    }
}
