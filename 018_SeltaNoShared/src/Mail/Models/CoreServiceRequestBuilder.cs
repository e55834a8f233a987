/*
 * Turns MailParameters into the JSON request body for the core mail service. GetRequestJsonString
 * fills an EmailSendDto from the parameters and serializes it with Newtonsoft.Json. Addresses come
 * from ';'-separated strings. Attachments are the file names, turned into URL entries, followed by
 * the caller's prebuilt Attachment objects. A missing To or any other failure while building is
 * logged and rethrown, so the caller gets no JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json;

namespace SeltaNo.Shared.Mail.Models
{
    public class CoreServiceRequestBuilder
    {
        private readonly MailParameters _parameters;
        private readonly ILog _logger;

        public CoreServiceRequestBuilder(MailParameters parameters, ILog logger)
        {
            _parameters = parameters;
            _logger = logger;
        }

        public string GetRequestJsonString()
        {
            try
            {
                var dto = new EmailSendDto
                {
                    FromAddress = new EmailAddress { Email = _parameters.From },
                    ToAddresses = GetToAddresses(),
                    BcAddresses = GetBccAddresses(),
                    CcAddresses = GetCcAddresses(),
                    Attachments = GetAttachments(),
                    Subject = _parameters.Subject,
                    Body = _parameters.Msg,
                    IncludeLogo = _parameters.AttachLogo
                };
                return JsonConvert.SerializeObject(dto);
            }
            catch (Exception e)
            {
                _logger.Error("Wrong mail parameters. error=" + e.Message);
                // A bare throw rethrows the original exception with its stack; the log line
                // records only its message.
                throw;
            }
        }

        private EmailAddress[] GetToAddresses()
        {
            if ((_parameters.To == null) || (_parameters.To.Trim() == string.Empty))
            {
                throw new Exception("Error creating mail message. [To] parameter is null");
            }
            // Entries are neither trimmed nor filtered, so "a@x; b@x" gives " b@x" with a leading
            // space, and "a@x;;b@x" gives three addresses, the middle one empty.
            return _parameters.To.Split(';').Select(to => new EmailAddress{Email = to}).ToArray();
        }

        private EmailAddress[] GetBccAddresses()
        {
            // A null, empty or whitespace Bcc gives an empty array rather than null, which keeps
            // the JSON shape the same as the DTO default.
            if ((_parameters.Bcc == null) || (_parameters.Bcc.Trim() == string.Empty))
                return new EmailAddress[0];

            return _parameters.Bcc.Split(';').Select(bcc => new EmailAddress { Email = bcc }).ToArray();
        }

        private EmailAddress[] GetCcAddresses()
        {
            if ((_parameters.Cc == null) || (_parameters.Cc.Trim() == string.Empty))
                return new EmailAddress[0];

            return _parameters.Cc.Split(';').Select(cc => new EmailAddress { Email = cc }).ToArray();
        }

        private IEnumerable<Attachment> GetAttachmentUrls()
        {
            if (_parameters.AttachmentsFileNames == null || _parameters.AttachmentsFileNames.Count == 0)
                return new List<Attachment>();

            var attachments = new List<Attachment>();
            foreach (var fileName in _parameters.AttachmentsFileNames)
            {
                if (string.IsNullOrEmpty(fileName))
                    continue;
                
                attachments.Add(new Attachment{ContentUrl = fileName, Name = Path.GetFileName(fileName)});
            }
            return attachments;
        }

        private Attachment[] GetAttachments()
        {
            var attachmentsList = new List<Attachment>();
            attachmentsList.AddRange(GetAttachmentUrls());
            // URL entries come first, then the prebuilt Attachments list, which defaults to an
            // empty list.
            attachmentsList.AddRange(_parameters.Attachments);
            
            return attachmentsList.ToArray();
        }
    }
}
