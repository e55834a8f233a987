/*
 * Declares the mail settings contract and the contract used by AppConfigJalderen, and implements
 * the mail one by reading the jalderen_config section through AppConfigUtils.
 */
using SeltaNo.Shared.Mail.Enums;

namespace SeltaNo.Shared.AppConfig
{
    /// <summary>
    /// Mail settings as read from the jalderen_config section.
    /// </summary>
    public interface IAppConfigMail
    {
        MailerType MailType { get; } 
        string MailServerUrl { get; } 
        string UserName { get; } 
        string Password { get; } 
        string MailFrom { get; } 
        int Port { get; } 
        bool RequireSsl { get; } 
        string CoreServerAuthToken { get; } 
    }

    public class AppConfigMail : IAppConfigMail
    {
        /// <summary>
        /// Falls back to SmtpMail when MailType is missing or is neither an exact, case-sensitive
        /// member name nor a number.
        /// </summary>
        public MailerType MailType => AppConfigUtils.GetEnum<MailerType>("MailType", MailerType.SmtpMail);

        public string MailServerUrl => AppConfigUtils.GetString("MailServerUrl");

        public string UserName => AppConfigUtils.GetString("MailUserName");

        public string Password =>AppConfigUtils.GetString("MailPassword");

        public string MailFrom =>AppConfigUtils.GetString("MailFrom");
        /// <summary>
        /// Port 25 is used when MailPort is missing or is not an integer.
        /// </summary>
        public int Port => AppConfigUtils.GetInt("MailPort", 25);

        /// <summary>
        /// bool.TryParse accepts only true or false, in any case and with surrounding spaces.
        /// Anything else, such as 1 or yes, yields false.
        /// </summary>
        public bool RequireSsl => AppConfigUtils.GetBool("MailRequireSsl", false);

        public string CoreServerAuthToken =>  AppConfigUtils.GetString("MailCoreServerAuthToken");
    }


    public interface IAppConfigJalderen
    {
        
        int CleanupQueryTimeout { get; } 
        int DeleteChunkSize { get; } 
    }
}
