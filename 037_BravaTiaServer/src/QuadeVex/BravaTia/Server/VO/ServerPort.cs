/*
 * Holds a license server name and port pair. Both are fixed at construction and read-only.
 */
namespace QuadeVex.BravaTia.Server.VO {
    public class ServerPort {
        private string _serverName;
        private int _port;
        public ServerPort(string serverName, int port) {
            _serverName = serverName;
            _port = port;
        }

        public string ServerName {
            get { return _serverName; }
        }

        public int Port {
            get { return _port; }
        }
    }
}
