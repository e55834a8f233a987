using System;

namespace BravaTia.LicenseManager.Plugin.LUM.LUM
{
    /// <summary>
    /// Holds one licensed feature as reported by the license server.
    /// </summary>
    public class LUMLicense
    {
        public string FeatureName { get; set; }

        public string Vendor  { get; set; }

        public string Version  { get; set; }
        
        /// <summary>
        /// Last date feature is valid in the form dd-mmm-yyyy (permanent means never expires) <br />Example: 29-jul-2002
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Number of "seats" available for checkout <br />Example: 25
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Date feature was issued in the form dd-mmmyyyy<br />  Example: 10-sep-2001
        /// </summary>
        public DateTime? IssuingDate { get; set; }

        /// <summary>
        /// Vendor private string checked out with the feature<br />Example: 12345abcde
        /// </summary>
        public string VendorInfo { get; set; }  
    }
}
