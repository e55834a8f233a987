/*
 * Two plain data holders: ConfigRequest carries a user name and password through explicit backing
 * fields, and HostDetails carries a host name and MAC address as auto-properties.
 */
namespace BravaTia.Server.VO
{
    public class ConfigRequest
    {
        private string _userName;
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _userPassword;
        public string UserPassword
        {
            get { return _userPassword; }
            set { _userPassword = value; }
        }
    }

    public class HostDetails
    {
        public string HostName { get; set; }
        public string MacAddress { get; set; }
    }
}
