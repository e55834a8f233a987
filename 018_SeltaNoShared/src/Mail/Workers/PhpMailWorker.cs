/*
 * Sends mail through an HTTP GET to the configured mail server URL, with sender, subject, body,
 * Bcc and To as escaped query parameters. SendMailAsync installs a certificate check for the call
 * and records success or failure through the base class. Exceptions inside the send are caught and
 * go to the log, the last-sent state and the OnMailError event. SendMail blocks on it.
 */
#region Imports

using System;
using System.Net.Http;
using System.Text;
using SeltaNo.Shared.Mail.Models;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SeltaNo.Shared.AppConfig;

#endregion

namespace SeltaNo.Shared.Mail.Workers
{
    public class PhpMailWorker : MailWorker
    {
        #region Constants

        static PhpMailWorker()
        {            
            // Runs once, when the type is first used, and sets the TLS protocol choice for all
            // ServicePointManager-based connections in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }
        public PhpMailWorker(IAppConfigMail appConfig = null) : base(appConfig)
        {

        }
        #endregion

        #region Public methods

        public override void SendMail(MailParameters parameters)
        {
            SendMailAsync(parameters).Wait();
        }

        public override async Task SendMailAsync(MailParameters parameters)
        {
            ResetLastSent();
            try
            {
                // The callback is process-wide, so it also checks any other HTTPS request made
                // meanwhile. The finally block then clears the whole callback, including any
                // handler added elsewhere.
                ServicePointManager.ServerCertificateValidationCallback += PhpMailerValidateRemoteCertificate;
                // Overwrites the caller's From in place.
                parameters.From = GetFromAddress(parameters);
                var url = GetUrl(parameters);
                string result;
                
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url).ConfigureAwait(false))
                using (var content = response.Content)
                {
                    // The body is read before EnsureSuccessStatusCode, but a failing status still
                    // throws into the catch block, which does not log the body.
                    result = await content.ReadAsStringAsync().ConfigureAwait(false);                    
                    response.EnsureSuccessStatusCode();
                }

                // Any HTTP response with a success status code counts as success here; the body
                // is not checked.
                Logger.Info($"SendMail. {parameters}. responseString={result}");
                SuccessAction();
                return;
            }
            catch (Exception e)
            {
                Logger.Error($"Error SendMail. {parameters}", e);
                SetLastSentException(e);
                ErrorAction("Error sending mail. " + e.Message);
                return;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

        #endregion

        #region Private Methods

        private static string GetUrl(MailParameters parameters)
        {
            // Also rewrites the caller's Msg: each Environment.NewLine becomes <br/>, so on
            // Windows "a\r\nb" becomes "a<br/>b" while a lone "\n" is left as is.
            parameters.Msg = parameters.Msg.Replace($"{Environment.NewLine}", "<br/>");
            var message = new StringBuilder();
            message.Append(MailAppConfig.MailServerUrl);
            // A null From, Subject or To makes Uri.EscapeDataString throw ArgumentNullException,
            // which SendMailAsync catches as a send failure.
            message.Append("?from=" + Uri.EscapeDataString(parameters.From));
            message.Append("&subject=" + Uri.EscapeDataString(parameters.Subject));
            message.Append("&msg=" + Uri.EscapeDataString(parameters.Msg));
            // A null Bcc becomes an empty value; Cc is not included in the query.
            message.Append("&bcc=" + (parameters.Bcc == null ? "" : Uri.EscapeDataString(parameters.Bcc)));
            message.Append("&to=" + Uri.EscapeDataString(parameters.To));
            message.Append($"&attch=");
            message.Append("&t=MAIL_TOKEN_PLACEHOLDER");            
            
            return message.ToString();
        }
        private static bool PhpMailerValidateRemoteCertificate(object sender, X509Certificate cert,
            X509Chain chain, SslPolicyErrors error)
        {
            // Accepts the certificate only when no SSL policy errors were found.
            return error == SslPolicyErrors.None;
        }
        #endregion
    }
}
