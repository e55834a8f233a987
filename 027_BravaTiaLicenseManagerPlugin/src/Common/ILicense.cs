/*
 * Contract for one license entry. It holds the feature identity, vendor, policy and type, dates
 * and counts, package and superseding data, host IDs, signing and info strings, and a
 * ProcurementStatus.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicense
    {
         string FeatureName { get; set; }
         string Vendor { get; set; }
         string Version { get; set; }
         FLEXlmLicensePolicy Policy { get; set; }
         LicenseTypes LicenseType { get; set; }
         /// <summary>
         /// Expiration, issuing and start dates are nullable, so null stands for a date that is not
         /// set.
         /// </summary>
         DateTime? ExpirationDate { get; set; }
         int Quantity { get; set; }
         DateTime? IssuingDate { get; set; }
         DateTime? StartDate { get; set; }
         bool IsPackage { get; set; }
         bool Supersedes { get; set; }
         /// <summary>
         /// The entries this license supersedes, kept next to the Supersedes flag.
         /// </summary>
         string[] SupersedingList { get; set; }
         string HostIDs { get; set; }
         IList<ILicensePackageComponent> PackageComponents { get; set; }
         string AssetInfo { get; set; }
         string VendorString { get; set; }
         string VendorInfo { get; set; }
         string Notice { get; set; }
         string Signature { get; set; }
         string Sign2 { get; set; }
         string Issuer { get; set; }
         string SN { get; set; }
         int Borrow { get; set; }
         int Overdraft { get; set; }
         string DistInfo { get; set; }
         string UserInfo { get; set; }
         /// <summary>
         /// Both dup groups are nullable, so null means no group is set.
         /// </summary>
         FLEXlmDupGroup? DupGroup { get; set; }
         FLEXlmDupGroup? SuiteDupGroup { get; set; }
         int? SortOrder { get; set; }
         int? BaseQuantity { get; set; }
         /// <summary>
         /// Token data is kept apart from Quantity. NumOfTokens is nullable, so it can be absent.
         /// </summary>
         bool IsTokenBased { get; set; }
         int? NumOfTokens { get; set; }
         ProcurementStatus Status { get; set; }
    }
}
