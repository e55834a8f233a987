/*
 * Bundles a host name, IP address, user name and session ID as plain strings, fixed at
 * construction and read back through getter-only properties.
 */
namespace QuadeVex.BravaTia.Client.VO
{
    public class HostDetails
    {
        private string _hostName;
        private string _ipAddress;
        private string _userName;
        private string _sessionID;

        /// <summary>
        /// Nothing is parsed or validated here, so an address or session ID in any format, or null,
        /// passes through unchanged.
        /// </summary>
        public HostDetails(string hostName, string ipAddress, string userName, string sessionID)
        {
            _hostName = hostName;
            _ipAddress = ipAddress;
            _userName = userName;
            _sessionID = sessionID;
        }

        public string HostName
        {
            get { return _hostName; }
        }

        /// <summary>
        /// Returns the address as the stored string, not as a parsed System.Net.IPAddress.
        /// </summary>
        public string IPAddress
        {
            get { return _ipAddress; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        public string SessionID
        {
            get { return _sessionID; }
        }
    }
}
