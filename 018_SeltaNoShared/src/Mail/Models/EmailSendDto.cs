/*
 * Request body for the core mail service, filled by CoreServiceRequestBuilder and serialized to
 * JSON. The array properties start as empty arrays and IncludeLogo starts true, so an object built
 * without them still serializes and prints.
 */
using System.Linq;

namespace SeltaNo.Shared.Mail.Models
{
    public class EmailSendDto
    {
        public EmailAddress FromAddress { get; set; }
        public EmailAddress[] ToAddresses { get; set; } = new EmailAddress[0];
        public EmailAddress[] BcAddresses { get; set; } = new EmailAddress[0];
        public EmailAddress[] CcAddresses { get; set; } = new EmailAddress[0];
        public Attachment[] Attachments { get; set; } = new Attachment[0];
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// CoreServiceRequestBuilder overwrites this default with MailParameters.AttachLogo.
        /// </summary>
        public bool IncludeLogo { get; set; } = true;

        public override string ToString()
        {
            // Each array is printed as its elements' ToString results joined by commas.
            return $"({nameof(Subject)}: {Subject}, {nameof(Body)}: {Body}, {nameof(FromAddress)}: {FromAddress}, {nameof(ToAddresses)}: ({string.Join(",", ToAddresses.Select(t => t.ToString()))}), {nameof(BcAddresses)}: ({string.Join(",", BcAddresses.Select(t => t.ToString()))}), {nameof(BcAddresses)}: ({string.Join(",", BcAddresses.Select(t => t.ToString()))}), {nameof(CcAddresses)}: ({string.Join(",", CcAddresses.Select(t => t.ToString()))}), {nameof(Attachments)}: ({string.Join(",", Attachments.Select(t => t.ToString()))}) )";
        }
    }
}
