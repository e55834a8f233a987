/*
 * Talks to the server's web interface and returns the result as a CompositeLicenseOutput. It logs
 * in by scraping an anti-forgery token from the login page, then uses the session cookies to fetch
 * the licenses, one lease list per license and today's lease log, and finally logs out. Removal
 * also logs in, posts a force-release for one lease ID and logs out. Every call targets the first
 * configured host. The URL templates leave the host {0}, the port {1} and the {2} slot after http
 * to HttpRequestExec, which also receives the secure-connection flag.
 */
using BravaTia.LicenseManager.Plugin.Altium.Altium;
using BravaTia.LicenseManager.Plugin.Altium.JSON;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using BravaTia.LicenseManager.Plugin.Altium.JSON.Entities;

namespace BravaTia.LicenseManager.Plugin.Altium
{
    internal class AltiumLicenseManagerCommander : LicenseManagerCommander
    {
        /// <summary>
        /// Used both for the GET that supplies the token and for the POST that sends the
        /// credentials.
        /// </summary>
        private const string BaseLoginUrl = @"http{2}://{0}:{1}/shell/Account/Login";
        /// <summary>
        /// Marker text that precedes the token value in the login page; the token runs from the end
        /// of the marker to the next double quote.
        /// </summary>
        private const string RequestVerificationTokenString = @"__RequestVerificationToken"" type=""hidden"" value=""";
        private const string BaseLicensesUrl = @"http{2}://{0}:{1}/licensemanagerui/api/GetLicenses?expandedLicenseId=";
        private const string BaseLicensesLeaseUrl = @"http{2}://{0}:{1}/licensemanagerui/api/GetLicenseLeases?licenseId=";
        private const string BaseLicensesLeaseLogUrl = @"http{2}://{0}:{1}/licensemanagerui/LicensesUsageDashboard/GetLeasesLog";
        private const string logoutUrl = @"http{2}://{0}:{1}/usermanagement/Account/LogOut";
        private const string removeLicenseUrl = @"http{2}://{0}:{1}/licensemanagerui/api/ForceReleaseLicenseLease";
        /// <summary>
        /// The lease ID travels in licenseInUse.Password. Neither response body is inspected, so
        /// success is reported whenever no exception is thrown. An exception's message is returned
        /// with Succeded still false. An empty ID returns "Lease ID is empty" without any network
        /// call.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            var result = new LicenseRemovalResponse(false, string.Empty);
            try
            {
                var licenceLeaseId = licenseInUse.Password;
                if (!string.IsNullOrEmpty(licenceLeaseId))
                {
                    var server = _config.BaseServer.LMHosts[0].Hostname;
                    var port = _config.BaseServer.LMHosts[0].Port.ToString();
                    var userPassword = UserPassword.Decrypt(_config.BaseServer.LMHosts[0].LoginPassword);
                    var userPasswordString = userPassword.ToString();
                    var cookie = Login(server, port, userPasswordString, userPassword.IsSecureConnection);
                    CookieCollection collection = new CookieCollection();
                    var postData = "licenseLeaseId=" + licenceLeaseId;
                    var responseData = HttpRequestExec.GetWebResponse(cookie, removeLicenseUrl, server, port, userPassword.IsSecureConnection, out collection, postData);
                    var logoutResponseData = HttpRequestExec.GetWebResponse(cookie, logoutUrl, server, port, userPassword.IsSecureConnection, out collection, string.Empty);
                    result = new LicenseRemovalResponse(true, $"License {licenceLeaseId} released");
                }
                else
                {
                    result.Succeded = false;
                    result.Message = "Lease ID is empty";
                }
            }
            catch (Exception e)
            {
                result.Message = e.Message;
            }
            return result;
        }
        /// <summary>
        /// GETs the login page with an empty container, extracts the token and copies the returned
        /// cookies into a fresh container. It then POSTs the credentials with the token and returns
        /// that container. The POST's response body and returned collection are not used.
        /// </summary>
        private CookieContainer Login(string server, string port, string userPasswordString, bool isSecureConnection)
        {
            var cookieContainer = new CookieContainer();

            var collection = new CookieCollection();
            var responseString = HttpRequestExec.GetWebResponse(cookieContainer, BaseLoginUrl, server, port, isSecureConnection, out collection);
            // If the marker is missing, IndexOf gives -1, so the start lands at the marker length
            // minus one and the extracted text is not the token.
            var verificationTokenStartIndex = responseString.IndexOf(RequestVerificationTokenString) + RequestVerificationTokenString.Length;
            var verificationTokenEndIndex = responseString.IndexOf('"', verificationTokenStartIndex);
            var verificationToken = responseString.Substring(verificationTokenStartIndex, verificationTokenEndIndex - verificationTokenStartIndex);
            var newCookieContainer = new CookieContainer();
            foreach (Cookie cookie in collection)
            {
                newCookieContainer.Add(cookie);
            }

            // userPasswordString supplies the leading form fields, since everything after it is
            // appended with "&".
            var postData = userPasswordString + @"&RememberMe=false&UseWindowsSessionCred=false&UseExtraOptions=true&ExtraOptions=1&X-Requested-With=XMLHttpRequest&__RequestVerificationToken=" + verificationToken;
            var responseData = HttpRequestExec.GetWebResponse(newCookieContainer, BaseLoginUrl, server, port, isSecureConnection, out collection, postData);

            return newCookieContainer;
        }
        /// <summary>
        /// Order matters: login, licenses, leases, log, logout, then packaging. The two UTC start
        /// times are taken just before the licenses request and just before the lease loop. Any
        /// exception is logged with host:port and rethrown, so a failure before logout skips the
        /// logout.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            var server = _config.BaseServer.LMHosts[0].Hostname;
            var port = _config.BaseServer.LMHosts[0].Port.ToString();
            try
            {
                var userPassword = UserPassword.Decrypt(_config.BaseServer.LMHosts[0].LoginPassword);
                var userPasswordString = userPassword.ToString();
                var loginCookie = Login(server, port, userPasswordString, userPassword.IsSecureConnection);
                CookieCollection cookieCollection;
                var licenseRequestStartTimeUtc = DateTime.UtcNow;
                // The URL ends in "expandedLicenseId=" and no value is appended.
                var licensesResponse = HttpRequestExec.GetWebResponse(loginCookie, BaseLicensesUrl, server, port, userPassword.IsSecureConnection, out cookieCollection, string.Empty);
                var licensesObject = JSONHelper.Deserialise<AltiumLicensesResponse>(licensesResponse);

                var licenseLeaseResponseString = GetLeaseResponse(licensesObject, loginCookie, server, port, userPassword, out var leaseRequestStartTimeUtc);
                var licenseLeasesLogResponse = GetLogsResponse(loginCookie, server, port, userPassword);
                var logoutResponseData = HttpRequestExec.GetWebResponse(loginCookie, logoutUrl, server, port, userPassword.IsSecureConnection, out cookieCollection, string.Empty);
                
                var licenseOutputData = GetLicenseOutputData(licenseRequestStartTimeUtc, leaseRequestStartTimeUtc, licensesResponse, licenseLeaseResponseString, licenseLeasesLogResponse);

                SetOutputHost(ref licenseOutputData, _config.BaseServer.LMHosts[0]);

                return licenseOutputData;
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error($"Error executing license command on {server}:{port}", e);
                throw;
            }
        }

        /// <summary>
        /// DateFrom is today's local midnight in the configured timezone, converted to UTC,
        /// formatted as RFC 1123 ("r") and URL-encoded. The Replace uppercases the encoded colons
        /// that UrlEncode writes in lowercase. Example: at 09:30 local time in a zone two hours
        /// ahead of UTC, local midnight becomes 22:00 UTC of the previous day. DateTo is left
        /// empty, and entries are sorted ascending by ActionTime.
        /// </summary>
        private string GetLogsResponse(CookieContainer loginCookie, string server, string port, UserPassword userPassword)
        {
            DateTime toDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _config.Timezone);
            string dateFrom = HttpUtility.UrlEncode(TimeZoneInfo.ConvertTimeToUtc(toDate.Date, _config.Timezone).ToString("r")).Replace("%3a", "%3A");
            var pageSize = 5000;
            var allLicenseLeasesLogResponses = new List<string>();

            var baseData = $"LicenseGuids=&IsExcludeLicenseGuids=false&GroupGuids=&IsExcludeGroupGuids=false&UserGuids=&IsExcludeUserGuids=false&DateFrom={dateFrom}&DateTo=&SortFields=ActionTime&SortOrder=ASC&&PageSize={pageSize}&NeedCount=true";
            string postData = baseData + "&PageIndex=1";

            CookieCollection cookieCollection;

            var firstLicenseLogResponse = HttpRequestExec.GetWebResponse(loginCookie, BaseLicensesLeaseLogUrl, server, port, userPassword.IsSecureConnection, out cookieCollection, postData);

            allLicenseLeasesLogResponses.Add(firstLicenseLogResponse);

            var eventsCountToken = @"""LeaseEventsCount""";

            var eventsCountIndex = firstLicenseLogResponse.LastIndexOf(eventsCountToken);

            // The total is read from the raw text: the text after the last "LeaseEventsCount" key,
            // skipping one character, with spaces and colons trimmed from its start and braces and
            // commas from its end. Parsing works only when the count is the last value. Example:
            // ..."LeaseEventsCount":12345}} gives 12345. If the key is missing or parsing fails,
            // only the first page is kept.
            if (eventsCountIndex > -1 && int.TryParse(firstLicenseLogResponse.Substring(eventsCountIndex + 1 + eventsCountToken.Length).TrimStart(' ', ':').TrimEnd('}', ','), out var eventsCount))
            {
                // This is a ceiling division. Example: 12345 events give 2 pages with a remainder
                // of 2345, so 3 pages, and pages 2 and 3 are fetched below.
                var requiredPages = eventsCount / pageSize;
                if (eventsCount % pageSize > 0)
                {
                    requiredPages++;
                }

                for(var pageIndex = 2; pageIndex <= requiredPages; pageIndex++)
                {
                    postData = baseData + "&PageIndex=" + pageIndex;
                    allLicenseLeasesLogResponses.Add(HttpRequestExec.GetWebResponse(loginCookie, BaseLicensesLeaseLogUrl, server, port, userPassword.IsSecureConnection, out cookieCollection, postData));
                }
            }

            return AltiumLicenseManagerAnalyzer.JoinAllLeasesResponse(allLicenseLeasesLogResponses);
        }

        /// <summary>
        /// Makes one GET per license and joins the raw bodies into {"Leases":[...]}, which matches
        /// ListOfLeases, so each body must be a JSON array of leases. With zero licenses the result
        /// is {"Leases":[]}. The timestamp is taken before the first request.
        /// </summary>
        private string GetLeaseResponse(AltiumLicensesResponse licenseObject, CookieContainer loginCookie, string server, string port, UserPassword userPassword, out DateTime leaseRequestStartTimeUtc)
        {
            CookieCollection collection;
            List<string> responseStrings = new List<string>(licenseObject.Licenses.Count());
            leaseRequestStartTimeUtc = DateTime.UtcNow;

            foreach (var license in licenseObject.Licenses)
            {
                var responseString = HttpRequestExec.GetWebResponse(loginCookie, BaseLicensesLeaseUrl + license.Id, server, port, userPassword.IsSecureConnection, out collection);
                responseStrings.Add(responseString);
            }

            var response = string.Join(",", responseStrings);

            return "{\"Leases\":[" + response + "]}";
        }

        /// <summary>
        /// Wraps the three JSON strings in AltiumMergedOutputData, which parses them, and
        /// serializes it into a UTF-8 stream. Separately, the log text is converted into LogsData
        /// using the base server's status date and the first host's ID. The output is marked
        /// Success. Any error is logged and rethrown.
        /// </summary>
        public LicenseOutput GetLicenseOutputData(DateTime licenseRequestStartTimeUtc, DateTime leaseRequestStartTimeUtc,  string licensesResponse, string allLeasesJson, string licenseLeasesLogResponse)
        {
            var customOutputResponse =
                new JSON.AltiumMergedOutputData(licenseRequestStartTimeUtc, leaseRequestStartTimeUtc, licensesResponse, allLeasesJson, licenseLeasesLogResponse);
            LicenseOutput result = null;
            try
            {
                string serializedOutputResponse = JSONHelper.Serialize(customOutputResponse);
                // The reader is handed over inside the output and is not disposed here.
                var outputResponseAsStream = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(serializedOutputResponse)));
                var allLogs = AltiumConverter.ConvertLogs(licenseLeasesLogResponse, _config.BaseServer.StatusDateUTC, _config.BaseServer.LMHosts[0].ID);
                result = new CompositeLicenseOutput()
                {
                    OutputStream = outputResponseAsStream,
                    LogsData = allLogs,
                    Result = new OutputState() { Key = Common.Enums.OutputStateKey.Success, Message = "" }
                };
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Can't genereate license output data", e);
                throw;
            }
            
            return result;
        }
    }
}
