/*
 * Holds shared string constants for the vendor name, a licence-type key and a prefix.
 */
namespace BravaTia.LicenseManager.MitaRex
{
    public class Consts
    {
        public const string BravaTiaVendorName = "BravaTia";
        public const string BravaTiaVendorDefinedLicenseType = "LICENSE_TYPE";
        public const string OptionsFileLicensingPrefix = "OptionsFile_";
    }
}
