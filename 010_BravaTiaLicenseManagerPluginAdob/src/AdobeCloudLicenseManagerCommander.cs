/*
 * Collects licence data over REST instead of running command lines. It decrypts the first host's
 * stored login, gets a token through TokenService, then builds one LicenseOutput from the three
 * LicenseService reads and stamps it with the host. Removal is not implemented.
 */
using System;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Services;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Utils;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud
{
    public class AdobeCloudLicenseManagerCommander : LicenseManagerCommander
    {
        /// <summary>
        /// Throws on any call; the matching config reports SupportsLicenseRemoval as false.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy checkoutPolicy, string additionalKey)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Logs in on IMS, then reads contracts, products and users of the admin's organization from
        /// the admin console API on the first host.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            try
            {
                var config = (AdobeCloudLicenseManagerConfig)_config;
                var host = _config.BaseServer.LMHosts[0];
                // The decrypted entry gives the user, the password and the secure-connection flag
                // that picks http or https for both IMS and the API.
                var userPass = UserPassword.Decrypt(host.LoginPassword);
                var httpRequestExec = new HttpRequestExecAdobe();
                var token = new TokenService(httpRequestExec).Login(config.ImsHost, userPass.IsSecureConnection, config.ApiKey, userPass.User, userPass.Password);

                // The same executor, token and API key serve every API call; the port comes from
                // the host entry, while the IMS host from config carries none.
                var licenseService = new LicenseService(httpRequestExec, host.Hostname, userPass.IsSecureConnection, host.Port.ToString(), token, config.ApiKey);
                // Contracts, products and users are read in argument order, and any failure aborts
                // the whole command.
                var licOut = LicenseService.GetLicenseOutputData(licenseService.GetContracts(), licenseService.GetProducts(), licenseService.GetUsers());
                SetOutputHost(ref licOut, host);
                return licOut;
            }
            catch (Exception e)
            {
                // Logged, then rethrown with a bare throw, so the caller still gets the original
                // exception and stack.
                PluginLogger.Instance().Error("Error excecuting license command", e);
                throw;
            }
        }
    }
}
