/*
 * Posts a password-grant form to the IMS token endpoint through HttpRequestExecAdobe, which
 * returns error responses instead of throwing, so Login checks the status itself. A 200 body is
 * parsed as TokenJSON and converted to a Token; any other body is parsed as ImsError.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using BravaTia.LicenseManager.Plugin.AdobeCloud.JSON;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Models;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Utils;
using BravaTia.LicenseManager.Plugin.Execute.Tools;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.Services
{
    /// <summary>
    /// Signs in on Adobe IMS with the admin's user and password and gives the bearer token with the
    /// admin's organization.
    /// </summary>
    public class TokenService
    {
        private const string TokenUrl = "http{0}://{1}/ims/token/v1";

        private readonly IHttpRequestExecAdobe _httpClient;

        public TokenService(IHttpRequestExecAdobe httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// A refused login throws IMS's error description.
        /// </summary>
        public Token Login(string imsHost, bool requireHttps, string apiKey, string user, string password)
        {
            // The API key doubles as client_id; scope asks for AdobeID, openid, organization
            // reading and role info.
            var bodyParams = new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "client_id", apiKey },
                { "username", user },
                { "password", password },
                { "scope", "AdobeID,openid,read_organizations,additional_info.roles" }
            };
            // A fresh cookie container is used, so no cookie from this login reaches later calls,
            // which get the token instead.
            string response = _httpClient.GetWebResponse(HttpRequestExecAdobe.HttpMethod.POST, new CookieContainer(),
                string.Format(TokenUrl, requireHttps ? "s" : "", imsHost), out HttpWebResponse http, bodyParams);
            // Any status other than 200 counts as failure, other 2xx codes included, and the body
            // is then read as IMS's error JSON.
            if (http.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Adobe login failed: " + JSONHelper.Deserialise<ImsError>(response).error_description);
            }
            return Token.ConvertFromTokenJSON(JSONHelper.Deserialise<TokenJSON>(response));
        }

        /// <summary>
        /// Property names match the JSON keys exactly, which is why they keep snake_case without
        /// DataMember names.
        /// </summary>
        [DataContract]
        public class ImsError
        {
            [DataMember]
            public string error { get; set; }

            [DataMember]
            public string error_description { get; set; }
        }
    }
}
