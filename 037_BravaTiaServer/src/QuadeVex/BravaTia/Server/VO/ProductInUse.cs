/*
 * Records one use of a product: user, computer, password, license server, port, handle and start
 * date. All of these are set by the constructor and read-only afterwards. The Product link is the
 * exception: the constructor leaves it null, and it is set later through its property.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO
{
    public class ProductInUse
    {
        LicensedProduct _product;
        String _userName;
        String _computerName;
        /// <summary>
        /// The password is stored exactly as passed and returned unchanged by Password.
        /// </summary>
        String _passwd;
        String _licenseServerName;
        /// <summary>
        /// Port is kept as text, exactly as passed, and is not parsed into a number.
        /// </summary>
        String _port;
        String _handle;
        DateTime _startingDate;

        public ProductInUse(String userName, String computerName, String password, String licenseServerName, String port, 
                            String handle, DateTime startingDate)
        {
            _userName = userName;
            _computerName = computerName;
            _passwd = password;
            _licenseServerName = licenseServerName;
            _port = port;
            _handle = handle;
            _startingDate = startingDate;
        }

        public LicensedProduct Product
        {
            get { return _product; }
            set { _product = value; }
        }

        public String UserName
        {
            get { return _userName; }
        }

        public String ComputerName
        {
            get { return _computerName; }
        }
        public String Password
        {
            get { return _passwd; }
        }
        public String LicenseServerName
        {
            get { return _licenseServerName; }
        }
        public String Port
        {
            get { return _port; }
        }

        public String Handle
        {
            get { return _handle; }
        }

        public DateTime StartingDate
        {
            get { return _startingDate; }
        }
    }
}
