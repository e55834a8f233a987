/*
 * Posts a UTF-8 string body to a fixed path on a configured host and port over HTTP or HTTPS, then
 * hands the reply text to subscribers asynchronously. Send writes the body synchronously and
 * starts BeginGetResponse with the request as state. ReceiveResponse then runs later on a callback
 * thread, reads the whole body and raises OnRequestEnd with it. A true result from Send means only
 * that the body was written and the wait for a response started, not that a reply arrived.
 * Exceptions in either step are caught and not rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using log4net;

namespace QuadeVex.BravaTia.Shared.HttpLib
{
    public delegate string DataReceivedEventHandler(object sender, string message);

    /// <summary>
    /// Receives the whole response body decoded as UTF-8; it is raised on the response callback
    /// thread, not on the thread that called Send.
    /// </summary>
    public delegate void RequestEndedEventHandler(object sender, string message);

    public class HttpRequestor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof (HttpRequestor));

        public event RequestEndedEventHandler OnRequestEnd;
        
        private string _server;

        private string _port;

        private bool _ssl;

        public HttpRequestor(string serverName, int serverPort, bool useSSL)
        {
            _server = serverName;
            // The port is kept as text because it is only concatenated into the URI and log
            // messages.
            _port = Convert.ToString(serverPort);
            _ssl = useSSL;
        }

        public bool Send(string data)
        {
            bool sent = false;
            Stream requestStream = null;
            try
            {                
                StringBuilder uri = new StringBuilder("http");
                if (_ssl)
                {
                    uri.Append("s");
                }
                uri.Append("://").Append(_server).Append(":").Append(_port).Append("/SeltaNo");
                _logger.Debug("Sending request to: "  + uri.ToString());
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri.ToString());

                // Lets the service point for this URI hold up to 30 concurrent connections, so
                // overlapping sends to the same server are not queued behind a lower limit.
                request.ServicePoint.ConnectionLimit = 30;
                // With write buffering off, the body is streamed directly, so ContentLength must
                // be set before the request stream is opened and must match the bytes written
                // exactly.
                request.AllowWriteStreamBuffering = false;
                request.Method = "POST";
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bytes = encoding.GetBytes(data);
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the UTF-8 byte count, not the character count; for example, "é"
                // is one char but two bytes.
                request.ContentLength = bytes.Length;

                requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);

                // The request is passed as state so that ReceiveResponse can call EndGetResponse
                // on that same object.
                request.BeginGetResponse(ReceiveResponse, request);                

                sent = true;
            }
            catch (WebException e)
            {
                // Exception messages are compared as exact text, so any other wording falls
                // through to the generic branch.
                if (e.Message == "Unable to connect to the remote server")
                {
                    _logger.Error("Server: " + _server + " port: " + _port + " does not exist or is not listeninig to port", e);
                }
                else if (e.Message == "The underlying connection was closed: An unexpected error occurred on a send.")
                {
                    // A send failure whose inner message differs from this one, or any such
                    // failure with SSL off, is caught without a log entry.
                    if (e.InnerException != null && e.InnerException.Message ==
                        "Authentication failed because the remote party has closed the transport stream." && _ssl)
                    {
                        _logger.Error("Server " + _server + ":" + _port +
                                      " refused connection. Possibly, server is not configured for ssl", e);
                    }
                }
                else
                {
                    _logger.Error("Error sending data to server: " + _server + " port: " + _port.ToString(), e);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error sending data to server: " + _server + " port: " + _port.ToString(), e);
            }
            finally
            {
                if (requestStream != null)
                {
                    requestStream.Close();
                    requestStream.Dispose();
                }
            }
            return sent;
        }

        /// <summary>
        /// Callback for BeginGetResponse; iar.AsyncState must be the HttpWebRequest passed by Send.
        /// OnRequestEnd is not raised when getting or reading the response fails, and the response
        /// is closed in every case.
        /// </summary>
        public void ReceiveResponse(IAsyncResult iar)
        {
            StreamReader responseStreamReader = null;
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)iar.AsyncState;
                response = (HttpWebResponse)request.EndGetResponse(iar);
                Stream responseStream = response.GetResponseStream();
                responseStreamReader = new StreamReader(responseStream, Encoding.UTF8);
                string result = responseStreamReader.ReadToEnd();
                // With no subscribers, the body is still read in full and then discarded.
                if (OnRequestEnd != null)
                {
                    OnRequestEnd(this, result);
                }
            }
            catch (WebException e)
            {
                if (e.Message == "Unable to connect to the remote server")
                {
                    _logger.Error("Server: " + _server + " port: " + _port + " does not exist or is not listeninig to port", e);
                }
                else if (e.Message == "The underlying connection was closed: An unexpected error occurred on a send.")
                {
                    if (e.InnerException != null && e.InnerException.Message == 
                        "Authentication failed because the remote party has closed the transport stream." && _ssl)
                    {
                        _logger.Error("Server " + _server + ":" + _port +
                                      " refused connection. Possibly, server is not configured for ssl", e);
                    }
                }
                else
                {
                    _logger.Error("Error sending data to server: " + _server + " port: " + _port.ToString(), e);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error sending data to server: " + _server + " port: " + _port.ToString(), e);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                if (responseStreamReader != null)
                {
                    responseStreamReader.Close();
                }   
            }
        }
    }
}
