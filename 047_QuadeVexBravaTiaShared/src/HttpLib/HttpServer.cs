using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using log4net;

namespace QuadeVex.BravaTia.Shared.HttpLib
{
    /// <summary>
    /// Counterpart of HttpRequestor: takes the bodies POSTed to http[s]://*:port/SeltaNo and
    /// answers each with what OnDataReceived returns.
    /// </summary>
    public class HttpServer
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(HttpServer));
        private HttpListener _listener;

        public event DataReceivedEventHandler OnDataReceived;

        /// <summary>
        /// Serves until the listener stops, so it keeps the calling thread; each request is
        /// answered on a pool thread.
        /// </summary>
        public void Listen(string port, bool useSSL)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add((useSSL ? "https" : "http") + "://*:" + port + "/SeltaNo/");
            _listener.Start();
            _logger.Info("Http server starts listening on port " + port + (useSSL ? " using ssl" : ""));
            while (_listener.IsListening)
            {
                ThreadPool.QueueUserWorkItem(Reply, _listener.GetContext());
            }
        }

        private void Reply(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            try
            {
                string message = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string reply = OnDataReceived != null ? OnDataReceived(this, message) : "";
                byte[] data = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                _logger.Error("Error answering http request", e);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
