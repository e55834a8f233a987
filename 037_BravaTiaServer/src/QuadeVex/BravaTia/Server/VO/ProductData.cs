using System;

namespace QuadeVex.BravaTia.Server.VO
{
    /// <summary>
    /// Holds license figures for one product: an ID, total and in-use license counts, and the
    /// product, vendor, license manager and server names. Every field is writable and unchecked, so
    /// the in-use count may exceed the total.
    /// </summary>
    public class ProductData
    {
        private int _licenseId;
        private int _totalNumOfLicenses;
        private int _numOfLicensesInUse;
        private String _productName;
        private String _lmName;
        private String _vendor;
        private String _server;

        /// <summary>
        /// The constructor takes server before vendor and lmName, in a different order from the
        /// field declarations, so positional calls must follow this signature. lmName is exposed as
        /// LicenseManagerName.
        /// </summary>
        public ProductData(int licenseId, String name, String server, String vendor, String lmName, int totalNumberOfLicenses, int numOfLicensesInUse)
        {
            _licenseId = licenseId;
            _productName = name;
            _server = server;
            _lmName = lmName;
            _vendor = vendor;
            _totalNumOfLicenses = totalNumberOfLicenses;
            _numOfLicensesInUse = numOfLicensesInUse;
        }

        public int LicenseId
        {
            get { return _licenseId; }
            set { _licenseId = value; }
        }
        public int TotalNumOfLicenses
        {
            get { return _totalNumOfLicenses; }
            set { _totalNumOfLicenses = value; }
        }
        public int NumOfLicensesInUse
        {
            get { return _numOfLicensesInUse; }
            set { _numOfLicensesInUse = value; }
        }
        public String ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }
        public String Vendor
        {
            get { return _vendor; }
            set { _vendor = value; }
        }
        public String LicenseManagerName
        {
            get { return _lmName; }
            set { _lmName = value; }
        }
        public String Server
        {
            get { return _server; }
            set { _server = value; }
        }
    }
}
