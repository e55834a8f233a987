/*
 * Fetches Autodesk Cloud license data over REST and packages it as a LicenseOutput for the
 * analyzer. ExecuteLicenseCommand decrypts the stored credentials and logs in against an accounts
 * host derived from the configured host. It then passes the returned cookies to the license,
 * session, subscription and legacy contract calls. Legacy users are fetched only when a contact
 * reference number can be read from the contracts. All connection settings come from the first
 * configured host.
 */
using System;
using log4net;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.Services;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.Utils;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using Enums = BravaTia.Shared.Public.Enums;
using LicenseRemovalResponse = BravaTia.Shared.Public.LicenseRemovalResponse;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    public class AutodeskCloudLicenseManagerCommander : LicenseManagerCommander
    {
        private static readonly ILog _logger = PluginLogger.Instance();
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, Enums.CheckoutPolicy checkoutPolicy, string additionalKey)
        {
            throw new NotImplementedException();
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            try
            {
                // Login has to come first, because every later call reuses the cookies it returns.
                var accountsHost = GetAccountsServer();
                var licensesServer = GetLicensesServer();
                var userPass = GetUserPassword();
                var httpRequestExec = new HttpRequestExecAutodesk();
                var authService = new AuthService(httpRequestExec);
                var cookies = authService.Login(accountsHost.Hostname, accountsHost.Port.ToString(), licensesServer.Hostname, licensesServer.Port.ToString(), userPass.User, userPass.Password, userPass.IsSecureConnection);

                var licenseService = new LicenseService(httpRequestExec);
                var licensesTask = licenseService.GetLicenses(cookies, licensesServer.Hostname, licensesServer.Port.ToString(), userPass.IsSecureConnection);
                var sessionsTask = licenseService.GetSessions(cookies, licensesServer.Hostname, licensesServer.Port.ToString(), userPass.IsSecureConnection);
                var subscriptionsTask = licenseService.GetSubscriptions(cookies, licensesServer.Hostname, licensesServer.Port.ToString(), userPass.IsSecureConnection);


                var legacyLicenseService = new LegacyLicenseService(httpRequestExec);
                var contractsTask = legacyLicenseService.GetContracts(cookies, licensesServer.Hostname, licensesServer.Port.ToString(), userPass.IsSecureConnection);
                // The reference number is read from the contracts response, so contracts must be
                // fetched before legacy users; a null or empty number skips the users call and
                // leaves legacy users null.
                var legacyContactRefNo = legacyLicenseService.GetLegacyContactRefNo(contractsTask);
                JSON.ResponseMessages.Legacy.LegacyUsersResponse legacyUsersTask = null;
                if (!String.IsNullOrEmpty(legacyContactRefNo))
                {
                    legacyUsersTask = legacyLicenseService.GetUsers(cookies, licensesServer.Hostname, licensesServer.Port.ToString(), userPass.IsSecureConnection, legacyContactRefNo);
                }

                // Each response is null-checked, so a missing response or list is passed on as
                // null rather than failing here.
                var licOut = LicenseService.GetLicenseOutputData(licensesTask?.entitlementPools,sessionsTask, subscriptionsTask?.subscriptions, contractsTask?.listOfContract?.value?.contract, legacyUsersTask?.userlist);
                // The output is tagged with the licenses host, not the accounts host used for
                // login.
                SetOutputHost(ref licOut, licensesServer);
                return licOut;

            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Error excecuting license command"), e);
                throw e;
            }
        }
        private LMHostBase GetAccountsServer()
        {
            return  new LMHostBase()
                {
                    Hostname = _config.BaseServer.LMHosts[0].Hostname.Replace("manage", "accounts"),
                    ID = _config.BaseServer.LMHosts[0].ID,
                    Port = _config.BaseServer.LMHosts[0].Port
                };
        }
        private LMHostBase GetLicensesServer()
        {
            return _config.BaseServer.LMHosts[0];
        }
        private UserPassword GetUserPassword()
        {
            // LoginPassword decrypts into the user, the password and the secure-connection flag
            // that every request in ExecuteLicenseCommand uses.
            return UserPassword.Decrypt(_config.BaseServer.LMHosts[0].LoginPassword);
        }
    }
}
