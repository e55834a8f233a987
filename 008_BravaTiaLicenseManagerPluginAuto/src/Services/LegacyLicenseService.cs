/*
 * Fetches legacy contract and user data over HTTP through the injected client and deserialises
 * each body with JSONHelper. The steps depend on each other in order. GetContracts runs first,
 * then GetLegacyContactRefNo takes the contact guid from the first contract, and that value fills
 * the last path segment of the users URL in GetUsers. Each method logs any exception and returns
 * null in that case, so callers must check every result before the next step.
 */
using System;
using System.Linq;
using System.Net;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages.Legacy;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.Services
{
    public class LegacyLicenseService
    {
        /// <summary>
        /// Every request of this service goes through this client, which is supplied once in the
        /// constructor.
        /// </summary>
        private readonly IHttpRequestExecAutodesk _httpClient;
        
        /// <summary>
        /// The URL templates share placeholders: {0} is the server, {1} is the port, and {2} is
        /// empty or "s" to pick http or https.
        /// </summary>
        private const string LegacyLicensesListUrl =
            "http{2}://{0}:{1}/service/entitlement/v2/primary-entitlements/search";

        private const string LegacyContractsListUrl = "http{2}://{0}:{1}/service/gce/legacy";

        /// <summary>
        /// The extra {3} placeholder takes the contact ref returned by GetLegacyContactRefNo.
        /// </summary>
        private const string LegacyUsersListUrl = "http{2}://{0}:{1}/service/userManagement/userlist.json/{3}";

        public LegacyLicenseService(IHttpRequestExecAutodesk httpClient)
        {
            _httpClient = httpClient;
        }

        public LegacyContractsResponse GetContracts(CookieContainer loginCookies, string server, string port, bool isSecureConnection)
        {
            // Stays null if the request or the deserialisation throws, and that null is what the
            // caller receives.
            LegacyContractsResponse response = null;

            try
            {
                HttpWebResponse http;

                response = JSONHelper.Deserialise<LegacyContractsResponse>(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, loginCookies, LegacyContractsListUrl, server, port, isSecureConnection, out http));

                return response;
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed here. Control falls through to the final
                // return, which yields null.
                _logger.Error("Can't get legacy contracts licenses", e);
            }

            return response;
        }

        public LegacyUsersResponse GetUsers(CookieContainer loginCookies, string server, string port, bool isSecureConnection, string contactRefNo)
        {
            LegacyUsersResponse response = null;

            try
            {
                // Example: a secure call turns http{2} into https, puts the server and port in
                // place, and appends the contact ref as the last path segment. string.Format
                // renders a null ref as an empty segment.
                string url = string.Format(LegacyUsersListUrl, server, port, isSecureConnection ? "s" : "", contactRefNo);

                HttpWebResponse http;

                response = JSONHelper.Deserialise<LegacyUsersResponse>(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, loginCookies, url, server, port, isSecureConnection, out http));

                return response;
            }
            catch (Exception e)
            {
                // As in GetContracts, the error is logged and not rethrown, so a failed call
                // yields null.
                _logger.Error("Can't get legacy users", e);
            }

            return response;
        }

        /// <summary>
        /// Takes the contact ref from an already fetched contracts reply, so GetContracts must run
        /// first.
        /// </summary>
        public string GetLegacyContactRefNo(LegacyContractsResponse contractsResponse)
        {
            string contactRefNo = null;

            try
            {
                // Every step is null-conditional. A null reply, a missing level or an empty
                // contract list (FirstOrDefault gives null) therefore yields null instead of
                // throwing. Only the first contract's contact is read, even when there are several
                // contracts.
                contactRefNo = contractsResponse?.listOfContract?.value?.contract?.FirstOrDefault()?.endUserContactRef?.guid?.value;
            }
            catch (Exception e)
            {
                _logger.Error("Can't get Contact ref no", e);
            }

            return contactRefNo;
        }

        /// <summary>
        /// A static logger shared by every instance. Static initialisation runs before first use,
        /// so its place at the end of the class does not matter.
        /// </summary>
        private static readonly log4net.ILog _logger = PluginLogger.Instance();
    }
}
