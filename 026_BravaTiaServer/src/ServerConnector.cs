using BravaTia.Server.Http;
using System;
using System.Threading.Tasks;

namespace BravaTia.Server
{
    /// <summary>
    /// The tool's one connection to the server's UI listener (HTTP POST to /SeltaNo). It starts on the server,
    /// port and SSL flag of NorviTro.exe.config; SetServerPort points it elsewhere.
    /// </summary>
    public class ServerConnector
    {
        private static ServerConnector _instance;
        private AsyncHttpRequestor _requestor;

        public static ServerConnector Instance
        {
            get { return _instance ?? (_instance = new ServerConnector()); }
        }

        private ServerConnector()
        {
            SetServerPort(Properties.Settings.Default.seltano, Properties.Settings.Default.bravatia_port, Properties.Settings.Default.seltano_secured_connection);
        }

        public void SetServerPort(string server, int port, bool ssl)
        {
            _requestor = new AsyncHttpRequestor(server, port, ssl);
        }

        /// <summary>
        /// Waits for the reply: (true, reply) when the server answered, otherwise (false, the error text).
        /// </summary>
        public (bool, string) SendMessage(string xml, int timeoutSec, bool useLocalProxySettings = false)
        {
            return _requestor.Send(xml, timeoutSec, useLocalProxySettings).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits for the reply and hands it to onReply before returning, so callers can read what the callback
        /// set. Returns false, without calling onReply, when the server could not be reached.
        /// </summary>
        public bool SendMessage(string xml, Action<string> onReply, int timeoutSec, bool useLocalProxySettings = false)
        {
            var (sent, reply) = SendMessage(xml, timeoutSec, useLocalProxySettings);
            if (sent)
            {
                onReply(reply);
            }
            return sent;
        }

        public async Task<(bool, XmlAnalyzer)> SendMessageAsync(string xml, int timeoutSec)
        {
            var (sent, reply) = await _requestor.Send(xml, timeoutSec).ConfigureAwait(false);
            return (sent, sent ? new XmlAnalyzer(reply) : null);
        }
    }
}
