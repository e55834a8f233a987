using System.Net;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.Utils
{
    /// <summary>
    /// The executor behind every LicenseService request. Body parameters are sent as a form by
    /// default, and as JSON when contentType says so.
    /// </summary>
    public interface IHttpRequestExecAdobe
    {
        /// <summary>
        /// Returns the string that returned in the response
        /// </summary>
        /// <param name="method">Http Method to be used</param>
        /// <param name="url">url to send</param>
        /// <returns>the response string</returns>
        string GetWebResponse(HttpRequestExecAdobe.HttpMethod method, CookieContainer cookies, string url, out HttpWebResponse httpWebResponse,
            System.Collections.Generic.Dictionary<string, string> bodyParams = null,
            System.Collections.Generic.Dictionary<string, string> headers = null,
            bool allowRedirect = true, string referer = null,
            HttpRequestExecAdobe.ContentType contentType = HttpRequestExecAdobe.ContentType.Form);
    }
}
