using System;

namespace BravaTia.LicenseManager.Shared.Domain
{
    /// <summary>
    /// Represents vendor defined parameters within <b>LicenseFile</b> with it's corresponding parameters.
    /// </summary>    
    public interface IVendorDefined
    {
        string Value { get; set; }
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
