/*
 * Contract for one procurement of a license: policy, nullable expiration, issuing and start dates,
 * quantity, borrow and overdraft counts, signing and info strings, a status and components info.
 * Procurements can be cloned.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface IProcurement : ICloneable
    {
        FLEXlmLicensePolicy Policy { get; set; }
        DateTime? ExpirationDate { get; set; }
        int Quantity { get; set; }
        DateTime? IssuingDate { get; set; }
        DateTime? StartDate { get; set; }
        string AssetInfo { get; set; }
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
        /// Status uses ProcurementStatus, whose aliases such as Active and Valid share one stored
        /// number.
        /// </summary>
        ProcurementStatus Status { get; set; }
        string ComponentsInfo { get; set; }
    }
}
