/*
 * Shared model types for parsed licence data: a FeatureKind enum, an audit-log record, and the
 * expiration and feature contracts that analyzers fill from licence files. IFeature is cloneable,
 * and ValidateLicenseProcurements relies on that to revalidate copies. Its Procurements property
 * has only a getter, so procurements are changed through the returned list, not by replacing it.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    /// <summary>
    /// Regular, Simple and Floating (plain feature) and PackageComponent are other plug-ins' names.
    /// </summary>
    public enum FeatureKind
    {
        /// <summary>
        /// Several names share one value. Regular, Simple, Floating and Feature are all 0, and
        /// PackageComponent and PackageComponenet both equal Component, which is 2. Parsing any
        /// alias gives the same value, but ToString may print any of the names for that value.
        /// </summary>
        Regular = Feature,
        Simple = Feature,
        Floating = Feature,
        Feature = 0,
        Package,
        Component,
        PackageComponent = Component,
        PackageComponenet = Component
    }
    public interface IAuditLogAction
    {
        DateTime ActionDateUTC { get; set; }
        DateTime ExpirationDateUTC { get; set; }
        string AuditActionType { get; set; }
        string ActingUserName { get; set; }
        string Workstation { get; set; }
        string FeatureName { get; set; }
        string FeatureVersion { get; set; }
        string Vendor { get; set; }
    }

    public interface IExpirationDate
    {
        DateTime? ExpirationDate { get; set; }
        DateTime? IssuingDate { get; set; }
        int Quantity { get; set; }
        string SN { get; set; }
        string VendorInfo { get; set; }
    }

    public interface IFeature: ICloneable
    {
        string FeatureName { get; set; }
        string Vendor { get; set; }
        string Version { get; set; }
        int Quantity { get; set; }
        LicenseTypes LicenseType { get; set; }

        string HostIDs { get; set; }
        
        IFeature ParentPackageFeature { get; set; }

        FeatureKind FeatureKind { get; set; }

        string VendorString { get; set; }
        FLEXlmDupGroup? DupGroup { get; set; }

        FLEXlmDupGroup? SuiteDupGroup { get; set; }

        int? SortOrder { get; set; }

        int? BaseQuantity { get; set; }

        bool IsTokenBased { get; set; }

        int? NumOfTokens { get; set; }
        string AdditionalKey { get; set; }

        /// <summary>
        /// The analyzer rewrites each entry's ExpirationDate and Status in place during UTC
        /// conversion and expiry marking.
        /// </summary>
        IList<IProcurement> Procurements { get; }

        LicenseCreationSource CreationSource { get; set; }
        /// <summary>
        /// Product name
        /// </summary>
        string ProductName { get; set; }
        bool RequiresActiveAgent { get; set; }
    }
}
