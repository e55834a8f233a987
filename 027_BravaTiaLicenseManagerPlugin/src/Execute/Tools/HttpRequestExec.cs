/*
 * Sends HTTP requests for plug-ins and returns the reply as a stream or a string. A plain request
 * through WebRequest returns the response stream. An async GET through a shared HttpClient reports
 * success and an error text instead of throwing. Form and cookie-based requests log the address
 * and parameters with password values masked, and rethrow failures after logging. The synchronous
 * wrappers run the async POST on the thread pool and block for its result, and GetJsonFromWeb
 * passes that reply to JSONHelper.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Config;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Net.Http;
using BravaTia.Shared.Public;
using System.Threading.Tasks;

namespace BravaTia.LicenseManager.Plugin.Execute.Tools
{
    public class HttpRequestExec
    {
        /// <summary>
        /// One HttpClient is shared by every call, so its default settings apply to all requests
        /// made through it.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private const string RequestContentType = "application/x-www-form-urlencoded; charset=UTF-8";
        private const string RequestMethod = "POST";

        /// <summary>
        /// No method is set, so the request uses the default GET; the response stays open, and
        /// disposing the returned reader closes its stream.
        /// </summary>
        public static StreamReader PostRequest(LicenseManagerHttpRequest lmRequest)
        {
            StreamReader retVal = null;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(lmRequest.Url);
            HttpWebResponse response = (HttpWebResponse)req.GetResponse();

            Stream stream = response.GetResponseStream();

            retVal = new StreamReader(stream);

            return retVal;
        }

        /// <summary>
        /// timeoutsec is converted to milliseconds for the token, e.g. 30 gives 30000. On success
        /// reply is set and status is null; otherwise reply is null and status holds the reason,
        /// including a timeout caught by the general handler.
        /// </summary>
        public static async Task<(bool success, StreamReader reply, string status)> GetRequestAsync(ILog logger, LicenseManagerHttpRequest lmRequest, int timeoutsec)
        {
            bool success = false;
            System.IO.StreamReader reply   = null;
            string                 status  = null;

            try
            {
                HttpResponseMessage res;
                using (var cts = new System.Threading.CancellationTokenSource(timeoutsec*1000))
                {
                    res = await _httpClient.GetAsync(lmRequest.Url, cts.Token).ConfigureAwait(false);
                }

                if (res.IsSuccessStatusCode)
                {
                    System.IO.Stream stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    reply = new StreamReader(stream);
                    success = true;
                }
                else
                {
                    status = $"Error sending request to : [{lmRequest.Url}]. Error code: {(int)res.StatusCode} [{res.StatusCode}] - {res.ReasonPhrase}";
                    logger.Error(status);
                }

            }
            catch (HttpRequestException hre)
            {
                status = hre.Message;
                logger.Error($"Http error sending request to : [{lmRequest.Url}]", hre);
            }
            catch (Exception e)
            {
                status = e.Message;
                logger.Error($"General error sending request to : [{lmRequest.Url}]", e); 
            }

            return (success, reply, status);
        }

        public static string GetWebResponse(CookieContainer loginCookie, string baseAddress, string server, string port, bool isSecureConnection, out CookieCollection responseCookies, string bodyParams = null)
        {
            string requestParam = string.Empty;
            if (isSecureConnection)
            {
                requestParam = "s";
            }
            string requestUrl = string.Format(baseAddress, server, port, requestParam);

            return GetWebResponse(loginCookie, requestUrl, out responseCookies, bodyParams);
        }

        public static string GetWebResponse(ILog logger, string address, Dictionary<string, string> requestParams)
        {
            // Runs the async method on the thread pool and blocks on Result, so a failure arrives
            // wrapped in an AggregateException.
            return Task.Run(() => GetWebResponseAsync(logger, address, requestParams)).Result;
        }
        private static async Task<string> GetWebResponseAsync(ILog logger, string address, Dictionary<string, string> requestParams)
        {
            try
            {
                logger.InfoFormat("Sending web request to: {0}, with parameters: {1}"
                    , WriteToLogsWithoutPassword(address), WriteToLogsWithoutPassword(requestParams));

                var content = new FormUrlEncodedContent(requestParams);
                // The body is read and logged before EnsureSuccessStatusCode, so error pages are
                // logged too and then raise HttpRequestException.
                var response = await _httpClient.PostAsync(address, content);
                var responseString= await response.Content.ReadAsStringAsync();

                logger.InfoFormat("Web response from: {0}, is: {1}", WriteToLogsWithoutPassword(address), responseString);
                response.EnsureSuccessStatusCode();

                return responseString;
            }
            catch (Exception ex)
            {
                logger.Error("Error posting web request to " + WriteToLogsWithoutPassword(address), ex);
                throw;
            }
        }

        public static T GetJsonFromWeb<T>(ILog log, string address, Dictionary<string, string> requestParams)
        {
            return JSONHelper.Deserialise<T>(Task.Run(() => GetWebResponseAsync(log, address, requestParams)).Result);
        }

        /// <summary>
        /// Values of keys starting with "password", in any case, are masked, e.g. user=a and
        /// Password=b give "user=a&amp;Password=********".
        /// </summary>
        private static string WriteToLogsWithoutPassword(Dictionary<string, string> requestParams)
        {
            if (requestParams == null || requestParams.Count == 0)
            {
                return "No params";
            }

            string result = string.Empty;

            foreach (KeyValuePair<string, string> entry in requestParams)
            {
                result += entry.Key + "=";

                if (entry.Key.ToLower().StartsWith("password"))
                {
                    result += "********&";
                }
                else
                {
                    result += entry.Value + "&";
                }
            }

            return result.TrimEnd('&');
        }
        private static string GetWebResponse(CookieContainer loginCookie, string address, out CookieCollection responseCookies, string bodyParams = null)
        {
            try
            {
                PluginLogger.Instance().InfoFormat("Sending web request to: {0}, with parameters: {1}"
                    , WriteToLogsWithoutPassword(address)
                    , string.IsNullOrWhiteSpace(bodyParams) ? "No params" : WriteToLogsWithoutPassword(bodyParams));

                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(address);
                httpWebRequest.CookieContainer = loginCookie;
                // A body turns the request into a form-encoded POST with UTF-8 bytes; without one
                // the default GET is sent.
                if (bodyParams != null)
                {
                    httpWebRequest.ContentType = RequestContentType;
                    httpWebRequest.Method = RequestMethod;

                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(bodyParams);
                    httpWebRequest.ContentLength = bytes.Length;

                    using (Stream os = httpWebRequest.GetRequestStream())
                    {
                        os.Write(bytes, 0, bytes.Length);
                    }
                }

                byte[] resultBytes;
                using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    resultBytes = ReadFully(webResponse.GetResponseStream());
                    // The response cookies are handed back so the caller can send them with its
                    // next request.
                    responseCookies = webResponse.Cookies;
                }

                // The body is decoded as UTF-8 whatever charset the server declares.
                string responseString = System.Text.Encoding.UTF8.GetString(resultBytes, 0, resultBytes.Length);

                PluginLogger.Instance().InfoFormat("Web response from: {0}, is: {1}", WriteToLogsWithoutPassword(address), responseString);

                return responseString;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Error getting web request from {0}", WriteToLogsWithoutPassword(address)), ex);
                throw;
            }

        }
        /// <summary>
        /// Masks the value after each "&amp;password=" up to the next '&amp;', e.g.
        /// "a=1&amp;password=x&amp;b=2" gives "a=1&amp;password=********&amp;b=2".
        /// </summary>
        private static string WriteToLogsWithoutPassword(string value)
        {
            var splittedString = value.Split(new string[] { "&password=" }, StringSplitOptions.RemoveEmptyEntries);
            if (splittedString.Length > 1)
            {
                string result = splittedString[0];

                foreach (var r in splittedString.Skip(1))
                {
                    result += "&password=********";
                    var nextIndexOfAnd = r.IndexOf('&');
                    if (nextIndexOfAnd > -1)
                    {
                        result += r.Substring(nextIndexOfAnd);
                    }
                }

                return result;
            }
            return value;
        }
        /// <summary>
        /// Copies the stream in 16 KB chunks until Read returns 0; the input stream is not closed
        /// here.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
