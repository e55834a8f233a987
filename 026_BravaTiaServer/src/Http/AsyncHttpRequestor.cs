/*
 * Posts a URL-encoded payload as application/xml to one fixed address and reports the outcome as a
 * (Success, Data) tuple instead of throwing. The constructor builds the address and a single
 * HttpClient that every Send reuses. Send gives each call its own timeout and turns failure status
 * codes, timeouts and exceptions into logged message text with Success set to false.
 */
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BravaTia.Server.Http
{
    public class AsyncHttpRequestor
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// Static, so every instance shares it and each constructor call replaces it.
        /// </summary>
        private static ILog _logger;
        private readonly HttpClient _httpClient;
        private string _uri;

        #endregion

        #region .CTR

        public AsyncHttpRequestor(string serverName, int serverPort, bool useSSL, ILog logger = null)
        {
            _uri = string.Format("http{0}://{1}:{2}/SeltaNo", (useSSL ? "s" : ""), serverName, serverPort);

            _httpClient = new HttpClient();
            // The client-wide 30 minutes is only an upper limit; the per-call timeoutsec token
            // usually ends a request first.
            _httpClient.Timeout = TimeSpan.FromMinutes(30);

            _logger = logger ?? LogManager.GetLogger(typeof(AsyncHttpRequestor));
        }
        #endregion

        #region PUBLIC METHODS

        public async Task<(bool Success, string Data)> Send(string data, int timeoutsec = 30, bool useLocalProxySettings = false, ICredentials proxyCredentials = null)
        {
            bool success = false;
            string result = null;
            try
            {
                string xml_data = System.Web.HttpUtility.UrlEncode(data);
                var httpContent = new StringContent(xml_data, Encoding.UTF8, "application/xml");

                HttpResponseMessage responseMessage = null;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutsec)))
                {
                    // With the default completion option, the body is buffered before PostAsync
                    // returns, so reading it after the token source is disposed still works.
                    responseMessage = await _httpClient.PostAsync(_uri, httpContent, cts.Token).ConfigureAwait(false);
                }
                if (responseMessage.IsSuccessStatusCode)
                {
                    result = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                    success = true;
                }
                else
                {
                    result = $"Error sending request to : [{_uri}]. Error code: {(int)responseMessage.StatusCode} [{responseMessage.StatusCode}] - {responseMessage.ReasonPhrase}";
                    _logger.Error(result);
                }
            }
            catch (TaskCanceledException)
            {
                // Both the token firing and the client's own timeout end up here.
                result = "Request was cancel by timeout";
                _logger.Error("Timeout occured : [" + _uri + "]");
            }
            catch (HttpRequestException hre)
            {
                result = hre.Message;
                _logger.Error("Http error sending request to : [" + _uri + "]", hre);
            }
            catch (Exception ex)
            {
                result = ex.Message;
                _logger.Error("General error sending request to : [" + _uri + "]", ex);
            }

            return (success, result);
        }

        #endregion
    }
}
