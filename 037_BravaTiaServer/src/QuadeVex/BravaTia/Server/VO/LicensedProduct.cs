/*
 * Holds one licensed product: the license server's name and port, the vendor, the product name and
 * its total license count. Values are set only in the constructor and exposed through read-only
 * properties.
 */
namespace QuadeVex.BravaTia.Server.VO {
    public class LicensedProduct {
        private string _name, _vendor, _serverName;
        private int _totalNoOfLicenses, _serverPort;

        public LicensedProduct(string serverName, int port, string vendor, string name, int totalNoOfLicenses) {
            _serverName = serverName;
            _serverPort = port; 
            _vendor = vendor;  
            _name = name;
            _totalNoOfLicenses = totalNoOfLicenses;
        }

        public string Name {
            get { return _name; }          
        }

        /// <summary>
        /// Returns the totalNoOfLicenses value passed to the constructor.
        /// </summary>
        public int TotalNoOfLicense {
            get { return _totalNoOfLicenses; }            
        }      

        public string Vendor { 
            get { return _vendor; } 
        }

        public string ServerName {
            get { return _serverName; }
        } 

        public int Port {
            get { return _serverPort; }
        }        
    }
}
