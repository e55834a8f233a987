/*
 * Defines the HTTP call that both license services depend on. A request is sent with the given
 * method and cookies, the body comes back as a string, and the raw HttpWebResponse is handed back
 * through the out parameter. Body parameters, headers and redirect handling are optional, and the
 * shown callers pass only the required arguments.
 */
using System.Collections.Generic;
using System.Net;
using HtmlAgilityPack;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils
{    
    public interface IHttpRequestExecAutodesk
    {
        /// <summary>
        /// Callers supply the URL together with the server, port and secure flag, and they receive
        /// the body text ready for JSONHelper.Deserialise.
        /// </summary>
        string GetWebResponse(HttpRequestExecAutodesk.HttpMethod method, CookieContainer cookies, string baseUrl, string server, string port, bool isSecureConnection, out HttpWebResponse httpWebResponse, Dictionary<string, string> bodyParams = null, Dictionary<string, string> headers = null, bool allowRedirect = true);
    }
}
