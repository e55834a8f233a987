/*
 * Builds one VENDOR_DEFINED license line from the inherited vendor fields plus a key derived from
 * the given MAC address.
 */
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;

namespace BravaTia.LicenseManager.Creator.Domain
{
    public class NewVendorDefined : VendorDefined
    {
        public string GetVendorDefinedLine(string macAddress)
        {
            // DateTime.MaxValue prints "permanent"; unlike the feature line, a null _value is not
            // replaced, and string.Format writes it as empty.
            string expirationDate = _expirationDate == System.DateTime.MaxValue ? "permanent" : _expirationDate.ToString("yyyy-MM-dd");
            string dataIssued = _dateIssued.ToString("yyyy-MM-dd");
            string source = GetVendorTextForEncryption(macAddress);

            return string.Format("VENDOR_DEFINED vendor={0} name={1} value=\"{2}\" exp={3} date_issued={4} key=\"{5}\"",
                                 _vendorName,
                                 _name,
                                 _value,
                                 expirationDate,
                                 dataIssued,
                                 cTripleDES.Encrypt(source));
        }
    }
}
