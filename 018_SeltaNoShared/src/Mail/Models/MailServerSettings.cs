/*
 * Connection settings for an SMTP server, with Port nullable for an unset value. ToString prints
 * user, host, port and SSL flag but not Password.
 */
namespace SeltaNo.Shared.Mail.Models
{
    public class MailServerSettings
    {
        public string Host { get; set; }

        public int? Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool EnableSsl { get; set; } 

        public override string ToString()
        {
            return $"User is: {UserName}. Mail host is: {Host}. Port: {Port}. EnableSsl is: {EnableSsl}";
        }
    }
}
