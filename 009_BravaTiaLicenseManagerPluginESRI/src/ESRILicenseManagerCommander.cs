/*
 * Queries an ArcGIS Online portal through its REST sharing API and packages the replies as license
 * output. Each operation decrypts the first host's credentials, builds an http or https base
 * address and generates a new token, which is sent with "f=json" in a shared parameter set.
 * ExecuteLicenseCommand fetches the purchases, pages through each listing's user entitlements and
 * fetches every listed user's sessions. It then joins the three kinds of reply into one
 * separator-delimited text for ESRIAnalyzer. RemoveLicense looks up a user's sessions on a listing
 * and asks the portal to terminate one of them.
 */
#region

using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.ESRI.Entities;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

#endregion

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    /// <summary>
    /// Esri license manager commander
    /// Allows you to execute esri commands like licenses and remove license
    /// </summary>
    internal class ESRILicenseManagerCommander : LicenseManagerCommander
    {
        /// <summary>
        /// Base parameter set asking the portal for JSON replies; each request copies it into its
        /// own dictionary, so this one is never modified.
        /// </summary>
        private static readonly Dictionary<string, string> _jsonFormatParam = new Dictionary<string, string>()
        {
            {"f", "json"}
        };

        /// <summary>
        /// additionalKey serves as the listing id for both the sessions lookup and the terminate
        /// call. The first session whose user name matches is terminated. First throws
        /// InvalidOperationException when nothing matches, and that is logged and rethrown. The
        /// result carries the portal's success flag and the raw reply text.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy checkoutPolicy, string additionalKey)
        {
            string server = _config.BaseServer.LMHosts[0].Hostname;
            var port = _config.BaseServer.LMHosts[0].Port.ToString();
            try
            {
                UserPassword userPassword = GetUserPassword();
                string serverAddress = GetServerAddress(server, userPassword);
                string restAddress = GetRestAddress(serverAddress);
                Dictionary<string, string> basicParams = GetBasicParams(userPassword, serverAddress, restAddress);

                var sessions = JSONHelper.Deserialise<ESRISessionResponse>(GetSessionsResponse(licenseInUse.LicenseUser.UserName, additionalKey, restAddress, basicParams));
                var selectedSession = sessions.Sessions.Where(x => x.Username == licenseInUse.LicenseUser.UserName).First();
                Dictionary<string, string> terminateParams = new Dictionary<string, string>(basicParams)
                {
                    {"username", licenseInUse.LicenseUser.UserName},
                    {"sessionId",selectedSession.SessionId  }
                };
                string removeLicenseResponse = HttpRequestExec.GetWebResponse(PluginLogger.Instance(), restAddress + "content/listings/" + additionalKey + "/terminateUserSession", terminateParams);


                var removeLicense = JSONHelper.Deserialise<ESRIRemoveLicenseResponse>(removeLicenseResponse);
                return new LicenseRemovalResponse(removeLicense.Success, removeLicenseResponse);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("Error executing remove license command on {0}:{1}", server, port), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Inserts the listing id and user name into the sessions path under the REST base and
        /// returns the raw reply text.
        /// </summary>
        private static string GetSessionsResponse(string userName, string listingId, string restAddress, Dictionary<string, string> basicParams)
        {
            var userSessionApi = String.Format("{0}content/listings/{1}/users/{2}/sessions", restAddress, listingId, userName);
            return HttpRequestExec.GetWebResponse(PluginLogger.Instance(), userSessionApi, basicParams);
        }

        /// <summary>
        /// Only the first configured host is queried. The output text has three parts joined by
        /// ResponseSeparator: the raw purchases reply, a LicensesUsages wrapper around every user
        /// entitlement page, and a Sessions wrapper around every sessions reply.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            string server = _config.BaseServer.LMHosts[0].Hostname;
            var serverAddress = string.Empty;
            try
            {
                UserPassword userPassword = GetUserPassword();
                serverAddress = GetServerAddress(server, userPassword);
                string restAddress = GetRestAddress(serverAddress);
                string licenseApi = String.Format("{0}portals/self/purchases", restAddress);
                Dictionary<string, string> basicParams = GetBasicParams(userPassword, serverAddress, restAddress);
                string licenseResponse = HttpRequestExec.GetWebResponse(PluginLogger.Instance(), licenseApi, basicParams);
                var licensesResponse = JSONHelper.Deserialise<ESRILicensesResponse>(licenseResponse);

                // Copies the token and format parameters and asks for 100 entries per page; the
                // start entry is set for each listing.
                Dictionary<string, string> usageParams = new Dictionary<string, string>(basicParams)
                {
                    {"num","100" }
                };

                List<string> usagesList = new List<string>(licensesResponse.Purchases.Count());
                List<string> sessionsList = new List<string>();

                foreach (var license in licensesResponse.Purchases)
                {
                    string currentEntitlement = String.Format("{0}content/listings/{1}/userEntitlements", restAddress, license.Listing.ItemId);
                    // Resets paging to 1 for each listing, because the previous listing's loop
                    // left start at -1.
                    SetStartUsageParam(usageParams, 1);
                    do
                    {
                        string usageResponse = HttpRequestExec.GetWebResponse(PluginLogger.Instance(), currentEntitlement, usageParams);
                        ESRIUsageResponse usage = JSONHelper.Deserialise<ESRIUsageResponse>(usageResponse);
                        // Stamping the provision id onto the page and reserializing it lets
                        // ESRIAnalyzer match usage entries to purchases.
                        usage.ProvisionId = license.Provision.ItemId;

                        usageResponse = JSONHelper.Serialize(usage);
                        usagesList.Add(usageResponse);

                        // The next request starts at the reply's NextStart. For example, a
                        // NextStart of 101 fetches the next 100 entries, and -1 ends the loop once
                        // this page's users are processed.
                        SetStartUsageParam(usageParams, usage.NextStart);

                        foreach (var entitlementUsage in usage.UserEntitlements)
                        {
                            // One sessions request for each user on the page; it uses basicParams,
                            // so no paging parameters are sent.
                            string sessionResponse = GetSessionsResponse(entitlementUsage.Username, license.Listing.ItemId, restAddress, basicParams);
                            var sessions = JSONHelper.Deserialise<ESRISessionResponse>(sessionResponse);

                            // Only non-empty replies get the listing id and the user's entitlement
                            // names stamped in; empty replies are kept as received.
                            if (sessions.Sessions.Count > 0)
                            {
                                sessions.ProvisionId = license.Listing.ItemId;
                                sessions.Entitlements = entitlementUsage.Entitlements;
                                sessionResponse = JSONHelper.Serialize(sessions);
                            }


                            sessionsList.Add(sessionResponse);
                        }

                    } while (usageParams["start"] != "-1");
                }

                var logsData = new List<LogData>();

                var userEntitlements = String.Join(",", usagesList);
                var sessionsInfo = String.Join(",", sessionsList);
                // The wrappers are built by string concatenation, so every joined element must
                // already be a complete JSON value.
                string totalJson = "{\"LicensesUsages\":[" + userEntitlements + "]}";
                string sessionJson = "{\"Sessions\":[" + sessionsInfo + "]}";
                string separator = LicenseOutputResponse.ResponseSeparator;

                var result = String.Format("{1}{0}{2}{0}{3}", separator, licenseResponse, totalJson, sessionJson);
                // The combined text is served to the analyzer from memory as UTF-8.
                StreamReader stream = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(result)));

                var header = "******************************* Esri OUTPUT *******************************";
                PluginLogger.Instance().Debug($"{header}\r\n{result}\r\n{header}");

                LicenseOutput output = new CompositeLicenseOutput();
                output.OutputStream = stream;
                (output as CompositeLicenseOutput).LogsData = logsData;
                output.Result = new OutputState() { Key = Plugin.Common.Enums.OutputStateKey.Success, Message = "" };
                SetOutputHost(ref output, _config.BaseServer.LMHosts[0]);
                return output;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("Error executing license command on {0}", server), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Appends the portal's REST path; callers append endpoint names directly because the
        /// result ends with a slash.
        /// </summary>
        private static string GetRestAddress(string serverAddress)
        {
            return serverAddress + "/sharing/rest/";
        }

        private static string GetServerAddress(string server, UserPassword userPassword)
        {
            // IsSecureConnection picks the https scheme, otherwise http, placed in front of the
            // host name.
            return String.Format("http{1}://{0}", server, userPassword.IsSecureConnection ? "s" : string.Empty);

        }

        /// <summary>
        /// Credentials come from the first host's encrypted LoginPassword value.
        /// </summary>
        private UserPassword GetUserPassword()
        {
            return UserPassword.Decrypt(_config.BaseServer.LMHosts[0].LoginPassword);
        }

        /// <summary>
        /// Each call generates a new token, so callers build these parameters once and reuse them
        /// for every request in that operation.
        /// </summary>
        private static Dictionary<string, string> GetBasicParams(UserPassword userPassword, string serverAddress, string restAddress)
        {
            return new Dictionary<string, string>(_jsonFormatParam)
            {
                { "token", GenerateToken(userPassword ,serverAddress, restAddress) }
            };
        }

        /// <summary>
        /// Sends the user name, the password and the server address as referer to generateToken,
        /// and returns only the token from the reply.
        /// </summary>
        private static string GenerateToken(UserPassword userPassword, string serverAddress, string restAddress)
        {
            string loginApi = String.Format("{0}generateToken", restAddress);
            Dictionary<string, string> loginParams = new Dictionary<string, string>(_jsonFormatParam)
            {
                {"username",userPassword.User },
                {"password", userPassword.Password },
                {"referer",serverAddress }
            };

            var tokenResponse = HttpRequestExec.GetJsonFromWeb<TokenResponse>(PluginLogger.Instance(), loginApi, loginParams);
            return tokenResponse.Token;
        }

        /// <summary>
        /// Stores start as a string in the shared dictionary; the paging loop compares that string
        /// with "-1" to stop.
        /// </summary>
        private static void SetStartUsageParam(Dictionary<string, string> usageParams, int start = 1)
        {
            usageParams["start"] = start.ToString();
        }
    }
}
