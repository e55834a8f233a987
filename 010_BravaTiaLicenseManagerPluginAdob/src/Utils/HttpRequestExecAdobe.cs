/*
 * Sends one request to a ready URL, with an optional Referer, any of three methods (PATCH
 * included), and a body as either a form or JSON. It returns the body read as UTF-8 and passes the
 * response back through the out parameter. TokenService relies on error statuses coming back here
 * as responses instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BravaTia.LicenseManager.Plugin.Execute.Tools;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.Utils
{
    /// <summary>
    /// Sends one request with the given cookies and headers. An error status does not throw: its
    /// response and body come back like any other, for the caller to judge.
    /// </summary>
    public class HttpRequestExecAdobe : IHttpRequestExecAdobe
    {
        public enum HttpMethod
        {
            GET,
            POST,
            PATCH
        }

        /// <summary>
        /// Chooses how bodyParams are encoded; Form is the default.
        /// </summary>
        public enum ContentType
        {
            Form,
            JSON
        }

        public string GetWebResponse(HttpMethod method, CookieContainer cookies, string url, out HttpWebResponse httpWebResponse,
            Dictionary<string, string> bodyParams = null, Dictionary<string, string> headers = null,
            bool allowRedirect = true, string referer = null, ContentType contentType = ContentType.Form)
        {
            PluginLogger.Instance().InfoFormat("Sending {0} request to: {1}", method, url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.ToString();
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = allowRedirect;
            // A null referer leaves the header unset.
            request.Referer = referer;
            if (headers != null)
            {
                foreach (var header in headers)
                    request.Headers[header.Key] = header.Value;
            }
            if (bodyParams != null)
            {
                string body;
                if (contentType == ContentType.JSON)
                {
                    request.ContentType = "application/json";
                    // The body is a flat object of string values, such as {"a":"1"}; a string
                    // dictionary cannot express nested values.
                    body = JSONHelper.Serialize(bodyParams);
                }
                else
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    // Same form encoding as the other executor: {a: "x y", b: null} gives
                    // a=x%20y&b=.
                    body = string.Join("&", bodyParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                // The body has to be written before GetResponse is called.
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                httpWebResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // The error response becomes the result, so the caller can read its status code
                // and error body.
                httpWebResponse = (HttpWebResponse)e.Response;
            }
            using (var reader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
