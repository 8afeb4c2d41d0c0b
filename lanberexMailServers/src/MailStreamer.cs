/*
 * Exposes a whole message's body as the part content by returning the body's read and write
 * streams, for parts built directly from a message.
 */
using Microsoft.Exchange.Data.Transport.Email;
using System.IO;

namespace lanberex.MailServers
{
    class MailStreamer : IPartStreamer
    {
        EmailMessage message;

        public MailStreamer(EmailMessage message_)
        {
            message = message_;
        }

        public Stream GetReadStream()
        {
            return message.Body.GetContentReadStream();
        }

        public Stream GetWriteStream()
        {
            return message.Body.GetContentWriteStream();
        }
    }
}
