/*
 * Exposes one attachment's content as a part's stream by returning the attachment's own content
 * read and write streams unchanged.
 */
using Microsoft.Exchange.Data.Transport.Email;
using System.IO;

namespace lanberex.MailServers
{
    class AttachmentStreamer : IPartStreamer
    {
        Attachment attachment;

        public AttachmentStreamer(Attachment attachment_)
        {
            attachment = attachment_;
        }

        public Stream GetReadStream()
        {
            return attachment.GetContentReadStream();
        }

        public Stream GetWriteStream()
        {
            return attachment.GetContentWriteStream();
        }
    }
}
