/*
 * Contract for one feature entry of a license file: identity, vendor, quantity, policy and
 * remarks, plus the expiry and issue dates, each exposed both as a DateTime and as text.
 * LicenseFeature fulfils it by combining its own members with those it inherits from
 * BaseLicenseClass.
 */
using BravaTia.LicenseManager.Shared.Enums;
using System;

namespace BravaTia.LicenseManager.Shared.Domain
{
    /// <summary>
    /// Represents a single Feature within <b>LicenseFile</b> with it's corresponding parameters.
    /// </summary>    
    public interface ILicenseFeature
    {
        FeaturePolicies Policy { get; set; }
        int Quantity { get; set; }
        string Remarks { get; set; }
        string EncryptionKey { get; set; }
        DateTime ExpirationDate { get; set; }
        string ExpirationDateStr { get; set; }
        DateTime IssuingDate { get; set; }
        string IssuingDateStr { get; set; }
        string Name { get; set; }
        string Version { get; set; }
        string VendorName { get; set; }
        
    }
}
