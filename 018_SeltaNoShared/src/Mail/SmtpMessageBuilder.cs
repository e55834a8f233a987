/*
 * Builds a System.Net.Mail.MailMessage from MailParameters for SMTP sending. The public
 * constructor first runs the private one, which loads the logo from an embedded resource into a
 * LinkedResource, and then creates the message. GetMessage fills recipients, body, attachments,
 * subject and sender in that order. It returns the same message object each time, so a second call
 * adds the recipients, attachments and logo view again. An empty To throws. Attachment failures
 * are logged and skipped unless StopOnAttachmentError is set.
 */
#region Imports

using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using log4net;
using SeltaNo.Shared.Mail.Models;

#endregion

namespace SeltaNo.Shared.Mail
{
    public class SmtpMessageBuilder
    {
        #region Private Fields

        private readonly MailParameters _parameters;
        private readonly MailMessage _message;
        /// <summary>
        /// Built for this builder's own message (a message disposes its linked resources), and
        /// left null when the embedded logo resource is absent.
        /// </summary>
        private readonly LinkedResource LogoLinkedResource;
        protected readonly ILog _logger;

        #endregion

        #region Logo Constructor

        private SmtpMessageBuilder()
        {
            // The lookup needs the full manifest name; a renamed or moved resource gives null, and
            // mails then go out without the logo.
            var resourceStream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream("SeltaNo.Shared.Resources.BravaTia_with_slogan_color.png");
            if (resourceStream != null)
            {
                LogoLinkedResource = new LinkedResource(resourceStream, "image/png")
                    {ContentId = "companylogo"};
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// this() runs first, so the logo is loaded before the parameters and the message are set.
        /// </summary>
        public SmtpMessageBuilder(MailParameters parameters, ILog logger) : this()
        {
            _parameters = parameters;
            _logger = logger;
            _message = new MailMessage();
        }

        #endregion

        #region Public Methods

        public MailMessage GetMessage()
        {
            // Recipients are processed before the body and attachments, so a malformed address
            // throws before any file or URL is read.
            ProcessCc();
            ProcessBcc();
            ProcessTo();
            ProcessBody();
            ProcessAttachments();

            _message.Subject = _parameters.Subject;
            _message.IsBodyHtml = _parameters.IsBodyHtml;
            _message.BodyEncoding = Encoding.UTF8;
            // MailAddress throws on a null or malformed From, even though recipients and
            // attachments have already been added to the message.
            _message.From = new MailAddress(_parameters.From);
            return _message;
        }

        #endregion

        #region Private Methods

        private void ProcessCc()
        {
            // Addresses are split on ';' without trimming, skipping empty entries. An entry such
            // as "a@x; b@x" yields an entry that MailAddress may reject.
            if ((_parameters.Cc == null) || (_parameters.Cc.Trim() == ""))
                return;

            foreach (string cc in _parameters.Cc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                _message.CC.Add(new MailAddress(cc));
            }
        }

        private void ProcessBcc()
        {
            // Uses the same splitting rules as ProcessCc.
            if ((_parameters.Bcc == null) || (_parameters.Bcc.Trim() == ""))
                return;

            foreach (string bcc in _parameters.Bcc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                _message.Bcc.Add(new MailAddress(bcc));
            }
        }

        private void ProcessTo()
        {
            // Unlike Cc and Bcc, an empty To is an error. A value made only of separators, such as
            // ";;", passes this check but adds no recipient.
            if ((_parameters.To == null) || (_parameters.To.Trim() == ""))
            {
                throw new Exception("Error creating mail message. [To] parameter is null");
            }

            foreach (string to in _parameters.To.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                _message.To.Add(new MailAddress(to));
            }
        }

        private void ProcessBody()
        {
            // Plain-text mails and mails without the logo put Msg straight into Body, with no
            // alternate view.
            if (!_parameters.AttachLogo || !_parameters.IsBodyHtml)
            {
                _message.Body = _parameters.Msg;
                return;
            }

            // If the logo resource is missing, the message text leaves without the logo.
            if (LogoLinkedResource == null)
            {
                _message.Body = _parameters.Msg;
                return;
            }

            // In the logo case Body stays unset; the HTML goes only into this view, which points
            // at the linked resource by content id, as in <img src=cid:companylogo>.
            var altView = AlternateView.CreateAlternateViewFromString("<img src=cid:" + LogoLinkedResource.ContentId + "><br><br>" + _parameters.Msg,
                null, "text/html");
            altView.LinkedResources.Add(LogoLinkedResource);
            _message.AlternateViews.Add(altView);
        }

        private void ProcessAttachments()
        {
            // Only the file-name list is read here; prebuilt entries in MailParameters.Attachments
            // are not attached by this builder.
            if (_parameters.AttachmentsFileNames == null)
                return;

            foreach (var fileName in _parameters.AttachmentsFileNames)
            {
                try
                {
                    AddAttachment(fileName);
                }
                catch (Exception e)
                {
                    var errorMes = $"Error to add attachment {fileName}";
                    _logger.Error(errorMes, e);
                    if (_parameters.StopOnAttachmentError)
                    {
                        // The new exception carries only the file name; the cause is in the log
                        // entry written just before it.
                        throw new ArgumentException(errorMes);
                    }
                }
            }
        }

        private void AddAttachment(string fileUri)
        {
            if (string.IsNullOrEmpty(fileUri))
                return;

            // new Uri throws on a relative path such as "docs/a.pdf", and ProcessAttachments logs
            // that as an attachment failure.
            if (IsLocalPath(fileUri))
            {
                // Local files are attached by path, and the Attachment class opens the file
                // itself.
                _message.Attachments.Add(new System.Net.Mail.Attachment(fileUri));
                return;
            }


            var attachmentName = Path.GetFileName(fileUri);
            // Remote content is downloaded fully into memory first. A failed download throws, and
            // ProcessAttachments handles it like any other attachment error.
            var contentStream = GetStreamFromUrl(fileUri);
            _message.Attachments.Add(new System.Net.Mail.Attachment(contentStream, attachmentName));
        }
        
        private static bool IsLocalPath(string p)
        {
            var uri = new Uri(p);
            return uri.IsFile;
        }

        private static Stream GetStreamFromUrl(string url)
        {
            byte[] imageData = null;

            using (var wc = new WebClient())
                imageData = wc.DownloadData(url);
            
            // The stream is handed to the Attachment, so it is not disposed here.
            return new MemoryStream(imageData);
        }
        #endregion
    }
}
