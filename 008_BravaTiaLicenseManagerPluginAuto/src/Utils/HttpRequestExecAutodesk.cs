/*
 * Fills a URL template and sends one GET or POST through HttpWebRequest, sharing the caller's
 * cookie container. It returns the body read as UTF-8 and passes the raw response back through the
 * out parameter. AuthService uses that response to read the Location header after a POST sent with
 * redirects turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils
{
    /// <summary>
    /// Sends one request with the given cookies. baseUrl may hold {0} server, {1} port and {2} "s"
    /// for a secure connection; body parameters are sent as a form.
    /// </summary>
    public class HttpRequestExecAutodesk : IHttpRequestExecAutodesk
    {
        public enum HttpMethod
        {
            GET,
            POST
        }

        public string GetWebResponse(HttpMethod method, CookieContainer cookies, string baseUrl, string server, string port, bool isSecureConnection, out HttpWebResponse httpWebResponse, Dictionary<string, string> bodyParams = null, Dictionary<string, string> headers = null, bool allowRedirect = true)
        {
            var url = string.Format(baseUrl, server, port, isSecureConnection ? "s" : "");
            PluginLogger.Instance().InfoFormat("Sending {0} request to: {1}", method, url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.ToString();
            // The shared container is what carries cookies from one call to the next, such as from
            // the login redirect into later requests.
            request.CookieContainer = cookies;
            // With false, a redirect response is returned as is, so the caller can read its
            // Location header.
            request.AllowAutoRedirect = allowRedirect;
            if (headers != null)
            {
                foreach (var header in headers)
                    request.Headers[header.Key] = header.Value;
            }
            if (bodyParams != null)
            {
                request.ContentType = "application/x-www-form-urlencoded";
                // Each key and value is percent-escaped, pairs are joined by &, and a null value
                // is sent empty; {a: "x y", b: null} gives a=x%20y&b=.
                var bytes = Encoding.UTF8.GetBytes(string.Join("&", bodyParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? ""))));
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            // Nothing catches WebException here, so an error status reaches the caller as an
            // exception.
            httpWebResponse = (HttpWebResponse)request.GetResponse();
            using (var reader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
