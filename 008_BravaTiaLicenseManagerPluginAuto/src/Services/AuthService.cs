using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.Services
{
    /// <summary>
    /// Signs in on the accounts host with its login form and hands back the cookies of the session
    /// on the licenses host.
    /// </summary>
    public class AuthService
    {
        private readonly IHttpRequestExecAutodesk _httpClient;

        private const string LoginUrl = "http{2}://{0}:{1}/Authentication/LogOn";
        private const string ServerUrl = "http{2}://{0}:{1}";

        public AuthService(IHttpRequestExecAutodesk httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Posts the login form's hidden fields with the credentials; the accounts host answers a good
        /// login with a redirect to the licenses host (which sets the session cookies) and a wrong one
        /// with the form again, whose error text is thrown.
        /// </summary>
        public CookieContainer Login(string accountsServer, string accountsPort, string licensesServer, string licensesPort, string user, string password, bool isSecureConnection)
        {
            var cookies = new CookieContainer();
            HttpWebResponse http;

            var loginPage = new HtmlDocument();
            loginPage.LoadHtml(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, cookies, LoginUrl, accountsServer, accountsPort, isSecureConnection, out http));
            var form = loginPage.DocumentNode.SelectSingleNode("//form");
            var fields = form.SelectNodes(".//input[@type='hidden']")?.ToDictionary(i => i.GetAttributeValue("name", ""), i => i.GetAttributeValue("value", "")) ?? new Dictionary<string, string>();
            fields["UserName"] = user;
            fields["Password"] = password;

            var reply = new HtmlDocument();
            reply.LoadHtml(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.POST, cookies, ServerUrl + form.GetAttributeValue("action", ""), accountsServer, accountsPort, isSecureConnection, out http, fields, allowRedirect: false));
            var location = http.Headers[HttpResponseHeader.Location];
            if (string.IsNullOrEmpty(location))
            {
                var error = reply.DocumentNode.SelectSingleNode("//*[contains(@class,'error')]");
                throw new Exception(HtmlEntity.DeEntitize(error?.InnerText.Trim() ?? "Autodesk login failed"));
            }

            // The redirect names the licenses host; it is followed there so that host sets its cookies.
            _httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, cookies, ServerUrl + new Uri(location).PathAndQuery, licensesServer, licensesPort, isSecureConnection, out http);
            return cookies;
        }
    }
}
