/*
 * Sends mail over SMTP on top of MailWorker. In SaaS mode the constructor overwrites the host,
 * SSL, user name and password in the settings passed in, using the mail app config. SendMailAsync
 * resets the last-sent state, fills the From address, builds the message, creates an SmtpClient
 * from ServerSettings and sends. A failure is logged, reported through ErrorAction and stored with
 * SetLastSentException rather than thrown. SendMail blocks on the async version.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SeltaNo.Shared.AppConfig;
using SeltaNo.Shared.Mail.Models;

namespace SeltaNo.Shared.Mail.Workers
{
    public class SmtpMailWorker : MailWorker
    {
        public SmtpMailWorker(MailServerSettings serverSettings, IAppConfigMail appConfig = null) : base(appConfig)
        {
            // The caller's settings object itself is changed; Port is kept from the caller.
            if (SaasMode)
            {
                serverSettings.Host = MailAppConfig.MailServerUrl;
                serverSettings.EnableSsl = MailAppConfig.RequireSsl;
                serverSettings.Password = MailAppConfig.Password;
                serverSettings.UserName = MailAppConfig.UserName;
            }

            ServerSettings = serverSettings;
        }

        public override async Task SendMailAsync(MailParameters parameters)
        {
            // The reset happens before the attempt, so the last-sent state reflects only this
            // send.
            ResetLastSent();
            try
            {
                parameters.From = GetFromAddress(parameters);
                var builder = new SmtpMessageBuilder(parameters, Logger);
                var message = builder.GetMessage();
                // GetMailClient returns null when construction fails; the send below then throws
                // NullReferenceException, which the catch handles like any other failure.
                var mClient = GetMailClient();
                if (Logger.IsDebugEnabled)
                    Logger.Debug("Sending Mail.from: " + parameters.From + ",  to: " + parameters.To + " ");
                //Allow for self-signed SSL Certificates
                ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCallBack;
                await mClient.SendMailAsync(message).ConfigureAwait(false);
                // Called only after the send completes without an exception.
                SuccessAction();
            }
            catch (Exception e)
            {
                // In order, the failure is logged, passed to ErrorAction with its message, and
                // stored as the last-sent exception.
                Logger.Error("Failed sending mail to: " + parameters.To, e);
                ErrorAction($"Error sending mail. {e.Message}");
                SetLastSentException(e);
            }
        }

        public override void SendMail(MailParameters parameters)
        {
            // SendMailAsync catches its own failures, so Wait normally returns without throwing;
            // callers check the last-sent state for errors.
            SendMailAsync(parameters).Wait();
        }

        private SmtpClient GetMailClient()
        {
            SmtpClient retVal = null;
            try
            {
                // Port is nullable, so null, 0 or a negative value uses the host-only constructor;
                // Port = 587 uses new SmtpClient(host, 587).
                retVal = (ServerSettings.Port > 0) ? new SmtpClient(ServerSettings.Host, ServerSettings.Port.Value) : new SmtpClient(ServerSettings.Host);
                retVal.EnableSsl = ServerSettings.EnableSsl;
                // Credentials are set only when both the user name and the password are non-empty;
                // otherwise none are assigned here.
                if (!string.IsNullOrEmpty(ServerSettings.UserName) && !string.IsNullOrEmpty(ServerSettings.Password))
                {
                    retVal.Credentials = new NetworkCredential(ServerSettings.UserName, ServerSettings.Password);
                }
                if (Logger.IsDebugEnabled)
                    Logger.Debug($"New MailSender created. {ServerSettings}");
            }
            catch (Exception e)
            {
                // A construction error, such as a null host, is logged and null is returned
                // instead of being thrown.
                Logger.Error("Error creating MailSender object", e);
            }
            return retVal;
        }

        private static bool CertificateValidationCallBack(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // If there are errors in the certificate chain, look at each error to determine the cause.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                if (chain != null)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }

                        if (status.Status != X509ChainStatusFlags.NoError)
                            return false;
                    }
                }
                return chain != null;
            }

            // In all other cases, return false.
            return false;
        }
    }
}
