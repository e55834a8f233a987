/*
 * Holds one checkout parsed from a license manager line: user, computer, the third token stored as
 * passwd, license server, port, handle and start time. LMReader sets Product after construction
 * and copies ErrorsCounter from the previous snapshot. LMUtils raises or resets ErrorsCounter when
 * its checks run, and KillProcess builds its command from the port, server, product, computer and
 * handle.
 */
using System;

namespace QuadeVex.ULM.Server.VO
{
    public class ProductInUse
    {
        private LicensedProduct _product;
        private String _userName;
        private String _computerName;
        private String _passwd;
        private String _port;
        private String _licenseServerName;
        private String _handle;
        /// <summary>
        /// DateTime.MinValue when the start time could not be parsed.
        /// </summary>
        private DateTime _startingDate;

        private int _errorsCounter;

        public ProductInUse(String userName, String computerName,
            String password, String licenseServerName,
            String port, String handle, DateTime startingDate)
        {
            _userName = userName;
            _computerName = computerName;
            _passwd = password;
            _licenseServerName = licenseServerName;
            _port = port;
            _handle = handle;
            _startingDate = startingDate;
            _errorsCounter = 0;
        }

        /// <summary>
        /// Null until LMReader attaches the header product; LMUtils dereferences it, so only
        /// attached entries should reach the checks.
        /// </summary>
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

        public int ErrorsCounter
        {
            get { return _errorsCounter; }
            set { _errorsCounter = value; }
        }
    }
}
