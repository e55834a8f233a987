/*
 * Carries a user name, a password and an export flag for a configuration request. Each property
 * reads and writes its own backing field with no checks.
 */
namespace BravaTia.Server.VO
{
    public class ConfigRequest
    {
        private string _userName;
        private string _userPassword;
        private bool _exportRequest;
        
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public string UserPassword
        {
            get { return _userPassword; }
            set { _userPassword = value; }
        }

        public bool ExportRequest
        {
            get { return _exportRequest; }
            set { _exportRequest = value; }
        }
    }
}
