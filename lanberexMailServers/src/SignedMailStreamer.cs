/*
 * Connects a signed attachment to the message parsed out of it. Reading yields null. Asking for a
 * write stream instead serialises the parsed MIME document back into the attachment content with
 * UTF-8 options, closes that stream, and returns null.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using System.IO;

namespace lanberex.MailServers
{
    class SignedMailStreamer : IPartStreamer
    {
        EmailMessage message;
        Attachment parentAttachment;

        public SignedMailStreamer(EmailMessage message_, Attachment parentAttachment_)
        {
            message = message_;
            parentAttachment = parentAttachment_;
        }

        public Stream GetReadStream()
        {
            return null;
        }

        public Stream GetWriteStream()
        {
            EncodingOptions options = new EncodingOptions("utf-8", null, EncodingFlags.None);
            using (Stream content = parentAttachment.GetContentWriteStream())
            {
                message.MimeDocument.WriteTo(content, options, null);
            }
            return null;
        }
    }
}
