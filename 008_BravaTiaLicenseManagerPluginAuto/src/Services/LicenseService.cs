/*
 * Fetches the current license data over HTTP through the injected client: entitlement pools,
 * tenant users and subscriptions. Each reply is deserialised with JSONHelper. GetLicenseOutputData
 * then merges those lists with the legacy contracts and users into a single JSON stream for the
 * plugin output. Unlike LegacyLicenseService, each fetch here logs and rethrows, so a failure
 * stops the caller instead of yielding null. GetSessions pages through the users endpoint, and the
 * other two make one request each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.Services
{
    public class LicenseService
    {
        /// <summary>
        /// The shared client for all three fetches, set once in the constructor.
        /// </summary>
        private readonly IHttpRequestExecAutodesk _httpClient;
        
        /// <summary>
        /// The trailing "_=" expects a value, and GetLicenses appends DateTime.Now.Ticks. Each
        /// request then has a distinct query string, a common way to keep cached replies from being
        /// reused.
        /// </summary>
        private const string BaseLicensesUrl = "http{2}://{0}:{1}/service/aum/tenant/entitlement-pools?_=";
        private const string BaseSessionsUrl = "http{2}://{0}:{1}/service/aum/tenant/users";
        /// <summary>
        /// The subscriptions URL has no "_=" parameter, so repeated calls send an identical query
        /// string.
        /// </summary>
        private const string BaseSubscriptionUrl = "http{2}://{0}:{1}/service/subscription/v1/subscriptions";

        public LicenseService(IHttpRequestExecAutodesk httpClient)
        {
            _httpClient = httpClient;
        }       

        public LicensesResponse GetLicenses(CookieContainer loginCookies, string server, string port,
            bool isSecureConnection)
        {
            try
            {
                HttpWebResponse http;

                // The tick value is taken at call time and concatenated onto the base template
                // before it is handed to the client with server, port and the secure flag.
                return JSONHelper.Deserialise<LicensesResponse>(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, loginCookies,BaseLicensesUrl + DateTime.Now.Ticks, server, port, isSecureConnection, out http));
            }
            catch (Exception e)
            {
                // The exception is logged and then rethrown with "throw;", which keeps its
                // original stack trace for the caller.
                _logger.Error("Can't get licenses", e);
                throw;
            }
        }

        /// <summary>
        /// Gathers all tenant users by requesting pages of 50 until the running count reaches the
        /// totalCount of the last reply.
        /// </summary>
        public List<User> GetSessions(CookieContainer loginCookies, string server, string port, bool isSecureConnection)
        {
            try
            {
                HttpWebResponse http;

                // Page size. The offset advances by this amount after each page, so successive
                // offsets are 0, 50, 100 and so on.
                int limit = 50;
                int offset = 0;

                var sessions = new List<User>();

                SessionsResponse response;

                do
                {
                    // The sort parameter is percent-encoded: %2B is "+" and %2C is a comma. It
                    // asks for ascending order by firstName and then lastName, so page boundaries
                    // stay consistent across requests.
                    var latestUrl = $"{BaseSessionsUrl}?limit={limit}&offset={offset}&sort=%2BfirstName%2C%2BlastName&_=" + DateTime.Now.Ticks;

                    response = JSONHelper.Deserialise<SessionsResponse>(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, loginCookies,latestUrl + DateTime.Now.Ticks, server, port, isSecureConnection, out http));

                    // A reply without a users list makes this loop throw. That exception is logged
                    // and rethrown by the catch below.
                    foreach (var user in response.users)
                    {
                        sessions.Add(user);
                    }

                    // The do-while always makes at least one request, so a totalCount of 0 costs
                    // one call. Example: with a totalCount of 120, pages are fetched at offsets 0,
                    // 50 and 100, and the loop stops once 120 users are held.
                    offset += limit;
                } while (response.metadata.totalCount > sessions.Count);

                return sessions;
            }
            catch (Exception e)
            {
                // Users gathered before a failure are discarded, because the exception propagates
                // and nothing is returned.
                _logger.Error("Can't get sessions", e);
                throw;
            }
        }

        public SubscriptionsResponse GetSubscriptions(CookieContainer loginCookies, string server, string port,
            bool isSecureConnection)
        {
            try
            {
                HttpWebResponse http;

                // A single request without paging. Whatever list the reply holds is returned as
                // deserialised.
                return JSONHelper.Deserialise<SubscriptionsResponse>(_httpClient.GetWebResponse(HttpRequestExecAutodesk.HttpMethod.GET, loginCookies, BaseSubscriptionUrl, server, port, isSecureConnection, out http));
            }
            catch (Exception e)
            {
                _logger.Error("Can't get subscriptions", e);
                throw;
            }
        }

        /// <summary>
        /// Static and needs no client, so it can run after all five lists are fetched by either
        /// service. Any argument may be null and is simply placed on the merged object.
        /// </summary>
        public static LicenseOutput GetLicenseOutputData(List<EntitlementPool> licenses,
            List<User> sessions, List<Subscription> subscriptions, List<LegacyContract> legacyContracts, List<LegacyUser> legacyUsers)
        {
            var data = new MergedOutputData
            {
                Licenses = licenses,
                Sessions = sessions,
                Subscriptions = subscriptions,
                LegacyContracts = legacyContracts,
                LegacyUsers = legacyUsers
            };

            try
            {
                // Serialises the merged data, encodes the JSON as UTF-8 bytes and wraps them in a
                // StreamReader over a MemoryStream. The reader goes to the caller through
                // OutputStream, and the caller owns it from then on.
                var json = JSONHelper.Serialize(data);
                var stream = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(json)));

                // The result is always Success with an empty message. Failures never reach this
                // point, because they are logged and rethrown.
                return new LicenseOutput
                {
                    OutputStream = stream,

                    Result = new OutputState()
                    {
                        Key = Common.Enums.OutputStateKey.Success,
                        Message = ""
                    }
                };
            }
            catch (Exception e)
            {
                _logger.Error("Can't genereate license output data", e);
                throw;
            }
        }

        /// <summary>
        /// A static logger shared by every instance, initialised before first use.
        /// </summary>
        private static readonly log4net.ILog _logger = PluginLogger.Instance();
    }
}
