/*
 * Caller-supplied settings for one mail, read by SmtpMessageBuilder and CoreServiceRequestBuilder.
 * To, Cc and Bcc are ';'-separated address lists. The defaults describe an HTML message with the
 * logo, an empty body and no prebuilt attachments.
 */
using System.Collections.Generic;

namespace SeltaNo.Shared.Mail.Models
{
    public class MailParameters
    {
        public string From { get; set; }

        public string To { get; set; }

        public string Cc { get; set; }

        public string Bcc { get; set; }

        public string Subject { get; set; }

        public string Msg { get; set; } = string.Empty;

        /// <summary>
        /// Has no default, and null means no attachment files. Entries may be local paths or URLs.
        /// </summary>
        public List<string> AttachmentsFileNames { get; set; }

        public bool IsBodyHtml { get; set; } = true;

        public List<Attachment> Attachments { get; set; } = new List<Attachment>();

        public bool AttachLogo { get; set; } = true;

        /// <summary>
        /// When true, SmtpMessageBuilder stops at the first failed attachment instead of logging it
        /// and skipping it.
        /// </summary>
        public bool StopOnAttachmentError { get; set; }

        public override string ToString()
        {
            return $"From: {From}, To: {To}, Cc: {Cc}, Bcc: {Bcc}, Subject: {Subject}";
        }
    }
}
