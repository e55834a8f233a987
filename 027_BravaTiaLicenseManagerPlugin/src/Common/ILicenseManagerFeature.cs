/*
 * Contract for one feature as a license manager reports it: name, vendor and version, quantity and
 * usage, active and reserved licenses, expiration dates, error data, kind and parent package. It
 * can merge another feature into itself and give a key string.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicenseManagerFeature
    {
        IList<ILicenseInUse> ActiveLicenses { get; set; }
        IList<IReservedLicense> CurrentlyReservedLicenses { get; set; }
        string AdditionalKey { get; set; }
        string ErrorMessage { get; set; }
        IList<IExpirationDate> ExpirationDates { get; set; }
        LicenseTypes LicenseType { get; set; }
        string Name { get; set; }
        /// <summary>
        /// NumberOfLicensesInUse and Quantity are separate counts, and nothing here ties one to the
        /// other.
        /// </summary>
        int NumberOfLicensesInUse { get; set; }
        int Quantity { get; set; }
        string Vendor { get; set; }
        string VendorString { get; set; }
        string Version { get; set; }
        FLEXlmDupGroup? DupGroup { get; set; }
        FeatureErrorType ErrorType { get; set; }
        void HandleUnsupportedError(DateTime reportDate);
        FeatureKind FeatureKind { get; set; }
        /// <summary>
        /// The parent is itself a feature, so package links stay within this interface.
        /// </summary>
        ILicenseManagerFeature ParentPackage { get; set; }
        string ProductName { get; set; }
        bool RequiresActiveAgent { get; set; }
        void Merge(ILicenseManagerFeature other);
        string GetKeyString();
    }
}
