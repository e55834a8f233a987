/*
 * Builds one FEATURE license line from the inherited feature fields plus a key derived from the
 * given MAC address.
 */
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;

namespace BravaTia.LicenseManager.Creator.Domain
{
    public class NewLicenseFeature : LicenseFeature
    {
        public string GetFeatureLine(string macAddress)
        {
            // DateTime.MaxValue means no end date and prints "permanent"; other dates print as
            // yyyy-MM-dd, e.g. 2030-01-31.
            string expirationDate = _expirationDate == System.DateTime.MaxValue ? "permanent" : _expirationDate.ToString("yyyy-MM-dd");
            string dataIssued = _dateIssued.ToString("yyyy-MM-dd");
            // A quantity of -1 also prints "permanent".
            string quantity = _quantity == -1 ? "permanent" : _quantity.ToString();
            // A null value prints as an empty quoted string.
            string tempvalue = _value == null ? "" : _value;  
            string source = GetFeatureTextForEncryption(macAddress);

            // Value uses placeholder {8}, so argument order differs from field order.
            return string.Format("FEATURE name={0} vendor={1} value=\"{8}\" quantity=\"{2}\" exp={3} policy={4} date_issued={5} remark=\"{6}\" key=\"{7}\"",
                                 _name,
                                 _vendorName,
                                 quantity,
                                 expirationDate,
                                 _policy.ToString(),
                                 dataIssued,
                                 _remarks,
                                 cTripleDES.Encrypt(source),
                                 tempvalue);
        }
    }
}
