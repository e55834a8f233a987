/*
 * Sends mail asynchronously through one SMTP client created with a host, port and credentials,
 * with SSL turned on. sendMail builds a message and starts the send, and the completion handler
 * logs whether the send was cancelled, failed or succeeded. The handler reads the subject from the
 * message passed as the send's user state.
 */
using System;
using System.Net;
using System.Linq;
using System.Net.Mail;
using System.ComponentModel;
using log4net;

namespace QuadeVex.ULM.Server.Utils
{
    public class MailSender
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ULM_Services));

        private SmtpClient _mailClient;
        
        public MailSender(String host , int port , String userName , String password)
        {
            _mailClient = new SmtpClient(host, port);
            _mailClient.SendCompleted += new SendCompletedEventHandler(MailClient_SendCompleted);
            _mailClient.EnableSsl = true;
            NetworkCredential _creds = new NetworkCredential(userName, password);
            _mailClient.Credentials = _creds;
        }

        /// <summary>
        /// Detaches the completion handler; removing a newly created delegate works because
        /// delegates for the same method and target compare equal.
        /// </summary>
        ~MailSender()
        {
            _mailClient.SendCompleted -= new SendCompletedEventHandler(MailClient_SendCompleted);
        }
        /// <summary>
        /// sends email
        /// </summary>
        /// <param name="to">Email address of recipient</param>
        /// <param name="cc">CC list can be sent as a delemited list seperated by ;</param>
        /// <param name="subject">the email subject</param>
        /// <param name="msg">the email body</param>
        public void sendMail(String from , String to, String cc, String bcc,  String subject, String msg)
        {
            MailMessage email = new MailMessage();
            try
            {
                // cc and bcc must not be null; an empty or blank string means no copies, otherwise
                // each non-empty ';'-separated part must be a valid address.
                if (cc.Trim() != "")
                {
                    String[] ccl = cc.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (String toCC in ccl)
                    {
                        email.CC.Add(new System.Net.Mail.MailAddress(toCC));
                    }
                }
                if (bcc.Trim() != "")
                {
                    String[] bccl = bcc.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (String toBcc in bccl)
                    {
                        email.Bcc.Add(new System.Net.Mail.MailAddress(toBcc));
                    }
                }

                // to must be a single address, and MailAddress rejects malformed text. Only
                // SmtpException is caught here, so invalid addresses and other errors reach the
                // caller.
                email.To.Add(new System.Net.Mail.MailAddress(to));
                email.Subject = subject;
                email.Body = msg;
                email.From = new MailAddress(from);
                // The message is passed as the user state so MailClient_SendCompleted can read its
                // subject; an SmtpClient runs one asynchronous send at a time.
                _mailClient.SendAsync(email , email);
            }
            catch (SmtpException sException)
            {
                _logger.Error("Mail send failed with message", sException);
            }
        }

        void MailClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The cast relies on sendMail having passed the MailMessage as the user state.
            MailMessage message = (MailMessage)e.UserState; 
            string subject = message.Subject; 

            if (e.Cancelled) 
            { 
                _logger.Error("Sending email " + subject + " was canceled"); 
            } 
            else if (e.Error != null) 
            { 
                _logger.Error("Error sending email", e.Error);
            }
            else
            {
                _logger.Info("Message " + subject + " sent successfully."); 
            } 
        }
     }
    
}
