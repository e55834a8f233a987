using System;
using System.Net;
using System.Net.Mail;

namespace QuadeVex.BravaTia.Server.Utils
{
    /// <summary>
    /// Sends the HTML alerts of the cycler and the agents listener; a failed send throws to the
    /// caller, which then does not record the alert.
    /// </summary>
    public class MailSender
    {
        private SmtpClient _mailClient;

        public MailSender(String host, int port, String userName, String password, bool useSSL)
        {
            _mailClient = new SmtpClient(host, port);
            _mailClient.EnableSsl = useSSL;
            if (!String.IsNullOrEmpty(userName))
            {
                _mailClient.Credentials = new NetworkCredential(userName, password);
            }
        }

        /// <param name="cc">';'-separated addresses, or ""</param>
        /// <param name="bcc">';'-separated addresses, or ""</param>
        public void sendMail(String from, String to, String cc, String bcc, String subject, String msg)
        {
            MailMessage email = new MailMessage(from, to, subject, msg);
            email.IsBodyHtml = true;
            foreach (String address in cc.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                email.CC.Add(address);
            }
            foreach (String address in bcc.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                email.Bcc.Add(address);
            }
            _mailClient.Send(email);
        }
    }
}
