/*
 * Sends plain-text mail through one SmtpClient set up at construction, either blocking or
 * asynchronously depending on the sendAsync flag. SendMail builds the message from
 * semicolon-separated address lists, registers a certificate check on the process-wide
 * ServicePointManager, and sends. In async mode, errors reach subscribers through OnMailError,
 * whether they happen at once or are reported on completion, and a finished send with no error
 * raises OnMailSuccess. In blocking mode, the exception is logged and rethrown. The completion
 * handler removes one registration of the certificate check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BravaTia.Server.Utils
{
    public class MailSender
    {
        #region<CTOR>
        public MailSender( string host, int port, string userName, string password, bool enableSSL, bool sendAsync )
        {
            this._useAsync = sendAsync;
            this._mailClient = new System.Net.Mail.SmtpClient( host, port );
            this._mailClient.SendCompleted += new SendCompletedEventHandler( MailClient_SendCompleted );
            this._mailClient.EnableSsl = enableSSL;
            var cred = new System.Net.NetworkCredential( userName, password );
            this._mailClient.Credentials = (System.Net.ICredentialsByHost)cred;
        }

        /// <summary>
        /// Detaches the completion handler when the object is finalized.
        /// </summary>
        ~MailSender()
        {
            this._mailClient.SendCompleted -= new SendCompletedEventHandler( MailClient_SendCompleted );
        }

        #endregion

        #region<Send Mail>

        public void SendMail( string from, string to, string cc, string bcc, string subject, string msg )
        {
            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
            try
            {
                if( cc.Trim() != "" )
                {
                    string[] ccarr = cc.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
                    foreach( string s in ccarr )
                        mail.CC.Add( new MailAddress( s ) );
                }

                if( bcc.Trim() != "" )
                {
                    string[] bccarr = bcc.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
                    foreach( string s in bccarr )
                        mail.Bcc.Add( new MailAddress( s ) );
                }

                if( to.Trim() != "" )
                {
                    string[] toarr = to.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
                    foreach( string s in toarr )
                        mail.To.Add( new MailAddress( s ) );
                }

                mail.Subject = subject;
                mail.Body = msg;
                mail.From = new MailAddress( from );

                // This callback is static and process-wide, so while it is registered it also
                // applies to other TLS connections; it is added again on every call.
                ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCallBack;

                if( this._useAsync)
                {
                    // The message is passed as user state so the completion handler can read its
                    // subject.
                    _mailClient.SendAsync( mail, mail );
                }
                else 
                {
                    _mailClient.Send( mail );
                }
            }
            catch( Exception ex )
            {
                _logger.Error( string.Format( "Failed sending mail to: {0}", to ), ex );
                // Async callers learn of failures only through OnMailError; blocking callers
                // receive the exception.
                if ( this._useAsync )
                {
                    if (this.OnMailError != null)
                    {
                        this.OnMailError( ex.Message );
                    }
                }
                else
                {
                    throw ex;
                }
            }
        }

        #endregion

        #region<Server Callback>
        /// <summary>
        /// Accepts a certificate that has no policy errors. It also accepts one whose only error is
        /// in the chain, if every chain status is either NoError or UntrustedRoot on a self-signed
        /// certificate (subject equal to issuer). So a self-signed server certificate is accepted,
        /// but a chain with a revoked link is not. Because the flags are compared for equality, a
        /// name mismatch is rejected, whether alone or together with chain errors. A null chain or
        /// status list is accepted.
        /// </summary>
        private static bool CertificateValidationCallBack(
          object sender,
          X509Certificate certificate,
          X509Chain chain,
          SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) && (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }
        #endregion

        #region<On Mail Sent>
        void MailClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ServicePointManager.ServerCertificateValidationCallback -= CertificateValidationCallBack;

            string subject = ((MailMessage)e.UserState).Subject;
            // The cancel and error tests are separate, so after a cancel with no Error set,
            // OnMailSuccess is raised as well.
            if (e.Cancelled)
            {
                string msg = "Sending email " + subject + " was canceled";
                if (this.OnMailError != null)
                {
                    this.OnMailError(msg);
                }
            }
            if (e.Error != null)
            {
                if( this.OnMailError != null )
                {
                    string errorMsg = string.Empty;
                    // Server messages that contain "Syntax error" are replaced with a generic
                    // text.
                    if (e.Error.Message != null && e.Error.Message.Contains("Syntax error"))
                    {
                        errorMsg = "Failure sending mail.";
                    }
                    else 
                    {
                        errorMsg = e.Error.Message;
                    }
                    this.OnMailError(errorMsg);
                }
            }
            else
            {
                // no errors sending notification
                if (this.OnMailSuccess != null)
                {
                    this.OnMailSuccess();
                }
            }
        }
        #endregion

        #region<Members>

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(MailSender));

        bool _useAsync;
        SmtpClient _mailClient;
        
        #endregion

        #region<Events>

        public event MailErrorDelegate OnMailError;
        public event MailSuccessDelegate OnMailSuccess;

        #endregion

        
    }
}
