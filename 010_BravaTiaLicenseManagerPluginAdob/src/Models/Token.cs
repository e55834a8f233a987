/*
 * Reduces an authentication response to the few values LicenseService needs. The access token
 * becomes the Bearer header, Organization fills the organization placeholder in URLs, and Email
 * appears in request logs. Conversion failures are logged and rethrown.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.AdobeCloud.JSON;
using System;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.Models
{
    public class Token
    {
        private static readonly ILog _logger = PluginLogger.Instance();

        public string AccessToken { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Organization { get; set; }

        /// <summary>
        /// The organization is taken from the first role only. An empty roles list makes First
        /// throw InvalidOperationException, which is logged and rethrown.
        /// </summary>
        public static Token ConvertFromTokenJSON(TokenJSON tokenJson)
        {
            try
            {
                return new Token
                {
                    AccessToken = tokenJson.access_token,
                    Email = tokenJson.email,
                    Name = tokenJson.name,
                    Organization = tokenJson.roles.First().organization,
                    UserId = tokenJson.userId
                };
            }
            catch (Exception exception)
            {
                _logger.Error("Failed to convert json token model", exception);
                throw;
            }
        }
    }
}
