/*
 * Synchronous HTTP listener that callers poll. Listen registers the /SeltaNo/ and
 * /crossdomain.xml/ prefixes on the given port, picks NTLM or anonymous authentication per
 * request, starts the listener and sizes its http.sys queue. ListenerGetContext then blocks for
 * one request and wraps it with an ID and arrival time. Stop shuts the listener down once.
 */
using System;
using System.Net;
using System.Threading;
using log4net;

namespace BravaTia.Server.Listeners.Http
{
    public class HttpServer
    {
        private HttpListener _listener;
        private string _port;
        private readonly ILog _logger;

        /// <summary>
        /// Set by the constructor rather than by Listen, and cleared by Stop, so a second Stop does
        /// nothing.
        /// </summary>
        public bool Initialized { get; private set; } = false;
        

        public HttpServer(ILog logger)
        {
            _logger = logger;
            Initialized = true;
        }

        ~HttpServer()
        {
            _listener?.Close();
        }

        public void Listen(string port, bool useSSL, Func<HttpListenerRequest, bool> requireWindowsAuthentication)
        {
            if (!HttpListener.IsSupported)
            {
                _logger.Fatal("Windows XP SP2, Server 2003, or higher is required to use the HttpListener class.");
                return;
            }

            _port = port;
            string[] prefixes = new string[2];
            if (useSSL)
            {
                prefixes[0] = "https://*:" + port + "/SeltaNo/";
                prefixes[1] = "https://*:" + port + "/crossdomain.xml/";
            }
            else
            {
                prefixes[0] = "http://*:" + port + "/SeltaNo/";
                prefixes[1] = "http://*:" + port + "/crossdomain.xml/";
            }

            if (prefixes.Length == 0)
            {
                _logger.Fatal("Prefixes are not defined. Listener cannot start (on port " + port + ")");
                return;
            }

            if (_logger.IsInfoEnabled)
            {
                _logger.Info("Server is starting to listen on port: " + port + (useSSL ? " using ssl" : "") + ". Prefix is " + prefixes[0]);
            }

            this._listener = new HttpListener();
            foreach (string s in prefixes)
            {
                this._listener.Prefixes.Add(s);
            }
            // The selector runs for each incoming request, so the caller's predicate decides
            // authentication request by request.
            this._listener.AuthenticationSchemeSelectorDelegate = r => requireWindowsAuthentication(r) ? AuthenticationSchemes.Ntlm : AuthenticationSchemes.Anonymous;

            try
            {
                _listener.Start();
                // Queue length 6000 and verbosity 1 are applied only after Start succeeds; a
                // failure there is logged and rethrown like a start failure.
                HttpApi.SetRequestQueueParam(_listener, 6000, 1);
            }
            catch(HttpListenerException ex)
            {
                _logger.Fatal("Http listener could not start (on port " + port + ")", ex);
                throw;
            }
        }

        public HttpServerRequest ListenerGetContext()
        {
            // Sleeping 10 ms before returning null keeps a caller's polling loop from spinning
            // while the listener is not running.
            if (this._listener == null || !this._listener.IsListening)
            {
                Thread.Sleep(10);
                return null;
            }

            try
            {
                var context = this._listener.GetContext();

                // The "N" format gives 32 hex digits without hyphens.
                var requestId = Guid.NewGuid().ToString("N");
                var receivedDate = DateTime.Now;
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info($"Received request {requestId} at {receivedDate}");
                }

                return new HttpServerRequest(requestId, context, receivedDate);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Stop()
        {
            if (Initialized)
            {
                _logger.Info(string.Format("Stopping http listener on port: {0}", _port));

                // Stop is skipped for a listener that is not listening; Abort then releases it
                // either way.
                if (_listener.IsListening)
                {
                    _listener.Stop();
                }
                this._listener.Abort();
                Initialized = false;
            }
        }
    }
}
