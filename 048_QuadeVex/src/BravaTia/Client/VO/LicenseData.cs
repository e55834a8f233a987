/*
 * Holds one license entry read from a license-server message: vendor, server, license name, and
 * total and used counts. The constructor sets them all, and every property can be changed
 * afterwards.
 */
namespace QuadeVex.BravaTia.Client.VO
{
    public class LicenseData
    {
        private string _name;
        private int _totalNumOfLics;
        private int _numOfUsedLicenses;
        private string _vendor;
        private string _server;
        /// <summary>
        /// Arguments come in the order GetLicenseData reads them. Counts are not checked, so used
        /// may exceed total.
        /// </summary>
        public LicenseData(string vendor,string server,string name, int totalNumberOfLicenses, int numberOfUsedLicenses )
        {
            _vendor=vendor;
            _server=server;
            _name = name;
            _totalNumOfLics = totalNumberOfLicenses;
            _numOfUsedLicenses = numberOfUsedLicenses;
        }
        public string Vendor
        {
            get { return _vendor; }
            set { _vendor = value; }
        }
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }
        public string LicenseName
        {
            get { return _name; }
            set { _name = value; }
        }
        public int TotalNumberOfLicenses
        {
            get { return _totalNumOfLics; }
            set { _totalNumOfLics = value; }
        }
        public int NumberOfUsedLicense
        {
            get { return _numOfUsedLicenses; }
            set { _numOfUsedLicenses = value; }
        }

    }
}
