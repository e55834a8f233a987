/*
 * Carries the license server, product and handle that name a license to end; each property reads
 * and writes its own backing field without checks.
 */
namespace BravaTia.Server.VO
{
    public class KillLicenseRequest
    {
        string _licenseServerName;
        string _productName;
        string _handle;

        public string LicenseServerName
        {
            get { return _licenseServerName; }
            set { _licenseServerName = value; }
        }
        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }
        public string Handle
        {
            get { return _handle; }
            set { _handle = value; }
        }
    }
}
