/*
 * Email and SMS notification settings travel as request objects even inside the response, so the
 * same shapes serve both reading and updating the settings. TestSmsSettingsRequest builds on the
 * SMS shape.
 */
using System.ServiceModel;

namespace BravaTia.Server.Services.DataContracts
{
    public class EmailSMSSettingsResponse : BaseResponse
    {
        public EmailSettingsRequest EmailSettings { get; set; }
        public SMSSettingsRequest SMSSettings { get; set; }
    }

    public class UpdateEmailSMSSettingsDataRequest : BaseRequest
    {
        public EmailSettingsRequest EmailSettings { get; set; }
        public SMSSettingsRequest SMSSettings { get; set; }
    }

    public class EmailSettingsRequest : BaseRequest
    {
        public string EmailSmtpHost { get; set; }
        /// <summary>
        /// Nullable, so an unset port can be told apart from zero.
        /// </summary>
        public int? EmailSmtpPort { get; set; }
        public bool EmailEnableSSL { get; set; }
        public string EmailUsername { get; set; }
        public string EmailPwd { get; set; }
        public string EmailSendingAddress { get; set; }
        public string NotificationRecipientAddress { get; set; }
    }

    public class SMSSettingsRequest : BaseRequest
    {
        public string SmsServerUrl { get; set; }
        public string SmsUsername { get; set; }
        public string SmsPwd { get; set; }
        public string SmsClickatellApiId { get; set; }
        /// <summary>
        /// Held as a string rather than a bool.
        /// </summary>
        public string SmsUseUnicode { get; set; }
    }
}
