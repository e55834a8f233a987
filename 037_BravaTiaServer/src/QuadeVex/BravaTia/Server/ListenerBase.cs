/*
 * Base for HTTP listeners. Start reads the demo flag, creates an HttpServer and listens on the
 * port, with optional SSL. Each request is logged, passed to the subclass's AnalyzeMessage, and
 * the reply is logged and returned to the server.
 */
using QuadeVex.BravaTia.Shared.HttpLib;
using QuadeVex.BravaTia.Server.Properties;

namespace QuadeVex.BravaTia.Server
{
    internal abstract class ListenerBase
    {
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(UIListener));
        private HttpServer _httpserver;
        /// <summary>
        /// Must be set before Start, which passes it to Listen as a string.
        /// </summary>
        protected int _port;
        protected bool _useSSL;

        protected bool _isDemoVersion;

        public void Start()
        {
            _isDemoVersion = Settings.Default.bravatia_demo_version;
            _httpserver = new HttpServer();
            _httpserver.OnDataReceived += new DataReceivedEventHandler(Httpserver_OnDataReceived);
            _httpserver.Listen(_port.ToString(), _useSSL);
        }

        private string Httpserver_OnDataReceived(object sender, string message)
        {
            _logger.Info("Http request from " + GetType().Name + ": " + message);
            string retVal = AnalyzeMessage(message);
            _logger.Info("Http reply: " + retVal);
            return retVal;
        }

        /// <summary>
        /// Returns the reply text for the raw request message.
        /// </summary>
        public abstract string AnalyzeMessage(string message);
    }
}
