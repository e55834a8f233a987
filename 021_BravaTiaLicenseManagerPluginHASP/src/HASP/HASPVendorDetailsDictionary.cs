using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP
{
    /// <summary>
    /// Sentinel HASP/LDK vendor ids and the vendor names shown for them.
    /// </summary>
    public static class HASPVendorDetailsDictionary
    {
        private static readonly Dictionary<int, string> _vendors = new Dictionary<int, string>
        {
            { 37515, "DEMOMA" } // Sentinel LDK demo vendor
        };

        /// <summary>
        /// The vendor's name, or the id as text when the vendor is not in the table.
        /// </summary>
        public static string GetVendorString(int vendorId)
        {
            string name;
            return _vendors.TryGetValue(vendorId, out name) ? name : vendorId.ToString();
        }
    }
}
