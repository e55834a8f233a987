/*
 * Groups a license server name, a product name and a handle into one object. All three are set in
 * the constructor and stay writable through their properties, and none is checked, so null or
 * empty values pass through as given.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO
{
    public class KillLicenseRequest
    {
        private String _licenseServerName;
        private String _productName;
        private String _handle;

        public KillLicenseRequest(String licenseServerName, String productName, String handle)
        {
            _licenseServerName = licenseServerName;
            _productName = productName;
            _handle = handle;
        }

        public String LicenseServerName
        {
            get { return _licenseServerName; }
            set { _licenseServerName = value; }
        }

        public String ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }

        public String Handle
        {
            get { return _handle; }
            set { _handle = value; }
        }
    }
}
